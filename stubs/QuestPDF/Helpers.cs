// Local stand-in for QuestPDF, which the package registry does not serve, implemented over PDFsharp.
// Page sizes and the few palette colours used by QuadeRa.
namespace QuestPDF.Helpers;

/// <summary>A page size in PDF points (1/72 inch).</summary>
public sealed class PageSize
{
    /// <summary>
    /// Internal here, unlike QuestPDF, whose PageSize constructor and sizes are public.
    /// </summary>
    internal PageSize(float width, float height) { Width = width; Height = height; }
    internal float Width { get; }
    internal float Height { get; }
}

public static class PageSizes
{
    public static readonly PageSize A4 = new(595.28f, 841.89f);
}

/// <summary>Colours as hex strings; the stand-in accepts "RRGGBB", "#RRGGBB" and "#AARRGGBB".</summary>
public static class Colors
{
    public const string White = "#FFFFFF";

    public static class Grey
    {
        public const string Lighten4 = "#F5F5F5";
        public const string Lighten2 = "#E0E0E0";
        public const string Darken1 = "#757575";
        public const string Darken3 = "#424242";
    }
}
