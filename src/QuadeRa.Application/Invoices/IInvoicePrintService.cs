/*
 * Prints an invoice by id and reports the outcome as a PrintResult.
 */
using QuadeRa.Domain.Entities;

namespace QuadeRa.Application.Invoices;

public interface IInvoicePrintService
{
    Task<PrintResult> PrintAsync(
        Guid invoiceId,
        nint ownerHwnd,
        CancellationToken cancellationToken = default);
}

public enum PrintResultStatus
{
    /// <summary>
    /// Printed is 0, so a default PrintResultStatus value reads as a successful print.
    /// </summary>
    Printed = 0,
    Cancelled = 1,
    Failed = 2
}
