/*
 * Whether an invoice is unpaid or paid; stored as member name text.
 */
namespace QuadeRa.Domain.Enums;

public enum InvoicePaymentStatus
{
    Unpaid,
    Paid
}
