/*
 * Numbering state per document type. The unique DocumentType index allows at most one row per
 * type, each holding its last used number.
 */
using QuadeRa.Domain.Common;
using QuadeRa.Domain.Enums;

namespace QuadeRa.Domain.Entities;

public sealed class InvoiceSequence : Entity
{
    public InvoiceDocumentType DocumentType { get; set; }

    public string? Prefix { get; set; }

    public string? Format { get; set; }

    public InvoiceSequenceMode Mode { get; set; }

    public int LastNumber { get; set; }

    public int? Year { get; set; }

    public int? Month { get; set; }
}
