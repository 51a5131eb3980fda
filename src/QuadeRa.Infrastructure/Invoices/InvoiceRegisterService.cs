/*
 * Lists, reads and updates invoices stored through an EF Core context for an invoice register. A
 * search filters and sorts invoices. It then loads the original invoices they point to and every
 * issued correction of those originals, so each row can carry a financial impact: the full total
 * for ordinary documents, and for a correction the change from the document before it in its
 * chain. The update methods each load one invoice by id, change it, save, and throw when the id is
 * not found.
 */
using QuadeRa.Application.Invoices;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;
using QuadeRa.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace QuadeRa.Infrastructure.Invoices;

public sealed class InvoiceRegisterService(InvoiceDbContext dbContext) : IInvoiceRegisterService
{
    public async Task<IReadOnlyList<InvoiceRegisterItem>> SearchAsync(InvoiceRegisterFilter filter, CancellationToken cancellationToken = default)
    {
        var query = dbContext.Invoices.AsNoTracking().Include(x => x.Items).AsQueryable();
        // ArchivedOnly takes precedence over IncludeArchived. With neither set, archived invoices
        // are left out.
        if (filter.ArchivedOnly) query = query.Where(x => x.IsArchived);
        else if (!filter.IncludeArchived) query = query.Where(x => !x.IsArchived);
        if (filter.DocumentType is not null) query = query.Where(x => x.DocumentType == filter.DocumentType);
        if (filter.PaymentStatus is not null) query = query.Where(x => x.PaymentStatus == filter.PaymentStatus);
        if (filter.Status is not null) query = query.Where(x => x.Status == filter.Status);
        if (filter.DateFrom is not null) query = query.Where(x => x.IssueDate >= filter.DateFrom.Value);
        if (filter.DateTo is not null) query = query.Where(x => x.IssueDate <= filter.DateTo.Value);
        if (filter.CustomerId is not null) query = query.Where(x => x.CustomerId == filter.CustomerId);
        if (!string.IsNullOrWhiteSpace(filter.Text))
        {
            // The search text is trimmed and upper-cased once, and both columns are upper-cased in
            // the query, so matching ignores case.
            var text = filter.Text.Trim().ToUpperInvariant();
            query = query.Where(x => x.InvoiceNumber.ToUpper().Contains(text) || (x.CustomerSnapshot != null && x.CustomerSnapshot.Name.ToUpper().Contains(text)));
        }

        var invoices = await query
            .OrderByDescending(x => x.IssueDate)
            .ThenByDescending(x => x.InvoiceNumber)
            .Take(filter.Take)
            .ToListAsync(cancellationToken);
        // Originals are collected only from the returned rows, but they are loaded without the
        // filter, so an impact can use an original that falls outside the filter or the Take
        // limit.
        var originalIds = invoices.Where(x => x.OriginalInvoiceId is not null).Select(x => x.OriginalInvoiceId!.Value).Distinct().ToList();
        var originals = originalIds.Count == 0 ? [] : await dbContext.Invoices.AsNoTracking().Include(x => x.Items).Where(x => originalIds.Contains(x.Id)).ToListAsync(cancellationToken);
        // These corrections are also loaded without the filter or the Take limit, because a
        // correction's impact depends on every earlier issued correction in its chain, including
        // ones not listed.
        var corrections = originalIds.Count == 0 ? [] : await dbContext.Invoices.AsNoTracking().Include(x => x.Items)
            .Where(x => x.Status == InvoiceStatus.Issued && x.DocumentType == InvoiceDocumentType.Correction && x.OriginalInvoiceId != null && originalIds.Contains(x.OriginalInvoiceId.Value))
            .ToListAsync(cancellationToken);
        var correctionImpacts = BuildCorrectionImpacts(originals, corrections);
        return invoices.Select(x => new InvoiceRegisterItem(x.Id, x.InvoiceNumber, x.CustomerSnapshot?.Name, x.DocumentType, x.IssueDate, x.PaymentDueDate, x.Total, FinancialImpact(x, correctionImpacts), x.CurrencyCode, x.PaymentStatus, x.Status, x.IsArchived)).ToList();
    }

    private static decimal FinancialImpact(Invoice invoice, IReadOnlyDictionary<Guid, decimal> correctionImpacts)
    {
        // Drafts and archived documents count as zero impact.
        if (invoice.Status != InvoiceStatus.Issued || invoice.IsArchived) return 0;
        // A correction whose chain was not built, for example because its original was not loaded,
        // gets 0 from GetValueOrDefault.
        return invoice.DocumentType == InvoiceDocumentType.Correction ? correctionImpacts.GetValueOrDefault(invoice.Id) : invoice.Total;
    }

    private static Dictionary<Guid, decimal> BuildCorrectionImpacts(IReadOnlyList<Invoice> originals, IReadOnlyList<Invoice> corrections)
    {
        var impacts = new Dictionary<Guid, decimal>();
        var previousTotals = originals.ToDictionary(x => x.Id, x => x.Total);
        // Each group is one chain of corrections of the same original. If the original total is
        // 100 and corrections follow with totals 80 and then 90, the impacts are -20 and +10, and
        // 100 - 20 + 10 gives the latest total, 90.
        foreach (var chain in corrections.Where(x => x.OriginalInvoiceId is not null).GroupBy(x => x.OriginalInvoiceId!.Value))
        {
            // If the original was not loaded, the chain is skipped and its corrections keep an
            // impact of zero.
            if (!previousTotals.TryGetValue(chain.Key, out var previous)) continue;
            // The ordering uses the issue time, falling back to the correction creation time and
            // then the update time. Invoice number and id break ties so the chain order stays the
            // same between calls.
            foreach (var correction in chain.OrderBy(x => x.IssuedAt ?? x.CorrectionCreatedAt ?? x.UpdatedAt).ThenBy(x => x.InvoiceNumber).ThenBy(x => x.Id))
            {
                impacts[correction.Id] = correction.Total - previous;
                previous = correction.Total;
            }
        }
        return impacts;
    }

    /// <summary>
    /// Unlike SearchAsync, this query uses tracking, so the returned invoice and its items are
    /// tracked by the context.
    /// </summary>
    public Task<Invoice?> GetAsync(Guid invoiceId, CancellationToken cancellationToken = default) =>
        dbContext.Invoices.Include(x => x.Items).FirstOrDefaultAsync(x => x.Id == invoiceId, cancellationToken);

    public async Task MarkPaymentStatusAsync(Guid invoiceId, InvoicePaymentStatus status, CancellationToken cancellationToken = default)
    {
        var invoice = await dbContext.Invoices.FirstOrDefaultAsync(x => x.Id == invoiceId, cancellationToken) ?? throw new InvalidOperationException("Nie znaleziono faktury.");
        invoice.PaymentStatus = status;
        await dbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task ArchiveAsync(Guid invoiceId, CancellationToken cancellationToken = default)
    {
        var invoice = await dbContext.Invoices.FirstOrDefaultAsync(x => x.Id == invoiceId, cancellationToken) ?? throw new InvalidOperationException("Nie znaleziono faktury.");
        invoice.IsArchived = true;
        await dbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteDraftAsync(Guid invoiceId, CancellationToken cancellationToken = default)
    {
        var invoice = await dbContext.Invoices.Include(x => x.Items).FirstOrDefaultAsync(x => x.Id == invoiceId, cancellationToken)
            ?? throw new InvalidOperationException("Nie znaleziono dokumentu.");
        // Only documents that are not yet issued can be deleted. An issued document has to be
        // archived instead.
        if (invoice.Status == InvoiceStatus.Issued)
            throw new InvalidOperationException("Wystawionego dokumentu nie można usunąć. Możesz przenieść go do archiwum.");
        dbContext.Invoices.Remove(invoice);
        await dbContext.SaveChangesAsync(cancellationToken);
    }
}
