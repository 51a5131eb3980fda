/*
 * Creates, loads, lists and saves invoice drafts, using an EF Core context for invoice, customer,
 * product and payment rows and a configuration service for settings, sequence, company profile and
 * payment setup. A new draft takes its number preview, dates, currency, language, payment method
 * and account from configuration, plus a seller snapshot, and is not stored until SaveDraftAsync.
 * Saving refreshes the seller and payment snapshots. It then either inserts an unseen invoice or,
 * inside a transaction, clears the tracker, reloads the stored row, copies the draft's values onto
 * it and replaces all of its item rows. Customer and product lookups set LastUsedAt on tracked
 * entities, and the save carries those pending changes across the tracker clear.
 */
using QuadeRa.Application.Configuration;
using QuadeRa.Application.Invoices;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;
using QuadeRa.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace QuadeRa.Infrastructure.Invoices;

/// <summary>
/// The context is shared by every method, so a LastUsedAt set by ApplyCustomerSnapshotAsync or
/// CreateItemFromProductAsync is written only by a later SaveChanges on this same context, normally
/// inside SaveDraftAsync.
/// </summary>
public sealed class InvoiceDraftService(InvoiceDbContext dbContext, IConfigurationService configurationService) : IInvoiceDraftService
{
    public async Task<InvoiceDraftDefaults> GetDefaultsAsync(CancellationToken cancellationToken = default)
    {
        await configurationService.SeedPaymentMethodsAsync(cancellationToken);
        var settings = await configurationService.GetSettingsAsync(cancellationToken);
        var sequence = await configurationService.GetInvoiceSequenceAsync(cancellationToken);
        var number = InvoiceNumberFormatter.Preview(sequence, DateOnly.FromDateTime(DateTime.Today)).NextNumber;
        var issue = DateOnly.FromDateTime(DateTime.Today);
        var methods = await configurationService.GetPaymentMethodsAsync(cancellationToken);
        // The active default method is preferred, then the first active one; with no active method
        // both the method and the account stay null.
        var method = methods.FirstOrDefault(x => x.IsActive && x.IsDefault) ?? methods.FirstOrDefault(x => x.IsActive);
        var accounts = await configurationService.GetPaymentAccountsAsync(cancellationToken);
        var account = SelectAccount(method, accounts, settings.DefaultCurrencyCode);
        // The issue date doubles as the service date, and the due date falls back to seven days
        // when no setting exists, e.g. issue on the 10th with DefaultPaymentDueDays null gives a
        // due date on the 17th.
        return new InvoiceDraftDefaults(number, issue, issue, issue.AddDays(settings.DefaultPaymentDueDays ?? 7), settings.DefaultCurrencyCode, settings.DefaultLanguage, method?.Id, account?.Id, InvoicePaymentStatus.Unpaid);
    }

    public async Task<Invoice> CreateNewDraftAsync(CancellationToken cancellationToken = default)
    {
        var defaults = await GetDefaultsAsync(cancellationToken);
        // The invoice is built in memory only and is not added to the context here.
        var invoice = new Invoice
        {
            InvoiceNumber = defaults.NumberPreview,
            IssueDate = defaults.IssueDate,
            ServiceDate = defaults.ServiceDate,
            PaymentDueDate = defaults.PaymentDueDate,
            CurrencyCode = defaults.CurrencyCode,
            Language = defaults.Language,
            PaymentMethodId = defaults.PaymentMethodId,
            PaymentAccountId = defaults.PaymentAccountId,
            PaymentStatus = defaults.PaymentStatus,
            PrintFooter = await configurationService.IsInvoiceFooterEnabledAsync(cancellationToken),
            Status = InvoiceStatus.Draft,
            DocumentType = InvoiceDocumentType.Invoice
        };
        await ApplySellerSnapshotAsync(invoice, cancellationToken);
        return invoice;
    }

    /// <summary>
    /// The query is tracked and includes items, and it returns null when no invoice has that id.
    /// </summary>
    public Task<Invoice?> GetDraftAsync(Guid id, CancellationToken cancellationToken = default) => dbContext.Invoices.Include(x => x.Items).FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    /// <summary>
    /// Drafts are loaded with their items and then ordered by UpdatedAt in memory, so the sort
    /// covers the full list; CustomerSnapshot may be null, giving a null name.
    /// </summary>
    public async Task<IReadOnlyList<InvoiceDraftListItem>> GetDraftsAsync(CancellationToken cancellationToken = default) => (await dbContext.Invoices.AsNoTracking().Include(x => x.Items).Where(x => x.Status == InvoiceStatus.Draft).ToListAsync(cancellationToken)).OrderByDescending(x => x.UpdatedAt).Select(x => new InvoiceDraftListItem(x.Id, x.InvoiceNumber, x.IssueDate, x.CustomerSnapshot?.Name, x.Total, x.CurrencyCode, x.Status)).ToList();

    public async Task<Invoice> SaveDraftAsync(Invoice invoice, CancellationToken cancellationToken = default)
    {
        // The status is checked on the incoming object here and again on the stored row below.
        if (invoice.Status != InvoiceStatus.Draft) throw new InvalidOperationException("M4 zapisuje wyłącznie drafty.");
        invoice.RenumberItems();
        // Snapshots are refreshed on every save so the stored seller text and the payment texts
        // match the current profile and the selected method and account ids.
        await ApplySellerSnapshotAsync(invoice, cancellationToken);
        await ApplyPaymentSnapshotAsync(invoice, cancellationToken);
        // AsNoTracking keeps this existence check from attaching a second instance of the invoice
        // to the context.
        var isNew = !await dbContext.Invoices.AsNoTracking().AnyAsync(x => x.Id == invoice.Id, cancellationToken);
        if (isNew)
        {
            // Add attaches the invoice with its item graph, and SaveChanges also writes any
            // pending LastUsedAt changes.
            dbContext.Invoices.Add(invoice);
            await dbContext.SaveChangesAsync(cancellationToken);
            return invoice;
        }
        // Items are cloned before the tracker is cleared; clones keep only the product link,
        // texts, quantity and unit price, while ids, invoice link and line numbers are assigned
        // below.
        var incomingItems = invoice.Items.OrderBy(x => x.LineNumber).Select(CloneItem).ToList();
        // Czyszczenie trackera nie może zgubić LastUsedAt odbiorcy i usługi ustawionych przed zapisem.
        var lastUsed = dbContext.ChangeTracker.Entries().Where(x => x.Entity is Customer or ProductService && x.State == EntityState.Modified).Select(x => x.Entity).ToList();
        // Clear detaches everything, including the incoming invoice if GetDraftAsync tracked it,
        // so the reload below gets a fresh instance from the database.
        dbContext.ChangeTracker.Clear();
        // UpdateRange reattaches the collected customers and products as Modified, so their
        // LastUsedAt is saved with the invoice.
        dbContext.UpdateRange(lastUsed);
        // ExecuteDeleteAsync runs immediately rather than at SaveChanges, so the transaction keeps
        // the delete and the re-insert together; disposing it uncommitted after a failure rolls
        // both back.
        await using var transaction = await dbContext.Database.BeginTransactionAsync(cancellationToken);
        var existing = await dbContext.Invoices.FirstAsync(x => x.Id == invoice.Id, cancellationToken);
        // A stored invoice that is no longer a draft is rejected even when the incoming copy still
        // says Draft.
        if (existing.Status != InvoiceStatus.Draft) throw new InvalidOperationException("M4 zapisuje wyłącznie drafty.");
        var createdAt = existing.CreatedAt;
        CopyDraftValues(invoice, existing);
        existing.CreatedAt = createdAt;
        // UpdatedAt is what GetDraftsAsync sorts by, so a saved draft moves to the top of the
        // list.
        existing.UpdatedAt = DateTimeOffset.UtcNow;
        await dbContext.InvoiceItems.Where(x => x.InvoiceId == existing.Id).ExecuteDeleteAsync(cancellationToken);
        var lineNumber = 1;
        // Each item gets a new id and consecutive numbering from 1, e.g. incoming lines numbered
        // 2, 5 and 9 are stored as 1, 2 and 3.
        foreach (var item in incomingItems)
        {
            item.Id = Guid.NewGuid();
            item.InvoiceId = existing.Id;
            item.LineNumber = lineNumber++;
            item.Recalculate();
        }
        dbContext.InvoiceItems.AddRange(incomingItems);
        await dbContext.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        // The reloaded entity is returned, not the instance passed in, so callers should continue
        // with the result.
        return existing;
    }

    public async Task ApplyCustomerSnapshotAsync(Invoice invoice, Guid customerId, CancellationToken cancellationToken = default)
    {
        // The customer is tracked, and its LastUsedAt change is persisted only by a later save on
        // this context.
        var customer = await dbContext.Customers.FirstOrDefaultAsync(x => x.Id == customerId, cancellationToken) ?? throw new InvalidOperationException("Nie znaleziono odbiorcy.");
        invoice.CustomerId = customer.Id;
        invoice.CustomerSnapshot = customer.ToSnapshot();
        customer.LastUsedAt = DateTimeOffset.UtcNow;
    }

    public async Task ApplySellerSnapshotAsync(Invoice invoice, CancellationToken cancellationToken = default)
    {
        var company = await configurationService.GetCompanyProfileAsync(cancellationToken);
        // Without a profile or with a blank company name, any existing seller snapshot on the
        // invoice is left unchanged.
        if (company is not null && !string.IsNullOrWhiteSpace(company.Name))
            invoice.SellerSnapshot = company.ToSnapshot();
    }

    public async Task<InvoiceItem> CreateItemFromProductAsync(Guid productId, decimal quantity, string invoiceCurrencyCode, CancellationToken cancellationToken = default)
    {
        var product = await dbContext.ProductServices.FirstOrDefaultAsync(x => x.Id == productId, cancellationToken) ?? throw new InvalidOperationException("Nie znaleziono usługi.");
        var item = product.CreateInvoiceItem(quantity);
        product.LastUsedAt = DateTimeOffset.UtcNow;
        return item;
    }

    private async Task ApplyPaymentSnapshotAsync(Invoice invoice, CancellationToken cancellationToken)
    {
        // An id that matches no row yields a null snapshot rather than an error.
        var method = invoice.PaymentMethodId is null ? null : await dbContext.PaymentMethods.AsNoTracking().FirstOrDefaultAsync(x => x.Id == invoice.PaymentMethodId, cancellationToken);
        var account = invoice.PaymentAccountId is null ? null : await dbContext.PaymentAccounts.AsNoTracking().FirstOrDefaultAsync(x => x.Id == invoice.PaymentAccountId, cancellationToken);
        // The method snapshot stores the enum name of the method type.
        invoice.PaymentMethodSnapshot = method?.Type.ToString();
        invoice.PaymentAccountSnapshot = account is null ? null : PaymentAccountSummary(account);
    }

    private static PaymentAccount? SelectAccount(PaymentMethod? method, IReadOnlyList<PaymentAccount> accounts, string currencyCode)
    {
        if (method is null) return null;
        // Only the three mapped method types have an account kind, and any other type gives no
        // account.
        var type = method.Type switch
        {
            PaymentMethodType.BankTransfer => PaymentAccountType.Bank,
            PaymentMethodType.Blik => PaymentAccountType.Blik,
            PaymentMethodType.PayPal => PaymentAccountType.PayPal,
            _ => (PaymentAccountType?)null
        };
        if (type is null) return null;
        // A default account beats a currency match, e.g. for a PLN invoice a default EUR bank
        // account wins over a non-default PLN one.
        return accounts
            .Where(x => x.IsActive && x.Type == type.Value)
            .OrderByDescending(x => x.IsDefault)
            .ThenByDescending(x => string.Equals(x.CurrencyCode, currencyCode, StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault();
    }

    /// <summary>
    /// Each account type falls back to Label when its specific field is null.
    /// </summary>
    private static string PaymentAccountSummary(PaymentAccount account) => account.Type switch
    {
        PaymentAccountType.Bank => $"{(account.BankName ?? account.Label)} · {account.CurrencyCode} · {ShortIban(account.Iban)}",
        PaymentAccountType.Blik => "BLIK · " + (account.PhoneNumber ?? account.Label),
        PaymentAccountType.PayPal => "PayPal · " + (account.AccountEmail ?? account.Label),
        _ => account.Label
    };

    /// <summary>
    /// Null, blank or values of up to 12 characters are returned as they are; a 28-character IBAN
    /// becomes its first four characters, " ... " and its last four.
    /// </summary>
    private static string? ShortIban(string? iban) => string.IsNullOrWhiteSpace(iban) || iban.Length <= 12 ? iban : iban[..4] + " ... " + iban[^4..];

    private static InvoiceItem CloneItem(InvoiceItem item) => new()
    {
        ProductServiceId = item.ProductServiceId,
        NameSnapshot = item.NameSnapshot,
        DescriptionSnapshot = item.DescriptionSnapshot,
        UnitSnapshot = item.UnitSnapshot,
        Quantity = item.Quantity,
        UnitPrice = item.UnitPrice
    };

    /// <summary>
    /// Id, CreatedAt, UpdatedAt and Items are not copied, and snapshots are rebuilt as new objects
    /// so the tracked target holds no instance from the detached source.
    /// </summary>
    private static void CopyDraftValues(Invoice source, Invoice target)
    {
        target.InvoiceNumber = source.InvoiceNumber;
        target.DocumentType = source.DocumentType;
        target.Status = source.Status;
        target.PaymentStatus = source.PaymentStatus;
        target.Language = source.Language;
        target.IssueDate = source.IssueDate;
        target.ServiceDate = source.ServiceDate;
        target.CurrencyCode = source.CurrencyCode;
        target.PaymentDueDate = source.PaymentDueDate;
        target.CustomerId = source.CustomerId;
        target.PaymentMethodId = source.PaymentMethodId;
        target.PaymentAccountId = source.PaymentAccountId;
        target.PaymentMethodSnapshot = source.PaymentMethodSnapshot;
        target.PaymentAccountSnapshot = source.PaymentAccountSnapshot;
        target.PrintedNotes = source.PrintedNotes;
        target.PrivateNote = source.PrivateNote;
        target.PrintFooter = source.PrintFooter;
        target.FooterTemplateId = source.FooterTemplateId;
        target.IsArchived = source.IsArchived;
        target.OriginalInvoiceId = source.OriginalInvoiceId;
        target.OriginalInvoiceNumber = source.OriginalInvoiceNumber;
        target.OriginalIssueDate = source.OriginalIssueDate;
        target.OriginalKsefNumber = source.OriginalKsefNumber;
        target.CorrectionReason = source.CorrectionReason;
        target.CorrectionCreatedAt = source.CorrectionCreatedAt;
        target.SellerSnapshot = CloneSeller(source.SellerSnapshot);
        target.CustomerSnapshot = CloneCustomer(source.CustomerSnapshot);
    }

    private static SellerSnapshot? CloneSeller(SellerSnapshot? source) => source is null ? null : new()
    {
        Name = source.Name,
        Address = source.Address,
        PostalCode = source.PostalCode,
        City = source.City,
        CountryCode = source.CountryCode,
        Phone = source.Phone,
        Email = source.Email,
        Website = source.Website,
        RegistrationNumber = source.RegistrationNumber,
        TaxIdentifier = source.TaxIdentifier,
        VatStatus = source.VatStatus
    };

    private static CustomerSnapshot? CloneCustomer(CustomerSnapshot? source) => source is null ? null : new()
    {
        CustomerId = source.CustomerId,
        Type = source.Type,
        Name = source.Name,
        Address = source.Address,
        PostalCode = source.PostalCode,
        City = source.City,
        CountryCode = source.CountryCode,
        TaxIdentifier = source.TaxIdentifier,
        RegistrationNumber = source.RegistrationNumber
    };
}
