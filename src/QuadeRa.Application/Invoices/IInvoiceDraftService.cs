/*
 * Declares the draft-invoice workflow: get defaults, create or load a draft, list drafts, and save
 * one. The snapshot methods copy customer or seller data onto an Invoice the caller passes in
 * rather than returning a new one. CreateItemFromProductAsync turns a catalog product and quantity
 * into a line item for the invoice currency.
 */
using QuadeRa.Domain.Entities;

namespace QuadeRa.Application.Invoices;

public interface IInvoiceDraftService
{
    Task<InvoiceDraftDefaults> GetDefaultsAsync(CancellationToken cancellationToken = default);

    Task<Invoice> CreateNewDraftAsync(CancellationToken cancellationToken = default);

    Task<Invoice?> GetDraftAsync(Guid id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InvoiceDraftListItem>> GetDraftsAsync(CancellationToken cancellationToken = default);

    Task<Invoice> SaveDraftAsync(Invoice invoice, CancellationToken cancellationToken = default);

    Task ApplyCustomerSnapshotAsync(
        Invoice invoice,
        Guid customerId,
        CancellationToken cancellationToken = default);

    Task ApplySellerSnapshotAsync(Invoice invoice, CancellationToken cancellationToken = default);

    /// <summary>
    /// The nullable result lets the implementation return no item, so callers must check it before
    /// adding it to an invoice.
    /// </summary>
    Task<InvoiceItem?> CreateItemFromProductAsync(
        Guid productId,
        decimal quantity,
        string invoiceCurrencyCode,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Values start at 1, so a default (zero) value matches no named severity.
/// </summary>
public enum InvoiceDraftValidationSeverity
{
    Error = 1,
    Warning = 2,
    Info = 3
}
