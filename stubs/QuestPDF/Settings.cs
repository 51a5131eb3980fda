// Local stand-in for QuestPDF, which the package registry does not serve, implemented over PDFsharp.
// Only the members that QuadeRa's InvoicePdfService uses exist here.
using QuestPDF.Infrastructure;

namespace QuestPDF;

/// <summary>Global settings. The licence is only recorded; the stand-in has no licence checks.</summary>
public static class Settings
{
    public static LicenseType? License { get; set; }
}
