/*
 * Checks a customer payment for required data and returns every failed rule as a Polish message,
 * with an empty list meaning the payment is valid. Also defines optional filters for searching
 * payments.
 */
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;

namespace QuadeRa.Application.Payments;

public static class CustomerPaymentValidator
{
    public static IReadOnlyList<string> Validate(CustomerPayment payment)
    {
        var errors = new List<string>();
        if (payment.CustomerId == Guid.Empty) errors.Add("Odbiorca jest wymagany.");
        // A date equal to its type's default value counts as not entered.
        if (payment.Date == default) errors.Add("Data wpłaty jest wymagana.");
        if (payment.Amount <= 0) errors.Add("Kwota musi być większa od zera.");
        // Surrounding whitespace is trimmed before counting, so " PLN " passes; only the length of
        // three is checked, not the code itself.
        if (string.IsNullOrWhiteSpace(payment.CurrencyCode) || payment.CurrencyCode.Trim().Length != 3)
            errors.Add("Waluta musi mieć kod ISO 4217.");
        if (payment.PaymentMethodId is null) errors.Add("Forma płatności jest wymagana.");
        return errors;
    }
}

/// <summary>
/// Every filter is optional, and Take defaults to 200.
/// </summary>
public sealed record CustomerPaymentSearchOptions(
    string? Query = null,
    PaymentRecordStatus? Status = null,
    int Take = 200);
