/*
 * Document kind; InvoiceSequence keeps one numbering row per kind.
 */
namespace QuadeRa.Domain.Enums;

public enum InvoiceDocumentType
{
    Invoice,
    Proforma,
    Correction
}
