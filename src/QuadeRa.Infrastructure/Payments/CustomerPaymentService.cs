/*
 * Manages customer payments and how their amounts are split into allocations against invoices,
 * with all work going through one InvoiceDbContext. SearchAsync and GetStatusAsync do not read a
 * payment's stored status. They recompute it with StatusFrom from the sum of the payment's
 * committed allocations, while draft allocations only reduce what is still available. Allocations
 * are created as drafts and only against draft invoices, and GetAvailableAmountAsync caps how much
 * of a payment can still be assigned. Deleting a payment or releasing an invoice removes its draft
 * allocations, but committed ones block deletion and set a floor for edits to the amount.
 */
using QuadeRa.Application.Payments;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;
using QuadeRa.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace QuadeRa.Infrastructure.Payments;

public sealed class CustomerPaymentService : ICustomerPaymentService
{
    /// <summary>
    /// Every read and write goes through this one context, so entities loaded with tracking by one
    /// method stay tracked for later calls on the same instance.
    /// </summary>
    private readonly InvoiceDbContext _db;
    public CustomerPaymentService(InvoiceDbContext dbContext) => _db = dbContext;

    public async Task<IReadOnlyList<CustomerPaymentListItem>> SearchAsync(CustomerPaymentSearchOptions options, CancellationToken cancellationToken = default)
    {
        // Loads every payment, customer, payment method and allocation into memory, then filters
        // and sorts there. Status is filtered only after ToListItem because it is computed from
        // allocations.
        var payments = await _db.CustomerPayments.AsNoTracking().ToListAsync(cancellationToken);
        var customers = await _db.Customers.AsNoTracking().ToDictionaryAsync(x => x.Id, cancellationToken);
        var methods = await _db.PaymentMethods.AsNoTracking().ToDictionaryAsync(x => x.Id, cancellationToken);
        var allocations = await _db.PaymentAllocations.AsNoTracking().ToListAsync(cancellationToken);
        // An unknown customer yields an empty name, so the later upper-casing never meets null; a
        // missing or unknown method yields a null method type.
        var rows = payments.Select(p => ToListItem(p, customers.GetValueOrDefault(p.CustomerId)?.Name ?? "",
            p.PaymentMethodId is not null && methods.TryGetValue(p.PaymentMethodId.Value, out var m) ? m.Type.ToString() : null,
            allocations)).ToList();
        if (options.Status is not null) rows = rows.Where(x => x.Status == options.Status).ToList();
        // The query is matched case-insensitively as a substring of the customer name or the
        // project/service. A null or whitespace-only query skips this filter.
        var query = (options.Query ?? string.Empty).Trim().ToUpperInvariant();
        if (query.Length > 0)
            rows = rows.Where(x => x.CustomerName.ToUpperInvariant().Contains(query) ||
                                   (x.ProjectOrService?.ToUpperInvariant().Contains(query) ?? false)).ToList();
        // Rows are sorted newest date first before Take is applied, and Take is clamped: 0 or a
        // negative value yields one row, and 5000 yields 1000.
        return rows.OrderByDescending(x => x.Date).Take(Math.Clamp(options.Take, 1, 1000)).ToList();
    }

    public Task<CustomerPayment?> GetAsync(Guid id, CancellationToken cancellationToken = default)
        => _db.CustomerPayments.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    public async Task<CustomerPayment> SaveAsync(CustomerPayment payment, CancellationToken cancellationToken = default)
    {
        // All validation messages are joined into one exception, and nothing is normalised or
        // saved when any exist.
        var errors = CustomerPaymentValidator.Validate(payment);
        if (errors.Count > 0) throw new InvalidOperationException(string.Join(" ", errors));
        // Normalises before saving, so " pln " becomes "PLN"; a blank project or note is stored as
        // null rather than as an empty or padded string.
        payment.CurrencyCode = payment.CurrencyCode.Trim().ToUpperInvariant();
        payment.ProjectOrService = string.IsNullOrWhiteSpace(payment.ProjectOrService) ? null : payment.ProjectOrService.Trim();
        payment.Note = string.IsNullOrWhiteSpace(payment.Note) ? null : payment.Note.Trim();

        // Committed allocations set a floor for the amount, and draft allocations are not counted
        // here. With 40 committed, amount 30 throws, amount 40 gets Rozliczona and amount 100 gets
        // Częściowo.
        var committed = await CommittedAmountAsync(payment.Id, cancellationToken);
        if (payment.Amount < committed) throw new InvalidOperationException("Kwota wpłaty nie może być mniejsza niż już zatwierdzone rozliczenia.");
        // Any status the caller set is overwritten by the value derived from the committed sum.
        payment.Status = StatusFrom(payment.Amount, committed);

        // Whether to insert or update is decided by whether the Id already exists in the database.
        if (await _db.CustomerPayments.AnyAsync(x => x.Id == payment.Id, cancellationToken))
            _db.CustomerPayments.Update(payment);
        else
            _db.CustomerPayments.Add(payment);
        await _db.SaveChangesAsync(cancellationToken);
        return payment;
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var payment = await _db.CustomerPayments.FirstOrDefaultAsync(x => x.Id == id, cancellationToken)
            ?? throw new InvalidOperationException("Nie znaleziono wpłaty.");
        // Any committed allocation blocks deletion. Draft allocations are removed in the same
        // SaveChangesAsync as the payment, so they go together.
        if (await _db.PaymentAllocations.AnyAsync(x => x.CustomerPaymentId == id && x.State == PaymentAllocationState.Committed, cancellationToken))
            throw new InvalidOperationException("Nie można usunąć wpłaty z zatwierdzonym rozliczeniem.");
        _db.PaymentAllocations.RemoveRange(_db.PaymentAllocations.Where(x => x.CustomerPaymentId == id && x.State == PaymentAllocationState.Draft));
        _db.CustomerPayments.Remove(payment);
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<AvailableCustomerPayment>> GetAvailablePaymentsForCustomerAsync(Guid customerId, string currencyCode, Guid? excludeInvoiceId = null, CancellationToken cancellationToken = default)
    {
        // Currency is compared inside the database query, so currencyCode should be in the trimmed
        // upper-case form that SaveAsync stores. Cancelled payments are left out.
        var rows = await _db.CustomerPayments.AsNoTracking().Where(x => x.CustomerId == customerId && x.CurrencyCode == currencyCode && x.CancelledAtUtc == null).ToListAsync(cancellationToken);
        var methods = await _db.PaymentMethods.AsNoTracking().ToDictionaryAsync(x => x.Id, cancellationToken);
        var result = new List<AvailableCustomerPayment>();
        // Rows are ordered by newest date, then newest creation time, then Id to break ties. Each
        // payment costs one more lookup through GetAvailableAmountAsync.
        foreach (var p in rows.OrderByDescending(x => x.Date).ThenByDescending(x => x.CreatedAt).ThenByDescending(x => x.Id))
        {
            // excludeInvoiceId ignores allocations to that invoice, so money already applied to
            // the invoice being edited counts as available again. Payments with nothing left are
            // skipped.
            var available = await GetAvailableAmountAsync(p.Id, excludeInvoiceId, cancellationToken);
            if (available <= 0) continue;
            result.Add(new AvailableCustomerPayment(
                p.Id, p.Date, p.ProjectOrService,
                p.PaymentMethodId is not null && methods.TryGetValue(p.PaymentMethodId.Value, out var m) ? m.Type.ToString() : null,
                p.Amount, p.CurrencyCode, available));
        }
        return result;
    }

    public async Task<PaymentAllocation> AllocatePaymentToDraftAsync(Guid invoiceId, Guid customerPaymentId, decimal? requestedAmount = null, CancellationToken cancellationToken = default)
    {
        // The amount checks and the insert run inside one transaction. If anything throws before
        // CommitAsync, disposing the transaction rolls it back.
        await using var tx = await _db.Database.BeginTransactionAsync(cancellationToken);
        var invoice = await _db.Invoices.Include(x => x.Items).FirstOrDefaultAsync(x => x.Id == invoiceId, cancellationToken)
            ?? throw new InvalidOperationException("Nie znaleziono draftu.");
        var payment = await _db.CustomerPayments.FirstOrDefaultAsync(x => x.Id == customerPaymentId, cancellationToken)
            ?? throw new InvalidOperationException("Nie znaleziono wpłaty.");
        // Checks run in this order, so a non-draft invoice is reported before a customer, currency
        // or cancellation mismatch; currency is compared ignoring case.
        if (invoice.Status != InvoiceStatus.Draft) throw new InvalidOperationException("M5 alokuje tylko do draftu.");
        if (invoice.CustomerId != payment.CustomerId) throw new InvalidOperationException("Wpłata należy do innego odbiorcy.");
        if (!string.Equals(invoice.CurrencyCode, payment.CurrencyCode, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Waluta wpłaty nie zgadza się z walutą faktury.");
        if (payment.CancelledAtUtc is not null) throw new InvalidOperationException("Wpłata została anulowana.");

        // Example: a payment of 500 with 200 allocated elsewhere leaves 300 available, and an
        // invoice total of 400 with 150 allocated leaves 250 remaining. With no requested amount,
        // 250 is allocated; a request of 280 fails the remaining check, and 0 fails the first
        // check.
        var available = await GetAvailableAmountAsync(customerPaymentId, null, cancellationToken);
        // Sums every allocation on the invoice, committed as well as draft, so remaining reflects
        // all earlier allocations.
        var currentDraft = await DraftAppliedForInvoiceAsync(invoiceId, cancellationToken);
        var remaining = Math.Max(0m, invoice.Total - currentDraft);
        var amount = requestedAmount ?? Math.Min(available, remaining);
        if (amount <= 0) throw new InvalidOperationException("Kwota alokacji musi być większa od zera.");
        if (amount > available) throw new InvalidOperationException("Kwota alokacji przekracza dostępną kwotę wpłaty.");
        if (amount > remaining) throw new InvalidOperationException("Kwota alokacji przekracza pozostałą do zapłaty kwotę faktury.");

        // A new allocation always starts as Draft, and the entity's own Validate runs before it is
        // added.
        var allocation = new PaymentAllocation { CustomerPaymentId = customerPaymentId, InvoiceId = invoiceId, AppliedAmount = amount, State = PaymentAllocationState.Draft };
        allocation.Validate();
        _db.PaymentAllocations.Add(allocation);
        await _db.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);
        return allocation;
    }

    public async Task RemoveDraftAllocationAsync(Guid allocationId, CancellationToken cancellationToken = default)
    {
        var allocation = await _db.PaymentAllocations.FirstOrDefaultAsync(x => x.Id == allocationId, cancellationToken)
            ?? throw new InvalidOperationException("Nie znaleziono alokacji.");
        // Committed allocations cannot be removed here. An unknown id throws instead of doing
        // nothing.
        if (allocation.State != PaymentAllocationState.Draft) throw new InvalidOperationException("Można usuwać tylko draft allocation.");
        _db.PaymentAllocations.Remove(allocation);
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task ReleaseDraftAllocationsAsync(Guid invoiceId, CancellationToken cancellationToken = default)
    {
        // Removes only drafts, so committed allocations on the invoice stay; no matching rows is
        // not an error.
        _db.PaymentAllocations.RemoveRange(_db.PaymentAllocations.Where(x => x.InvoiceId == invoiceId && x.State == PaymentAllocationState.Draft));
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<PaymentAllocation>> GetDraftAllocationsAsync(Guid invoiceId, CancellationToken cancellationToken = default)
        => await _db.PaymentAllocations.AsNoTracking().Where(x => x.InvoiceId == invoiceId && x.State == PaymentAllocationState.Draft).ToListAsync(cancellationToken);

    public async Task<InvoicePaymentSummary> GetInvoicePaymentSummaryAsync(Guid invoiceId, CancellationToken cancellationToken = default)
    {
        var invoice = await _db.Invoices.AsNoTracking().Include(x => x.Items).FirstOrDefaultAsync(x => x.Id == invoiceId, cancellationToken)
            ?? throw new InvalidOperationException("Nie znaleziono faktury.");
        // Counts allocations of any state on the invoice but skips those whose payment is
        // cancelled. The amounts are summed in memory after loading, and the outstanding amount is
        // floored at zero, so an overpaid invoice shows 0.
        var applied = (await _db.PaymentAllocations.AsNoTracking().Where(x => x.InvoiceId == invoiceId && _db.CustomerPayments.Any(p => p.Id == x.CustomerPaymentId && p.CancelledAtUtc == null)).Select(x => x.AppliedAmount).ToListAsync(cancellationToken)).Sum();
        return new InvoicePaymentSummary(invoice.Total, applied, Math.Max(0m, invoice.Total - applied), invoice.CurrencyCode);
    }

    public async Task<decimal> GetAvailableAmountAsync(Guid customerPaymentId, Guid? excludeInvoiceId = null, CancellationToken cancellationToken = default)
    {
        var payment = await _db.CustomerPayments.AsNoTracking().FirstOrDefaultAsync(x => x.Id == customerPaymentId, cancellationToken)
            ?? throw new InvalidOperationException("Nie znaleziono wpłaty.");
        // Counts allocations of every state and sums them in memory; excludeInvoiceId drops one
        // invoice's share. The result is floored, so an amount of 100 with 120 allocated returns
        // 0.
        var used = (await _db.PaymentAllocations.AsNoTracking()
            .Where(x => x.CustomerPaymentId == customerPaymentId && (excludeInvoiceId == null || x.InvoiceId != excludeInvoiceId.Value))
            .Select(x => x.AppliedAmount).ToListAsync(cancellationToken)).Sum();
        return Math.Max(0m, payment.Amount - used);
    }

    public async Task<PaymentRecordStatus> GetStatusAsync(Guid customerPaymentId, CancellationToken cancellationToken = default)
    {
        // FirstAsync throws when the id is unknown, rather than giving a message like the other
        // lookups here.
        var payment = await _db.CustomerPayments.AsNoTracking().FirstAsync(x => x.Id == customerPaymentId, cancellationToken);
        var committed = await CommittedAmountAsync(customerPaymentId, cancellationToken);
        return StatusFrom(payment.Amount, committed);
    }

    private async Task<decimal> CommittedAmountAsync(Guid paymentId, CancellationToken ct)
        => await _db.PaymentAllocations.Where(x => x.CustomerPaymentId == paymentId && x.State == PaymentAllocationState.Committed).SumAsync(x => x.AppliedAmount, ct);

    private async Task<decimal> DraftAppliedForInvoiceAsync(Guid invoiceId, CancellationToken ct)
        => await _db.PaymentAllocations.Where(x => x.InvoiceId == invoiceId).SumAsync(x => x.AppliedAmount, ct);

    private static PaymentRecordStatus StatusFrom(decimal amount, decimal committed)
        => committed <= 0 ? PaymentRecordStatus.Nierozliczona : committed < amount ? PaymentRecordStatus.Częściowo : PaymentRecordStatus.Rozliczona;

    private static CustomerPaymentListItem ToListItem(CustomerPayment p, string customerName, string? method, IReadOnlyList<PaymentAllocation> allocations)
    {
        // Scans the whole in-memory allocation list for each payment. The remaining amount is the
        // payment amount minus committed and draft sums, floored at zero: 100 − 30 − 50 gives 20.
        var committed = allocations.Where(x => x.CustomerPaymentId == p.Id && x.State == PaymentAllocationState.Committed).Sum(x => x.AppliedAmount);
        var draft = allocations.Where(x => x.CustomerPaymentId == p.Id && x.State == PaymentAllocationState.Draft).Sum(x => x.AppliedAmount);
        var status = StatusFrom(p.Amount, committed);
        return new CustomerPaymentListItem(p.Id, p.Date, p.CustomerId, customerName, p.ProjectOrService, method, p.Amount, p.CurrencyCode,
            committed, draft, Math.Max(0m, p.Amount - committed - draft), status);
    }
}
