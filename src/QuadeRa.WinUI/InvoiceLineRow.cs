/*
 * Backs one editable invoice line for data binding: quantity and unit price are kept as the typed
 * text and parsed through MainPage.TryParseDecimal whenever they are read. Every change to either
 * text recalculates a total rounded to two places and raises PropertyChanged. FromItem loads a row
 * from a stored InvoiceItem, and ToItem builds a new InvoiceItem from the current text.
 */
using System.ComponentModel;
using System.Globalization;
using QuadeRa.Domain.Entities;

namespace RenveDex;

/// <summary>Wiersz pozycji z wyliczaniem wartości (bez VAT na wierszu).</summary>
internal sealed class InvoiceLineRow : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid? ProductServiceId { get; set; }

    private string _name = string.Empty;
    public string Name
    {
        get => _name;
        set { _name = value; Changed(nameof(Name)); }
    }

    private string _description = string.Empty;
    public string Description
    {
        get => _description;
        set { _description = value; Changed(nameof(Description)); }
    }

    /// <summary>
    /// Uses a comma as the decimal separator; text that fails to parse counts as zero.
    /// </summary>
    private string _quantityText = "1,00";
    public string QuantityText
    {
        get => _quantityText;
        set
        {
            _quantityText = value;
            // Recalculate runs first, so the LineTotal and LineTotalText notifications are raised
            // before QuantityText's.
            Recalculate();
            Changed(nameof(QuantityText));
        }
    }

    private string _unit = "szt.";
    public string Unit
    {
        get => _unit;
        set { _unit = value; Changed(nameof(Unit)); }
    }

    private string _unitPriceText = "0,00";
    public string UnitPriceText
    {
        get => _unitPriceText;
        set
        {
            _unitPriceText = value;
            Recalculate();
            Changed(nameof(UnitPriceText));
        }
    }

    /// <summary>
    /// Unparseable text gives 0 here, so the total drops to 0 instead of throwing.
    /// </summary>
    public decimal Quantity => MainPage.TryParseDecimal(QuantityText, out var q) ? q : 0m;

    public decimal UnitPrice => MainPage.TryParseDecimal(UnitPriceText, out var p) ? p : 0m;

    private decimal _lineTotal;
    public decimal LineTotal
    {
        get => _lineTotal;
        private set
        {
            // Skipping equal values keeps bound controls from being notified when the total does
            // not change.
            if (_lineTotal == value) return;
            _lineTotal = value;
            Changed(nameof(LineTotal));
            Changed(nameof(LineTotalText));
        }
    }

    public string LineTotalText => $"{LineTotal:N2}";

    public string CurrencyCode { get; set; } = "PLN";

    public static InvoiceLineRow FromItem(InvoiceItem item)
    {
        var row = new InvoiceLineRow
        {
            ProductServiceId = item.ProductServiceId,
            CurrencyCode = "PLN",
            Name = item.NameSnapshot,
        };
        row.Description = item.DescriptionSnapshot ?? string.Empty;
        row.Unit = item.UnitSnapshot;
        // Shows at least two decimals and more when the stored value carries them: 1.5 (scale 1)
        // gives N2, "1,50" in a Polish culture; 0.125 (scale 3) gives N3.
        row.QuantityText = item.Quantity.ToString("N" + Math.Max(2, (int)item.Quantity.Scale), CultureInfo.CurrentCulture);
        row.UnitPriceText = item.UnitPrice.ToString("N" + Math.Max(2, (int)item.UnitPrice.Scale), CultureInfo.CurrentCulture);
        row.Recalculate();
        return row;
    }

    public InvoiceItem ToItem()
    {
        var item = new InvoiceItem
        {
            ProductServiceId = ProductServiceId,
            NameSnapshot = Name.Trim(),
        };
        item.DescriptionSnapshot = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim();
        item.Quantity = MainPage.TryParseDecimal(QuantityText, out var q) ? q : 0m;
        // A blank unit falls back to the same default as a new row.
        item.UnitSnapshot = string.IsNullOrWhiteSpace(Unit) ? "szt." : Unit.Trim();
        item.UnitPrice = MainPage.TryParseDecimal(UnitPriceText, out var p) ? p : 0m;
        item.Recalculate();
        return item;
    }

    public bool HasCalculationMismatch()
    {
        // A non-positive quantity or price is never reported as a mismatch.
        if (Quantity <= 0 || UnitPrice <= 0)
            return false;
        // Example: 3 × 0.335 = 1.005 rounds away from zero to 1.01.
        var expected = decimal.Round(Quantity * UnitPrice, 2, MidpointRounding.AwayFromZero);
        return LineTotal != expected;
    }

    private void Recalculate()
    {
        LineTotal = decimal.Round(Quantity * UnitPrice, 2, MidpointRounding.AwayFromZero);
    }

    private void Changed(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
