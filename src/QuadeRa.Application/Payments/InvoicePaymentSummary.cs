/*
 * Holds an invoice's total, paid and remaining amounts in one currency; AppliedPaymentsAmount and
 * AmountDue simply alias PaidAmount and RemainingAmount.
 */
namespace QuadeRa.Application.Payments;

public sealed record InvoicePaymentSummary(
    decimal TotalAmount,
    decimal PaidAmount,
    decimal RemainingAmount,
    string CurrencyCode)
{
    public decimal AppliedPaymentsAmount => PaidAmount;

    public decimal AmountDue => RemainingAmount;
}
