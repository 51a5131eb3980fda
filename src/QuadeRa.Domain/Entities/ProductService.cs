/*
 * Catalog entry whose defaults seed new invoice lines. CreateInvoiceItem copies name, description,
 * unit and price into an item, but not the currency or VatRate.
 */
using QuadeRa.Domain.Common;

namespace QuadeRa.Domain.Entities;

public sealed class ProductService : Entity
{
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public string DefaultUnit { get; set; } = "szt.";

    public decimal DefaultUnitPrice { get; set; }

    public string DefaultCurrencyCode { get; set; } = "PLN";

    public string? VatRate { get; set; }

    public bool IsActive { get; set; } = true;

    public DateTimeOffset? LastUsedAt { get; set; }

    public InvoiceItem CreateInvoiceItem(decimal quantity)
    {
        // LineNumber stays 0, which Invoice.AddItem treats as unset and replaces with the next
        // position.
        var item = new InvoiceItem
        {
            ProductServiceId = Id,
            NameSnapshot = Name,
            DescriptionSnapshot = Description,
            UnitSnapshot = DefaultUnit,
            Quantity = quantity,
            UnitPrice = DefaultUnitPrice
        };
        // Gives the line a correct LineTotal before it reaches an invoice; AddItem recalculates it
        // again.
        item.Recalculate();
        return item;
    }
}
