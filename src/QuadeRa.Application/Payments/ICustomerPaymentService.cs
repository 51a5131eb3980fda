using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;

namespace QuadeRa.Application.Payments;

/// <summary>
/// Payments, their allocations to invoices, and the amounts still available from them.
/// </summary>
public interface ICustomerPaymentService
{
    /// <summary>
    /// Each row carries the settled, reserved and available amounts next to the full amount.
    /// </summary>
    Task<IReadOnlyList<CustomerPaymentListItem>> SearchAsync(CustomerPaymentSearchOptions options, CancellationToken cancellationToken = default);

    /// <summary>
    /// The result may be null, so callers must handle an unknown id.
    /// </summary>
    Task<CustomerPayment?> GetAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates or updates a payment. Throws on validation errors. The cancel
    /// state is owned by <see cref="QuadeRa.Domain.Entities.CustomerPayment.CancelledAtUtc"/>; the
    /// caller never sets PaymentStatus on save.
    /// </summary>
    Task<CustomerPayment> SaveAsync(CustomerPayment payment, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns payments of the given customer with currency equal to <paramref name="currencyCode"/>,
    /// not cancelled, with positive remaining amount net of allocations to other drafts (and, when
    /// excludeInvoiceId is provided, also net of that specific invoice's own allocations so the
    /// caller can build an editable "available payments" picker without double-counting). Order
    /// is payment date descending, created at descending, id descending.
    /// </summary>
    Task<IReadOnlyList<AvailableCustomerPayment>> GetAvailablePaymentsForCustomerAsync(
        Guid customerId,
        string currencyCode,
        Guid? excludeInvoiceId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Allocates up to the remaining balance of the payment to the invoice. The allocation
    /// is created in Draft only; the caller must finish editing the draft and save before
    /// the allocation becomes part of fiscal state via IssueAsync.
    /// </summary>
    Task<PaymentAllocation> AllocatePaymentToDraftAsync(
        Guid invoiceId,
        Guid customerPaymentId,
        decimal? requestedAmount = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a draft allocation. Only valid when the parent payment is still in Draft
    /// (not issued, not cancelled) so issued allocations are never silently undone.
    /// Throws <see cref="InvalidOperationException"/> when the allocation is bound to a
    /// finalized document; issued invoices/payments are permanent.
    /// </summary>
    Task RemoveDraftAllocationAsync(Guid allocationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes every Draft allocation tied to the given invoice that is still Draft.
    /// Useful when the user closes a draft without saving so it no longer reserves the
    /// payment. Issued allocations remain untouched.
    /// </summary>
    Task ReleaseDraftAllocationsAsync(Guid invoiceId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PaymentAllocation>> GetDraftAllocationsAsync(
        Guid invoiceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Summarizes payments allocated to the given invoice for printing on the document.
    /// Counts only non-cancelled payments whose allocation is bound to the invoice
    /// (Draft for this invoice or Issued). Cancelled payments are filtered out.
    /// </summary>
    Task<InvoicePaymentSummary> GetInvoicePaymentSummaryAsync(
        Guid invoiceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// excludeInvoiceId has the same role as in GetAvailablePaymentsForCustomerAsync.
    /// </summary>
    Task<decimal> GetAvailableAmountAsync(
        Guid customerPaymentId,
        Guid? excludeInvoiceId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The SaveAsync contract says cancel state lives in CancelledAtUtc, so the status is read
    /// through this call.
    /// </summary>
    Task<PaymentRecordStatus> GetStatusAsync(
        Guid customerPaymentId,
        CancellationToken cancellationToken = default);
}
