/*
 * Draft or issued; the stored text 'Issued' drives the unique number filter.
 */
namespace QuadeRa.Domain.Enums;

public enum InvoiceStatus
{
    Draft,
    Issued
}
