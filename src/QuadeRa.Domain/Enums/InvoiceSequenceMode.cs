/*
 * How an invoice number sequence is scoped; stored as member name text.
 */
namespace QuadeRa.Domain.Enums;

public enum InvoiceSequenceMode
{
    Continuous,
    YearAndNumber,
    Monthly
}
