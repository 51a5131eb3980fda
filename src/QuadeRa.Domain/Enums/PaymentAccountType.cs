/*
 * Kind of payment account, saved by member name in PaymentAccounts.
 */
namespace QuadeRa.Domain.Enums;

public enum PaymentAccountType
{
    Bank,
    Blik,
    PayPal,
    Other
}
