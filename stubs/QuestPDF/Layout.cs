// Local stand-in for QuestPDF, which the package registry does not serve, implemented over PDFsharp.
// The layout engine: every element measures its height for a width, draws itself into a rectangle,
// and can split into the part that fits the rest of a page and the part that goes to the next one.
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace QuestPDF.Infrastructure;

/// <summary>Graphics of the current page, the page's default text style, and font/image caches.</summary>
internal sealed class RenderContext(XGraphics graphics, TextStyle defaultStyle, Dictionary<string, XImage> images)
{
    private readonly Dictionary<(string, float, int), XFont> fonts = [];

    public XGraphics Graphics { get; set; } = graphics;
    public TextStyle DefaultStyle { get; } = defaultStyle;

    /// <summary>Semibold has no PDFsharp style of its own: it is asked for as the family "X Semibold".</summary>
    public XFont Font(string family, float size, int weight) =>
        fonts.TryGetValue((family, size, weight), out var font) ? font : fonts[(family, size, weight)] = new XFont(
            weight is >= 550 and < 650 ? family + " Semibold" : family, size,
            weight >= 650 ? XFontStyleEx.Bold : XFontStyleEx.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode));

    public XImage Image(string path) => images.TryGetValue(path, out var image) ? image : images[path] = XImage.FromFile(path);

    public static XColor Color(string value)
    {
        var hex = value.Trim().TrimStart('#');
        if (hex.Length == 3) hex = string.Concat(hex.Select(c => new string(c, 2)));
        if (hex.Length == 6) hex = "FF" + hex;
        if (hex.Length != 8 || !uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var argb))
            throw new ArgumentException($"Unsupported colour '{value}'; expected RRGGBB, #RRGGBB or #AARRGGBB.", nameof(value));
        return XColor.FromArgb((int)(argb >> 24), (int)(argb >> 16) & 0xFF, (int)(argb >> 8) & 0xFF, (int)argb & 0xFF);
    }
}

internal abstract class LayoutElement
{
    protected const float Epsilon = 0.01f;

    /// <summary>Full height of the element laid out at <paramref name="width"/>.</summary>
    public abstract float Measure(RenderContext ctx, float width);

    /// <summary>Width the element wants when it is not stretched (used by alignment).</summary>
    public virtual float PreferredWidth(RenderContext ctx, float width) => width;

    public abstract void Draw(RenderContext ctx, float x, float y, float width, float height);

    /// <summary>
    /// Splits into the part that fits into <paramref name="height"/> and the rest; a null head means nothing fits.
    /// With <paramref name="force"/> (top of an empty page) at least something is placed, even if it overflows.
    /// </summary>
    public virtual (LayoutElement? Head, LayoutElement? Tail) Split(RenderContext ctx, float width, float height, bool force) =>
        force || Measure(ctx, width) <= height + Epsilon ? (this, null) : (null, this);
}

/// <summary>The IContainer handed to callers: empty (height 0) until an element is put into it.</summary>
internal sealed class Slot(LayoutElement? owner = null) : LayoutElement, IContainer
{
    public LayoutElement? Owner { get; } = owner;
    public LayoutElement? Child { get; private set; }

    public T Put<T>(T element) where T : LayoutElement
    {
        // A second element throws InvalidOperationException here, where QuestPDF reports the same
        // misuse with its own DocumentComposeException.
        if (Child is not null) throw new InvalidOperationException("This container already has content; a container takes one element.");
        Child = element;
        return element;
    }

    public override float Measure(RenderContext ctx, float width) => Child?.Measure(ctx, width) ?? 0;
    public override float PreferredWidth(RenderContext ctx, float width) => Child?.PreferredWidth(ctx, width) ?? 0;
    public override void Draw(RenderContext ctx, float x, float y, float width, float height) => Child?.Draw(ctx, x, y, width, height);
    public override (LayoutElement? Head, LayoutElement? Tail) Split(RenderContext ctx, float width, float height, bool force) =>
        Child?.Split(ctx, width, height, force) ?? (this, null);
}

/// <summary>An element with one child slot; splitting it wraps both parts of the child in copies of itself.</summary>
internal abstract class Wrapper : LayoutElement
{
    protected Wrapper() => Inner = new Slot(this);
    public Slot Inner { get; private set; }

    protected virtual float InnerWidth(RenderContext ctx, float width) => width;
    protected virtual float Vertical => 0;

    public override float Measure(RenderContext ctx, float width) => Inner.Measure(ctx, InnerWidth(ctx, width)) + Vertical;
    public override float PreferredWidth(RenderContext ctx, float width) => Inner.PreferredWidth(ctx, width);

    public override (LayoutElement? Head, LayoutElement? Tail) Split(RenderContext ctx, float width, float height, bool force)
    {
        var (head, tail) = Inner.Split(ctx, InnerWidth(ctx, width), height - Vertical, force);
        return (head is null ? null : With(head), tail is null ? null : With(tail));
    }

    private Wrapper With(LayoutElement child)
    {
        var copy = (Wrapper)MemberwiseClone();
        copy.Inner = new Slot(copy);
        copy.Inner.Put(child);
        return copy;
    }
}

internal sealed class PaddingElement(float left, float top, float right, float bottom) : Wrapper
{
    protected override float InnerWidth(RenderContext ctx, float width) => Math.Max(0, width - left - right);
    protected override float Vertical => top + bottom;
    public override float PreferredWidth(RenderContext ctx, float width) => Inner.PreferredWidth(ctx, InnerWidth(ctx, width)) + left + right;
    public override void Draw(RenderContext ctx, float x, float y, float width, float height) =>
        Inner.Draw(ctx, x + left, y + top, InnerWidth(ctx, width), Math.Max(0, height - top - bottom));
}

internal enum Alignment { Left, Center, Right }

/// <summary>Shrinks the child to its preferred width and places it left, centred or right.</summary>
internal sealed class AlignElement(Alignment alignment) : Wrapper
{
    protected override float InnerWidth(RenderContext ctx, float width) => Math.Min(width, Inner.PreferredWidth(ctx, width));
    public override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        var inner = InnerWidth(ctx, width);
        var dx = alignment switch { Alignment.Center => (width - inner) / 2, Alignment.Right => width - inner, _ => 0 };
        Inner.Draw(ctx, x + dx, y, inner, height);
    }
}

internal sealed class WidthElement(float value) : Wrapper
{
    protected override float InnerWidth(RenderContext ctx, float width) => Math.Min(value, width);
    public override float PreferredWidth(RenderContext ctx, float width) => Math.Min(value, width);
    public override void Draw(RenderContext ctx, float x, float y, float width, float height) => Inner.Draw(ctx, x, y, InnerWidth(ctx, width), height);
}

internal sealed class BackgroundElement(string color) : Wrapper
{
    public override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        ctx.Graphics.DrawRectangle(new XSolidBrush(RenderContext.Color(color)), x, y, width, height);
        Inner.Draw(ctx, x, y, width, height);
    }
}

/// <summary>Borders take no space: they are drawn over the edges of the rectangle.</summary>
internal sealed class BorderElement(float top, float bottom) : Wrapper
{
    public string Color { get; set; } = "000000";

    public override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        Inner.Draw(ctx, x, y, width, height);
        if (top > 0) ctx.Graphics.DrawLine(new XPen(RenderContext.Color(Color), top), x, y + top / 2, x + width, y + top / 2);
        if (bottom > 0) ctx.Graphics.DrawLine(new XPen(RenderContext.Color(Color), bottom), x, y + height - bottom / 2, x + width, y + height - bottom / 2);
    }
}

/// <summary>Stacks items top to bottom; a page break may fall between items or inside a splittable item.</summary>
internal sealed class ColumnElement(List<LayoutElement> items) : LayoutElement
{
    public List<LayoutElement> Items { get; } = items;

    public override float Measure(RenderContext ctx, float width) => Items.Sum(i => i.Measure(ctx, width));
    public override float PreferredWidth(RenderContext ctx, float width) => Items.Count == 0 ? 0 : Items.Max(i => i.PreferredWidth(ctx, width));

    public override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        foreach (var item in Items)
        {
            var h = item.Measure(ctx, width);
            item.Draw(ctx, x, y, width, h);
            y += h;
        }
    }

    public override (LayoutElement? Head, LayoutElement? Tail) Split(RenderContext ctx, float width, float height, bool force)
    {
        var head = new List<LayoutElement>();
        var used = 0f;
        for (var i = 0; i < Items.Count; i++)
        {
            var h = Items[i].Measure(ctx, width);
            if (used + h <= height + Epsilon) { head.Add(Items[i]); used += h; continue; }
            var (part, rest) = Items[i].Split(ctx, width, height - used, force && head.Count == 0);
            if (part is not null) head.Add(part);
            var tail = new List<LayoutElement>();
            if (rest is not null) tail.Add(rest);
            tail.AddRange(Items.Skip(i + 1));
            return (head.Count == 0 ? null : new ColumnElement(head), tail.Count == 0 ? null : new ColumnElement(tail));
        }
        return (this, null);
    }
}

/// <summary>Splits its width into constant items and relative items sharing the rest; never split across pages.</summary>
internal sealed class RowElement : LayoutElement
{
    public List<(Slot Slot, bool Constant, float Size)> Items { get; } = [];

    private float[] Widths(float width)
    {
        var rest = Math.Max(0, width - Items.Where(i => i.Constant).Sum(i => i.Size));
        var relative = Items.Where(i => !i.Constant).Sum(i => i.Size);
        return [.. Items.Select(i => i.Constant ? i.Size : relative > 0 ? rest * i.Size / relative : 0)];
    }

    public override float Measure(RenderContext ctx, float width)
    {
        var widths = Widths(width);
        return Items.Count == 0 ? 0 : Items.Select((item, k) => item.Slot.Measure(ctx, widths[k])).Max();
    }

    public override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        var widths = Widths(width);
        for (var k = 0; k < Items.Count; k++) { Items[k].Slot.Draw(ctx, x, y, widths[k], height); x += widths[k]; }
    }
}

/// <summary>Cells fill rows left to right; page breaks fall between rows and the header row is repeated.</summary>
internal sealed class TableElement : LayoutElement
{
    public List<(bool Constant, float Size)> Columns { get; init; } = [];
    public List<LayoutElement> HeaderCells { get; init; } = [];
    public List<LayoutElement> Cells { get; init; } = [];

    private float[] Widths(float width)
    {
        var rest = Math.Max(0, width - Columns.Where(c => c.Constant).Sum(c => c.Size));
        var relative = Columns.Where(c => !c.Constant).Sum(c => c.Size);
        return [.. Columns.Select(c => c.Constant ? c.Size : relative > 0 ? rest * c.Size / relative : 0)];
    }

    private List<LayoutElement[]> Rows(List<LayoutElement> cells) => Columns.Count == 0 ? [] : [.. cells.Chunk(Columns.Count)];

    private static float RowHeight(RenderContext ctx, LayoutElement[] row, float[] widths) =>
        row.Select((cell, k) => cell.Measure(ctx, widths[k])).DefaultIfEmpty(0).Max();

    public override float Measure(RenderContext ctx, float width)
    {
        var widths = Widths(width);
        return Rows(HeaderCells).Concat(Rows(Cells)).Sum(r => RowHeight(ctx, r, widths));
    }

    public override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        var widths = Widths(width);
        foreach (var row in Rows(HeaderCells).Concat(Rows(Cells)))
        {
            var h = RowHeight(ctx, row, widths);
            var cx = x;
            for (var k = 0; k < row.Length; k++) { row[k].Draw(ctx, cx, y, widths[k], h); cx += widths[k]; }
            y += h;
        }
    }

    public override (LayoutElement? Head, LayoutElement? Tail) Split(RenderContext ctx, float width, float height, bool force)
    {
        var widths = Widths(width);
        var rows = Rows(Cells);
        var used = Rows(HeaderCells).Sum(r => RowHeight(ctx, r, widths));
        var fitting = 0;
        while (fitting < rows.Count && used + RowHeight(ctx, rows[fitting], widths) <= height + Epsilon) used += RowHeight(ctx, rows[fitting++], widths);
        if (fitting == rows.Count) return (this, null);
        if (fitting == 0 && force) fitting = 1;
        if (fitting == 0) return (null, this);
        var split = fitting * Columns.Count;
        return (new TableElement { Columns = Columns, HeaderCells = HeaderCells, Cells = Cells[..split] },
                new TableElement { Columns = Columns, HeaderCells = HeaderCells, Cells = Cells[split..] });
    }
}

/// <summary>A paragraph wrapped at word boundaries (over-long words are broken) to the available width.</summary>
internal sealed class TextElement(string text) : LayoutElement
{
    private readonly Dictionary<float, List<string>> cache = [];
    public TextStyle Style { get; set; } = TextStyle.Empty;

    private XFont Font(RenderContext ctx, out TextStyle style)
    {
        style = Style.Over(ctx.DefaultStyle.Over(TextStyle.Default));
        return ctx.Font(style.FontFamily!, style.Size!.Value, style.Weight!.Value);
    }

    private List<string> Lines(RenderContext ctx, float width)
    {
        if (cache.TryGetValue(width, out var cached)) return cached;
        var font = Font(ctx, out _);
        float W(string s) => (float)ctx.Graphics.MeasureString(s, font).Width;
        var lines = new List<string>();
        foreach (var paragraph in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = string.Empty;
            foreach (var word in paragraph.Split(' '))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                if (line.Length == 0 || W(candidate) <= width + Epsilon) line = candidate;
                else { lines.Add(line); line = word; }
                while (line.Length > 1 && W(line) > width + Epsilon)
                {
                    var n = line.Length - 1;
                    while (n > 1 && W(line[..n]) > width + Epsilon) n--;
                    lines.Add(line[..n]);
                    line = line[n..];
                }
            }
            lines.Add(line);
        }
        if (text.Length == 0) lines.Clear();
        return cache[width] = lines;
    }

    public override float Measure(RenderContext ctx, float width) => Lines(ctx, width).Count * (float)Font(ctx, out _).GetHeight();

    public override float PreferredWidth(RenderContext ctx, float width)
    {
        var font = Font(ctx, out _);
        return Lines(ctx, width).Select(l => (float)ctx.Graphics.MeasureString(l, font).Width).DefaultIfEmpty(0).Max() + Epsilon;
    }

    public override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        var font = Font(ctx, out var style);
        var brush = new XSolidBrush(RenderContext.Color(style.Color!));
        var lineHeight = (float)font.GetHeight();
        foreach (var line in Lines(ctx, width))
        {
            ctx.Graphics.DrawString(line, font, brush, x, y, XStringFormats.TopLeft);
            y += lineHeight;
        }
    }
}

/// <summary>A PNG/JPEG drawn at the available width, keeping its aspect ratio.</summary>
internal sealed class ImageElement(string path) : LayoutElement
{
    public override float Measure(RenderContext ctx, float width)
    {
        var image = ctx.Image(path);
        return image.PixelWidth == 0 ? 0 : width * image.PixelHeight / image.PixelWidth;
    }

    public override void Draw(RenderContext ctx, float x, float y, float width, float height) =>
        ctx.Graphics.DrawImage(ctx.Image(path), x, y, width, Measure(ctx, width));
}

internal sealed class LineElement(float thickness) : LayoutElement
{
    public string Color { get; set; } = "000000";
    public override float Measure(RenderContext ctx, float width) => thickness;
    public override void Draw(RenderContext ctx, float x, float y, float width, float height) =>
        ctx.Graphics.DrawLine(new XPen(RenderContext.Color(Color), thickness), x, y + thickness / 2, x + width, y + thickness / 2);
}
