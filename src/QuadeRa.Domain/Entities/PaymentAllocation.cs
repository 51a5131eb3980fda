/*
 * Applies part of a customer payment to one invoice. Validate checks both links and the amount,
 * and Commit moves the allocation from draft to committed once.
 */
using QuadeRa.Domain.Common;
using QuadeRa.Domain.Enums;

namespace QuadeRa.Domain.Entities;

public sealed class PaymentAllocation : Entity
{
    public Guid CustomerPaymentId { get; set; }

    public Guid InvoiceId { get; set; }

    public decimal AppliedAmount { get; set; }

    public PaymentAllocationState State { get; set; }

    public DateTimeOffset? CommittedAt { get; set; }

    public void Validate()
    {
        // Guid.Empty counts as missing, so both ids must be set.
        if (CustomerPaymentId == Guid.Empty || InvoiceId == Guid.Empty)
        {
            throw new InvalidOperationException("Alokacja wymaga wpłaty i faktury.");
        }

        // Zero is rejected as well as negatives; 0.01 is the smallest two-decimal amount that
        // passes.
        if (AppliedAmount <= 0)
        {
            throw new InvalidOperationException("Kwota alokacji musi być większa od zera.");
        }
    }

    public void Commit(DateTimeOffset committedAt)
    {
        // Committing twice throws, so CommittedAt keeps the first time. Commit does not run
        // Validate itself.
        if (State == PaymentAllocationState.Committed)
        {
            throw new InvalidOperationException("Alokacja została już zatwierdzona.");
        }

        State = PaymentAllocationState.Committed;
        CommittedAt = committedAt;
        UpdatedAt = committedAt;
    }
}
