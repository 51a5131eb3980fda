/*
 * Describes a bank, BLIK, PayPal or other account offered for payment, with default and active
 * flags.
 */
using QuadeRa.Domain.Common;
using QuadeRa.Domain.Enums;

namespace QuadeRa.Domain.Entities;

public sealed class PaymentAccount : Entity
{
    /// <summary>
    /// Saved as member name text by PaymentAccountConfiguration.
    /// </summary>
    public PaymentAccountType Type { get; set; }

    public string Label { get; set; } = string.Empty;

    public string? BankName { get; set; }

    public string? Iban { get; set; }

    public string? NormalizedIban { get; set; }

    public string? Bic { get; set; }

    public string CurrencyCode { get; set; } = "PLN";

    public string? PhoneNumber { get; set; }

    public string? AccountEmail { get; set; }

    public string? Description { get; set; }

    public bool IsDefault { get; set; }

    /// <summary>
    /// New accounts start active.
    /// </summary>
    public bool IsActive { get; set; } = true;
}
