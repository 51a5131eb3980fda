// Local stand-in for QuestPDF, which the package registry does not serve, implemented over PDFsharp.
// The fluent API: descriptors and IContainer extensions build the element tree of Layout.cs.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>
/// Builds the element tree that DocumentRenderer lays out. A PageDescriptor holds separate header,
/// content and footer slots, and other fluent calls accept only containers that are Slot instances,
/// throwing ArgumentException otherwise. A slot receives one element through Put. Padding,
/// alignment, width, background and border calls put a wrapper into the slot and return that
/// wrapper's inner slot, so the next call in the chain fills it. Column, row and table handlers
/// create a fresh slot for every item or cell. Text and LineHorizontal return descriptors that
/// change the element they have already placed.
/// </summary>
internal sealed class DocumentContainer : IDocumentContainer
{
    public List<PageDescriptor> Pages { get; } = [];
}

public static class DocumentContainerExtensions
{
    public static void Page(this IDocumentContainer container, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((DocumentContainer)container).Pages.Add(page);
    }
}

public static class GenerateExtensions
{
    /// <summary>Lays the document out and writes it to <paramref name="filePath"/> as a PDF.</summary>
    public static void GeneratePdf(this IDocument document, string filePath) => DocumentRenderer.Render(document, filePath);
}

public sealed class PageDescriptor
{
    internal PageSize PageSize { get; private set; } = PageSizes.A4;
    internal float MarginValue { get; private set; }
    internal TextStyle Style { get; private set; } = TextStyle.Empty;
    internal Slot HeaderSlot { get; } = new();
    internal Slot ContentSlot { get; } = new();
    internal Slot FooterSlot { get; } = new();

    public void Size(PageSize pageSize) => PageSize = pageSize;
    public void Margin(float value) => MarginValue = value;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(TextStyle.Empty);
    public IContainer Header() => HeaderSlot;
    public IContainer Content() => ContentSlot;
    public IContainer Footer() => FooterSlot;
}

public static class TextStyleExtensions
{
    public static TextStyle FontFamily(this TextStyle style, string value) => style.With(family: value);
    public static TextStyle FontSize(this TextStyle style, float value) => style.With(size: value);
    public static TextStyle FontColor(this TextStyle style, string color) => style.With(color: color);
}

public static class ElementExtensions
{
    private static Slot Slot(IContainer container) =>
        container as Slot ?? throw new ArgumentException("Containers must come from this library.", nameof(container));

    private static IContainer Wrap(IContainer container, Wrapper wrapper) => Slot(container).Put(wrapper).Inner;

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var descriptor = new ColumnDescriptor();
        handler(descriptor);
        Slot(container).Put(new ColumnElement(descriptor.Items));
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var descriptor = new RowDescriptor();
        handler(descriptor);
        Slot(container).Put(descriptor.Row);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var descriptor = new TableDescriptor();
        handler(descriptor);
        Slot(container).Put(new TableElement { Columns = descriptor.Columns.Columns, HeaderCells = descriptor.HeaderCells.Cells, Cells = descriptor.Cells });
    }

    public static IContainer Padding(this IContainer container, float value) => Wrap(container, new PaddingElement(value, value, value, value));
    public static IContainer PaddingTop(this IContainer container, float value) => Wrap(container, new PaddingElement(0, value, 0, 0));
    public static IContainer PaddingBottom(this IContainer container, float value) => Wrap(container, new PaddingElement(0, 0, 0, value));

    public static IContainer AlignLeft(this IContainer container) => Wrap(container, new AlignElement(Alignment.Left));
    public static IContainer AlignCenter(this IContainer container) => Wrap(container, new AlignElement(Alignment.Center));
    public static IContainer AlignRight(this IContainer container) => Wrap(container, new AlignElement(Alignment.Right));

    public static IContainer Width(this IContainer container, float value) => Wrap(container, new WidthElement(value));
    public static IContainer Background(this IContainer container, string color) => Wrap(container, new BackgroundElement(color));
    public static IContainer BorderTop(this IContainer container, float value) => Wrap(container, new BorderElement(value, 0));
    public static IContainer BorderBottom(this IContainer container, float value) => Wrap(container, new BorderElement(0, value));

    /// <summary>Sets the colour of the border just added (e.g. <c>BorderBottom(.5f).BorderColor(...)</c>).</summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        if (Slot(container).Owner is BorderElement border) { border.Color = color; return container; }
        return Wrap(container, new BorderElement(0, 0) { Color = color });
    }

    public static LineDescriptor LineHorizontal(this IContainer container, float thickness) => new(Slot(container).Put(new LineElement(thickness)));
    public static ImageDescriptor Image(this IContainer container, string filePath)
    {
        Slot(container).Put(new ImageElement(filePath));
        return new ImageDescriptor();
    }

    public static TextBlockDescriptor Text(this IContainer container, string? text) => new(Slot(container).Put(new TextElement(text ?? string.Empty)));
}

public sealed class ColumnDescriptor
{
    internal List<LayoutElement> Items { get; } = [];

    public IContainer Item()
    {
        var slot = new Slot();
        Items.Add(slot);
        return slot;
    }
}

public sealed class RowDescriptor
{
    internal RowElement Row { get; } = new();

    public IContainer RelativeItem(float size = 1) => Add(false, size);
    public IContainer ConstantItem(float size) => Add(true, size);

    private Slot Add(bool constant, float size)
    {
        var slot = new Slot();
        Row.Items.Add((slot, constant, size));
        return slot;
    }
}

public sealed class TableDescriptor
{
    internal TableColumnsDefinitionDescriptor Columns { get; } = new();
    internal TableCellDescriptor HeaderCells { get; } = new();
    internal List<LayoutElement> Cells { get; } = [];

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(Columns);
    public void Header(Action<TableCellDescriptor> handler) => handler(HeaderCells);

    public IContainer Cell()
    {
        var slot = new Slot();
        Cells.Add(slot);
        return slot;
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    internal List<(bool Constant, float Size)> Columns { get; } = [];

    public void ConstantColumn(float width) => Columns.Add((true, width));
    public void RelativeColumn(float size = 1) => Columns.Add((false, size));
}

public sealed class TableCellDescriptor
{
    internal List<LayoutElement> Cells { get; } = [];

    public IContainer Cell()
    {
        var slot = new Slot();
        Cells.Add(slot);
        return slot;
    }
}

public sealed class TextBlockDescriptor
{
    private readonly TextElement element;
    internal TextBlockDescriptor(TextElement element) => this.element = element;

    public TextBlockDescriptor FontSize(float value) => Set(element.Style.With(size: value));
    public TextBlockDescriptor FontColor(string color) => Set(element.Style.With(color: color));
    public TextBlockDescriptor SemiBold() => Set(element.Style.With(weight: 600));
    public TextBlockDescriptor Bold() => Set(element.Style.With(weight: 700));

    private TextBlockDescriptor Set(TextStyle style)
    {
        element.Style = style;
        return this;
    }
}

public sealed class ImageDescriptor
{
    internal ImageDescriptor() { }

    /// <summary>Scales the image to the available width, keeping its aspect ratio (the stand-in's only mode).</summary>
    public ImageDescriptor FitWidth() => this;
}

public sealed class LineDescriptor
{
    private readonly LineElement element;
    internal LineDescriptor(LineElement element) => this.element = element;

    public LineDescriptor LineColor(string color)
    {
        element.Color = color;
        return this;
    }
}
