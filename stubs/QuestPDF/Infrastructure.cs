// Local stand-in for QuestPDF, which the package registry does not serve, implemented over PDFsharp.
// Public contracts (document, container, text style); the layout engine lives in Layout.cs.
namespace QuestPDF.Infrastructure;

public enum LicenseType
{
    Community,
}

public interface IDocument
{
    DocumentMetadata GetMetadata();
    void Compose(IDocumentContainer container);
}

/// <summary>Receives the pages of a document (see <c>Page</c> in QuestPDF.Fluent).</summary>
public interface IDocumentContainer
{
}

public sealed class DocumentMetadata
{
    private DocumentMetadata() { }
    public static DocumentMetadata Default => new();
}

/// <summary>A slot that takes exactly one element; filled through the QuestPDF.Fluent extensions.</summary>
public interface IContainer
{
}

/// <summary>An immutable text style; unset values fall back to the page's default style.</summary>
public sealed class TextStyle
{
    internal static readonly TextStyle Default = new() { FontFamily = "DejaVu Sans", Size = 12, Color = "000000", Weight = 400 };
    internal static readonly TextStyle Empty = new();

    internal string? FontFamily { get; init; }
    internal float? Size { get; init; }
    internal string? Color { get; init; }
    internal int? Weight { get; init; }

    internal TextStyle With(string? family = null, float? size = null, string? color = null, int? weight = null) => new()
    {
        FontFamily = family ?? FontFamily, Size = size ?? Size, Color = color ?? Color, Weight = weight ?? Weight,
    };

    /// <summary>Values of this style win over <paramref name="fallback"/>.</summary>
    internal TextStyle Over(TextStyle fallback) => fallback.With(FontFamily, Size, Color, Weight);
}
