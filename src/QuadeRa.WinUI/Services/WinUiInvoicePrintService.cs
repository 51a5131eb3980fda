/*
 * Prints an invoice in three steps. It generates the PDF, renders each page to a 300 DPI PNG in a
 * temporary folder made for this call, and draws those images through a Windows Forms print dialog
 * and PrintDocument. PrintAsync reports every outcome as a PrintResult rather than throwing; it
 * logs exceptions. Its finally block deletes the images and their folder whatever happens. The
 * print event handlers share a page index and a captured page error with PrintAsync, which reads
 * the error only after Print returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;
using QuadeRa.Application.Invoices;
using WinRT.Interop;
using Windows.Data.Pdf;
using Windows.Storage;
using IWin32Window = System.Windows.Forms.IWin32Window;

namespace RenveDex;

public sealed class WinUiInvoicePrintService : IInvoicePrintService
{
    private readonly IInvoicePdfService _pdfService;
    /// <summary>
    /// PDF page sizes come in units of 1/96 inch, so scaling by 300/96 turns a page 816 units wide
    /// into an image 2550 pixels wide.
    /// </summary>
    private const double PrintDpi = 300.0;

    public WinUiInvoicePrintService(IInvoicePdfService pdfService)
    {
        _pdfService = pdfService;
    }

    public async Task<PrintResult> PrintAsync(
        Guid invoiceId,
        IntPtr ownerHwnd,
        CancellationToken cancellationToken = default)
    {
        // Declared before the try so the catch can report the path and the finally can delete
        // whatever pages exist, even when generation or rendering throws.
        string? pdfPath = null;
        var renderedPages = new List<string>();

        try
        {
            var result = await _pdfService
                .GenerateAsync(invoiceId, cancellationToken: cancellationToken);

            pdfPath = result.FilePath;

            if (!File.Exists(pdfPath))
            {
                return PrintResult.Failed(pdfPath, "Nie znaleziono PDF do druku.");
            }

            if (ownerHwnd == IntPtr.Zero)
            {
                return PrintResult.Failed(pdfPath, "Brak uchwytu okna dla drukowania.");
            }

            // The same list instance comes back, so pages added before a rendering failure are
            // still seen by the finally block.
            renderedPages = await RenderPdfPagesAsync(pdfPath, renderedPages, cancellationToken);

            // An empty PDF yields no pages and is reported as a failure before any dialog opens.
            if (renderedPages.Count == 0)
            {
                return PrintResult.Failed(pdfPath, "Nie udało się przygotować stron PDF do druku.");
            }

            using var document = new PrintDocument
            {
                DocumentName = $"Faktura {Path.GetFileNameWithoutExtension(result.FileName)}"
            };

            // The allowed and default page range both span every rendered page, so the dialog
            // offers 1 to Count.
            document.DefaultPageSettings.Landscape = false;
            document.PrinterSettings.MinimumPage = 1;
            document.PrinterSettings.MaximumPage = renderedPages.Count;
            document.PrinterSettings.FromPage = 1;
            document.PrinterSettings.ToPage = renderedPages.Count;

            var pageIndex = 0;
            Exception? pageError = null;

            document.BeginPrint += (_, _) =>
            {
                // Runs at the start of each print job. A chosen range of pages 2 to 3 starts the
                // index at 1; otherwise printing starts from the first image.
                pageIndex = document.PrinterSettings.PrintRange == PrintRange.SomePages
                    ? Math.Max(0, document.PrinterSettings.FromPage - 1)
                    : 0;
            };

            document.PrintPage += (_, e) =>
            {
                try
                {
                    DrawPage(e, renderedPages[pageIndex]);

                    // Example with 3 pages and range 2–3: lastPage is 3 and the index moves 1→2,
                    // then 2→3, so HasMorePages turns false after page 3. A ToPage past the count
                    // is clamped to it.
                    var lastPage = document.PrinterSettings.PrintRange == PrintRange.SomePages
                        ? Math.Min(renderedPages.Count, document.PrinterSettings.ToPage)
                        : renderedPages.Count;

                    pageIndex++;
                    e.HasMorePages = pageIndex < lastPage;
                }
                catch (Exception ex)
                {
                    // The error is stored instead of rethrown so the job stops and PrintAsync can
                    // report the message after Print returns.
                    WinUiRuntimeErrorLogger.Log(ex, "ClassicPrint.PrintPage");
                    pageError = ex;
                    e.HasMorePages = false;
                }
            };

            // Page ranges are offered only for multi-page invoices; selection and current-page
            // printing are turned off because the handlers only follow full or page-range
            // printing.
            using var dialog = new PrintDialog
            {
                Document = document,
                UseEXDialog = true,
                AllowSomePages = renderedPages.Count > 1,
                AllowSelection = false,
                AllowCurrentPage = false
            };

            // The wrapper makes the WinUI window the owner of the dialog; any result other than OK
            // counts as cancellation.
            var dialogResult = dialog.ShowDialog(new Win32WindowWrapper(ownerHwnd));

            if (dialogResult != DialogResult.OK)
            {
                return PrintResult.Cancelled(pdfPath);
            }

            // Print raises BeginPrint and PrintPage before returning, so pageError holds its final
            // value when checked below.
            document.Print();

            return pageError is null
                ? PrintResult.Printed(pdfPath)
                : PrintResult.Failed(pdfPath, "Drukowanie zostało przerwane: " + pageError.Message + "\n\nPDF został zapisany.");
        }
        catch (Exception ex)
        {
            // pdfPath is still null here if PDF generation itself threw.
            WinUiRuntimeErrorLogger.Log(ex, "ClassicPrint.PrintAsync");

            return PrintResult.Failed(
                pdfPath,
                "Nie udało się otworzyć stabilnego drukowania Windows.\n\nPDF został zapisany.");
        }
        finally
        {
            // Deletion errors are ignored so cleanup cannot change the result. All pages share one
            // session folder, which is removed recursively through the first page's directory.
            foreach (var pagePath in renderedPages)
            {
                try
                {
                    File.Delete(pagePath);
                }
                catch
                {
                }
            }

            if (renderedPages.Count > 0)
            {
                try
                {
                    Directory.Delete(Path.GetDirectoryName(renderedPages[0])!, recursive: true);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Fills and returns the caller's list. Cancellation is checked before each page and passed to
    /// every asynchronous call.
    /// </summary>
    private static async Task<List<string>> RenderPdfPagesAsync(
        string pdfPath,
        List<string> output,
        CancellationToken cancellationToken)
    {
        var storageFile = await StorageFile
            .GetFileFromPathAsync(pdfPath)
            .AsTask(cancellationToken);

        var pdf = await PdfDocument
            .LoadFromFileAsync(storageFile)
            .AsTask(cancellationToken);

        var sessionDirectory = Path.Combine(
            Path.GetTempPath(),
            "QuadeRa",
            "Print",
            Guid.NewGuid().ToString("N"));

        Directory.CreateDirectory(sessionDirectory);

        for (uint pageIndex = 0; pageIndex < pdf.PageCount; pageIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            using var page = pdf.GetPage(pageIndex);

            // Names are zero-padded and count from 1, for example page-001.png or page-012.png.
            var targetPath = Path.Combine(
                sessionDirectory,
                $"page-{pageIndex + 1:000}.png");
            // Strona trafia na listę wywołującego przed zapisem, aby przerwany druk też ją usunął.
            output.Add(targetPath);

            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();

            var options = new PdfPageRenderOptions
            {
                DestinationWidth = Math.Max(
                    1,
                    (uint)Math.Round(page.Size.Width * PrintDpi / 96.0)),
                DestinationHeight = Math.Max(
                    1,
                    (uint)Math.Round(page.Size.Height * PrintDpi / 96.0))
            };

            await page.RenderToStreamAsync(stream, options)
                .AsTask(cancellationToken);

            // Rewinds so the copy reads the rendered image from its first byte.
            stream.Seek(0);

            await using var input = stream.AsStreamForRead();
            await using var outputFile = File.Create(targetPath);

            await input.CopyToAsync(outputFile, cancellationToken);
        }

        return output;
    }

    /// <summary>
    /// Fits the image inside the margins, keeps its aspect ratio, and centres it. With bounds of
    /// 650×900 and a 2550×3300 image, the scale is min(0.255, 0.273); the image is drawn at 650×841
    /// with a vertical offset of 29.
    /// </summary>
    private static void DrawPage(PrintPageEventArgs e, string imagePath)
    {
        using var image = Image.FromFile(imagePath);

        var bounds = e.MarginBounds;
        // Falls back to the full page when the margins leave no drawable area.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            bounds = e.PageBounds;
        }

        var scale = Math.Min(
            (double)bounds.Width / image.Width,
            (double)bounds.Height / image.Height);

        var width = (int)Math.Round(image.Width * scale);
        var height = (int)Math.Round(image.Height * scale);

        var x = bounds.Left + ((bounds.Width - width) / 2);
        var y = bounds.Top + ((bounds.Height - height) / 2);

        if (e.Graphics == null)
        {
            throw new InvalidOperationException("Brak kontekstu graficznego drukarki.");
        }

        e.Graphics.InterpolationMode =
            System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        e.Graphics.CompositingQuality =
            System.Drawing.Drawing2D.CompositingQuality.HighQuality;
        e.Graphics.SmoothingMode =
            System.Drawing.Drawing2D.SmoothingMode.HighQuality;

        e.Graphics.DrawImage(
            image,
            new Rectangle(x, y, width, height));
    }

    /// <summary>
    /// Gives a raw window handle the IWin32Window shape that WinForms dialogs take as an owner.
    /// </summary>
    private sealed class Win32WindowWrapper : IWin32Window
    {
        public Win32WindowWrapper(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; }
    }
}
