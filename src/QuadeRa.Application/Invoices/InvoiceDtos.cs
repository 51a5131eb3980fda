/*
 * Immutable records carry invoice data through the application layer: defaults for a new draft,
 * where a generated PDF is stored, the outcome of a print attempt and the criteria for listing
 * invoices.
 */
using QuadeRa.Domain.Enums;

namespace QuadeRa.Application.Invoices;

public sealed record InvoiceDraftDefaults(string NumberPreview, DateOnly IssueDate, DateOnly ServiceDate, DateOnly PaymentDueDate, string CurrencyCode, LanguageMode Language, Guid? PaymentMethodId, Guid? PaymentAccountId, InvoicePaymentStatus PaymentStatus);
public sealed record InvoicePdfResult(string FilePath, string FileName);
/// <summary>
/// Each factory keeps the PDF path on the result, so a cancelled or failed print still reports
/// which file it concerns; only Failed fills ErrorMessage.
/// </summary>
public sealed record PrintResult(PrintResultStatus Status, string? PdfPath = null, string? ErrorMessage = null)
{
    public static PrintResult Printed(string pdfPath) => new(PrintResultStatus.Printed, pdfPath);
    public static PrintResult Cancelled(string pdfPath) => new(PrintResultStatus.Cancelled, pdfPath);
    public static PrintResult Failed(string pdfPath, string message) => new(PrintResultStatus.Failed, pdfPath, message);
}
public sealed record InvoiceRegisterFilter(
    string? Text = null,
    DateOnly? DateFrom = null,
    DateOnly? DateTo = null,
    InvoiceDocumentType? DocumentType = null,
    InvoicePaymentStatus? PaymentStatus = null,
    InvoiceStatus? Status = null,
    bool IncludeArchived = false,
    bool ArchivedOnly = false,
    int Take = 500,
    Guid? CustomerId = null);
