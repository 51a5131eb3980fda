/*
 * Defines the invoice register: filtered search returning summary rows, loading a full invoice by
 * id, and lifecycle actions that mark payment status, archive an invoice, or delete a draft.
 */
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;

namespace QuadeRa.Application.Invoices;

public interface IInvoiceRegisterService
{
    Task<IReadOnlyList<InvoiceRegisterItem>> SearchAsync(
        InvoiceRegisterFilter filter,
        CancellationToken cancellationToken = default);

    Task<Invoice?> GetAsync(Guid invoiceId, CancellationToken cancellationToken = default);

    Task MarkPaymentStatusAsync(
        Guid invoiceId,
        InvoicePaymentStatus status,
        CancellationToken cancellationToken = default);

    Task ArchiveAsync(Guid invoiceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The method is named for drafts only; the interface declares no deletion for other invoices.
    /// </summary>
    Task DeleteDraftAsync(Guid invoiceId, CancellationToken cancellationToken = default);
}
