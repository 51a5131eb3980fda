// Local stand-in for QuestPDF, which the package registry does not serve, implemented over PDFsharp.
// Pagination (header and footer on every page, content flowing over as many pages as it needs) and PDF output.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

internal static class DocumentRenderer
{
    public static void Render(IDocument document, string filePath)
    {
        SystemFontResolver.Install();
        _ = document.GetMetadata();
        var container = new DocumentContainer();
        document.Compose(container);
        var images = new Dictionary<string, XImage>();
        try
        {
            using var pdf = new PdfDocument();
            pdf.Info.Creator = "QuadeRa (QuestPDF stand-in over PDFsharp)";
            foreach (var page in container.Pages) RenderPage(pdf, page, images);
            if (pdf.PageCount == 0) pdf.AddPage();
            pdf.Save(filePath);
        }
        finally
        {
            foreach (var image in images.Values) image.Dispose();
        }
    }

    private static void RenderPage(PdfDocument pdf, PageDescriptor descriptor, Dictionary<string, XImage> images)
    {
        float width = descriptor.PageSize.Width, height = descriptor.PageSize.Height, margin = descriptor.MarginValue;
        var contentWidth = width - 2 * margin;
        using var measure = XGraphics.CreateMeasureContext(new XSize(width, height), XGraphicsUnit.Point, XPageDirection.Downwards);
        var ctx = new RenderContext(measure, descriptor.Style, images);
        var headerHeight = descriptor.HeaderSlot.Measure(ctx, contentWidth);
        var footerHeight = descriptor.FooterSlot.Measure(ctx, contentWidth);
        var available = height - 2 * margin - headerHeight - footerHeight;
        LayoutElement? rest = descriptor.ContentSlot;
        while (rest is not null)
        {
            var page = pdf.AddPage();
            page.Width = XUnit.FromPoint(width);
            page.Height = XUnit.FromPoint(height);
            using var graphics = XGraphics.FromPdfPage(page);
            ctx.Graphics = graphics;
            descriptor.HeaderSlot.Draw(ctx, margin, margin, contentWidth, headerHeight);
            // force: on a fresh page something is always placed, so an oversized element cannot loop forever.
            var (head, tail) = rest.Split(ctx, contentWidth, available, force: true);
            head?.Draw(ctx, margin, margin + headerHeight, contentWidth, head.Measure(ctx, contentWidth));
            descriptor.FooterSlot.Draw(ctx, margin, height - margin - footerHeight, contentWidth, footerHeight);
            ctx.Graphics = measure;
            rest = tail;
        }
    }
}
