/*
 * Builds a correction invoice draft from the id of an existing original invoice.
 */
using QuadeRa.Domain.Entities;

namespace QuadeRa.Application.Invoices;

public interface IInvoiceCorrectionService
{
    Task<Invoice> CreateCorrectionDraftAsync(Guid originalInvoiceId, CancellationToken cancellationToken = default);
}
