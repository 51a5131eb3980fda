using QuadeRa.Domain.Entities;

namespace QuadeRa.Application.Invoices;

/// <summary>
/// Generates invoice PDFs. Rendering read-only Issued invoices is allowed; Draft and Cancelled
/// documents are rejected so downstream paths (export, print, share) never produce PDFs for
/// non-issuable documents.
/// 
/// When <c>targetPath</c> is null the implementation stages the PDF under a
/// <c>%AppData%\Fakturzysta\Cache\PdfPreview\&lt;invoiceId&gt;\</c> cache directory that
/// callers are expected to clean up when finished.
/// </summary>
public interface IInvoicePdfService
{
    /// <summary>
    /// Cached output goes into a directory keyed by invoice id, so one invoice's preview can be
    /// cleaned up without touching the others.
    /// </summary>
    Task<InvoicePdfResult> GenerateAsync(
        Guid invoiceId,
        string? targetPath = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Renders the deterministic, fully in-memory sample invoice. Output goes to the supplied
    /// <c>targetPath</c> or, when null, the invoice PDF cache.
    /// </summary>
    Task<InvoicePdfResult> GenerateSampleAsync(
        string? targetPath = null,
        CancellationToken cancellationToken = default);
}
