/*
 * Models an invoice, proforma or correction together with its lines. Items are added through
 * AddItem, which numbers unset lines and recalculates each line total, and Total sums those
 * rounded totals on demand. Issue turns a draft into an issued document once, taking fresh seller
 * data and, if none is set yet, buyer data into snapshots, so later edits to the profile or
 * customer leave the invoice unchanged.
 */
using QuadeRa.Domain.Common;
using QuadeRa.Domain.Enums;

namespace QuadeRa.Domain.Entities;

public sealed class Invoice : Entity
{
    /// <summary>
    /// Private behind a read-only Items view, so callers add lines through AddItem and get its
    /// numbering and recalculation.
    /// </summary>
    private readonly List<InvoiceItem> _items = [];

    public string InvoiceNumber { get; set; } = string.Empty;

    public InvoiceDocumentType DocumentType { get; set; }

    public InvoiceStatus Status { get; set; }

    public InvoicePaymentStatus PaymentStatus { get; set; }

    public LanguageMode Language { get; set; }

    public DateOnly IssueDate { get; set; }

    public DateOnly ServiceDate { get; set; }

    public DateOnly? PaymentDueDate { get; set; }

    public string CurrencyCode { get; set; } = "PLN";

    public Guid? CustomerId { get; set; }

    public CustomerSnapshot? CustomerSnapshot { get; set; }

    public SellerSnapshot? SellerSnapshot { get; set; }

    public Guid? PaymentMethodId { get; set; }

    public Guid? PaymentAccountId { get; set; }

    public string? PaymentMethodSnapshot { get; set; }

    public string? PaymentAccountSnapshot { get; set; }

    public string? PrintedNotes { get; set; }

    public string? PrivateNote { get; set; }

    public bool PrintFooter { get; set; } = true;

    public Guid? FooterTemplateId { get; set; }

    public bool IsArchived { get; set; }

    public DateTimeOffset? IssuedAt { get; set; }

    public Guid? OriginalInvoiceId { get; set; }

    public string? OriginalInvoiceNumber { get; set; }

    public DateOnly? OriginalIssueDate { get; set; }

    public string? OriginalKsefNumber { get; set; }

    public string? CorrectionReason { get; set; }

    public DateTimeOffset? CorrectionCreatedAt { get; set; }

    public IReadOnlyCollection<InvoiceItem> Items => _items;

    /// <summary>
    /// Not stored, since InvoiceConfiguration ignores it; it adds the already rounded line totals,
    /// e.g. 10.01 and 2.50 give 12.51.
    /// </summary>
    public decimal Total => _items.Sum(x => x.LineTotal);

    public void AddItem(InvoiceItem item)
    {
        // Zero or negative means unset, and the item gets the next position: the third item added
        // gets 3. Explicit numbers are kept as given.
        if (item.LineNumber <= 0)
        {
            item.LineNumber = _items.Count + 1;
        }

        item.Recalculate();
        _items.Add(item);
    }

    public void ClearItems() => _items.Clear();

    /// <summary>
    /// Rewrites numbers as 1, 2, 3 in list order, replacing any explicit or gapped values.
    /// </summary>
    public void RenumberItems()
    {
        var lineNumber = 1;
        foreach (var item in _items)
        {
            item.LineNumber = lineNumber++;
        }
    }

    public void Issue(CompanyProfile companyProfile, Customer customer, DateTimeOffset issuedAt)
    {
        // Only a draft can be issued; a second call throws.
        if (Status != InvoiceStatus.Draft)
        {
            throw new InvalidOperationException("Dokument został już wystawiony.");
        }

        // Seller data is always refreshed from the profile, replacing any earlier snapshot.
        SellerSnapshot = companyProfile.ToSnapshot();
        CustomerId = customer.Id;
        // A buyer snapshot set earlier on the draft is kept; one is copied from the customer only
        // when none exists.
        CustomerSnapshot ??= customer.ToSnapshot();
        Status = InvoiceStatus.Issued;
        IssuedAt = issuedAt;
        UpdatedAt = issuedAt;
    }
}
