/*
 * Issues the invoice with the given id and returns the resulting Invoice entity.
 */
using QuadeRa.Domain.Entities;

namespace QuadeRa.Application.Invoices;

public interface IInvoiceIssueService
{
    Task<Invoice> IssueAsync(Guid invoiceId, CancellationToken cancellationToken = default);
}
