/*
 * One invoice line with copied product name, description and unit. LineTotal changes only through
 * Recalculate.
 */
using QuadeRa.Domain.Common;

namespace QuadeRa.Domain.Entities;

public sealed class InvoiceItem : Entity
{
    public Guid InvoiceId { get; set; }

    public int LineNumber { get; set; }

    public Guid? ProductServiceId { get; set; }

    public string NameSnapshot { get; set; } = string.Empty;

    public string? DescriptionSnapshot { get; set; }

    public string UnitSnapshot { get; set; } = "szt.";

    public decimal Quantity { get; set; }

    public decimal UnitPrice { get; set; }

    public decimal LineTotal { get; private set; }

    /// <summary>
    /// Rounds to two decimals with halves away from zero: 3 × 0.335 = 1.005 gives 1.01.
    /// </summary>
    public void Recalculate() => LineTotal = decimal.Round(Quantity * UnitPrice, 2, MidpointRounding.AwayFromZero);
}
