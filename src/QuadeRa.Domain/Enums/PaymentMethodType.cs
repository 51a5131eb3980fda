/*
 * Kinds of payment method, saved by member name in PaymentMethods.
 */
namespace QuadeRa.Domain.Enums;

public enum PaymentMethodType
{
    BankTransfer,
    Cash,
    Blik,
    Card,
    Zaliczka,
    PaymentLink,
    PayPal
}
