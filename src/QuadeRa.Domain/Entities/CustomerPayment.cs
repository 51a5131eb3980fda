/*
 * Records money received from a customer; PaymentAllocation rows point at it through
 * CustomerPaymentId.
 */
using QuadeRa.Domain.Common;
using QuadeRa.Domain.Enums;

namespace QuadeRa.Domain.Entities;

public sealed class CustomerPayment : Entity
{
    public Guid CustomerId { get; set; }

    public DateOnly Date { get; set; }

    public decimal Amount { get; set; }

    public string CurrencyCode { get; set; } = "PLN";

    public Guid? PaymentMethodId { get; set; }

    public string? ProjectOrService { get; set; }

    public string? Note { get; set; }

    /// <summary>
    /// Saved as the member name text, per CustomerPaymentConfiguration.
    /// </summary>
    public PaymentRecordStatus Status { get; set; }

    public DateTimeOffset? CancelledAtUtc { get; set; }
}
