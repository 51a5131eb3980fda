namespace QuadeRa.Application.Invoices;

/// <summary>
/// Shares an already-generated PDF document with the user. Where Windows Share (DataTransferManager)
/// is available and a non-zero <c>ownerHwnd</c> is supplied, that path is used. Otherwise the service
/// falls back to revealing the file in the OS shell so the user can drag it into their e-mail client,
/// Teams chat, etc. Sharing always operates on an existing PDF — generate the PDF first via
/// <c>IInvoicePdfService.GenerateAsync</c>.
/// </summary>
public interface IInvoiceShareService
{
    /// <exception cref="ArgumentException">PDF path is empty, related paths cannot be escaped, etc.</exception>
    /// <exception cref="IOException">PDF file does not exist on disk.</exception>
    Task SharePdfAsync(
        string pdfPath,
        string title,
        nint ownerHwnd,
        CancellationToken cancellationToken = default);
}
