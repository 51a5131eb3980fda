/*
 * Reads and writes the application's configuration through one EF Core context: the company
 * profile, payment methods, payment accounts, invoice numbering sequences per document type, and
 * key/value settings. Some read methods create missing data on first use. Payment methods are
 * seeded before they are listed, and an invoice sequence is inserted the first time a document
 * type asks for one. Each public save method ends with its own SaveChangesAsync call, while the
 * private Upsert only stages a settings row and leaves the commit to its caller. Every method
 * shares the injected context, so any other pending changes tracked on it are committed by the
 * same call.
 */
using QuadeRa.Application.Configuration;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;
using QuadeRa.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace QuadeRa.Infrastructure.Configuration;

public sealed class ConfigurationService : IConfigurationService
{
    private readonly InvoiceDbContext _dbContext;

    public ConfigurationService(InvoiceDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// Ordering by Id makes the choice stable when several rows exist, because the profile with the
    /// lowest Id always wins. Returns null when the table is empty.
    /// </summary>
    public async Task<CompanyProfile?> GetCompanyProfileAsync(CancellationToken cancellationToken = default)
        => await _dbContext.CompanyProfiles.OrderBy(x => x.Id).FirstOrDefaultAsync(cancellationToken);

    public async Task SaveCompanyProfileAsync(CompanyProfile profile, CancellationToken cancellationToken = default)
    {
        // A fresh Id only matters when no profile exists yet. Otherwise the fallback below
        // replaces it with the stored row's Id.
        if (profile.Id == Guid.Empty)
        {
            profile.Id = Guid.NewGuid();
        }

        // Looks up by Id first and falls back to the lowest-Id profile. A caller saving a profile
        // with an unknown Id therefore overwrites the existing profile instead of adding a second
        // one.
        var existing = await _dbContext.CompanyProfiles.FirstOrDefaultAsync(x => x.Id == profile.Id, cancellationToken)
                       ?? await _dbContext.CompanyProfiles.OrderBy(x => x.Id).FirstOrDefaultAsync(cancellationToken);
        if (existing is null)
        {
            _dbContext.CompanyProfiles.Add(profile);
        }
        else
        {
            // SetValues copies every property, Id included. Copying the tracked row's Id onto the
            // incoming object first keeps the key unchanged.
            profile.Id = existing.Id;
            _dbContext.Entry(existing).CurrentValues.SetValues(profile);
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<PaymentMethod>> GetPaymentMethodsAsync(CancellationToken cancellationToken = default)
    {
        // Seeding runs on every read, so the returned list contains every default type even on a
        // fresh database.
        await SeedPaymentMethodsAsync(cancellationToken);
        return await _dbContext.PaymentMethods.OrderBy(x => x.SortOrder).ToListAsync(cancellationToken);
    }

    public async Task SeedPaymentMethodsAsync(CancellationToken cancellationToken = default)
    {
        var existingTypes = await _dbContext.PaymentMethods.Select(x => x.Type).ToListAsync(cancellationToken);
        var defaultTypes = new[]
        {
            PaymentMethodType.BankTransfer,
            PaymentMethodType.Cash,
            PaymentMethodType.Blik,
            PaymentMethodType.Card,
            PaymentMethodType.Zaliczka,
            PaymentMethodType.PaymentLink,
            PaymentMethodType.PayPal
        };

        var order = 0;
        foreach (var type in defaultTypes)
        {
            // The counter advances before the skip, so SortOrder is the type's position in
            // defaultTypes. For example, if Cash already exists, Blik is still added with
            // SortOrder 3.
            order++;
            if (existingTypes.Contains(type))
            {
                continue;
            }

            // Only missing types are added, and BankTransfer is the one created as default. Rows
            // that already exist are never modified here.
            _dbContext.PaymentMethods.Add(new PaymentMethod
            {
                Type = type,
                IsActive = true,
                IsDefault = type == PaymentMethodType.BankTransfer,
                SortOrder = order
            });
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task SavePaymentMethodsAsync(IEnumerable<PaymentMethod> methods, CancellationToken cancellationToken = default)
    {
        var items = methods.ToList();
        // When more than one item is flagged default, the first in input order keeps the flag and
        // every other item is cleared. For example, defaults on the second and fifth items leave
        // only the second. With zero defaults nothing changes. These are the caller's own objects,
        // so the caller sees the cleared flags too.
        if (items.Count(x => x.IsDefault) > 1)
        {
            var first = items.First(x => x.IsDefault);
            foreach (var item in items.Where(x => x.Id != first.Id))
            {
                item.IsDefault = false;
            }
        }

        foreach (var method in items)
        {
            // FirstAsync throws when an item's Id has no row, so this method only updates existing
            // methods. Values already copied before such a throw are not saved.
            var entity = await _dbContext.PaymentMethods.FirstAsync(x => x.Id == method.Id, cancellationToken);
            _dbContext.Entry(entity).CurrentValues.SetValues(method);
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Default accounts come first, then the rest in Label order.
    /// </summary>
    public async Task<IReadOnlyList<PaymentAccount>> GetPaymentAccountsAsync(CancellationToken cancellationToken = default)
        => await _dbContext.PaymentAccounts
            .OrderByDescending(x => x.IsDefault)
            .ThenBy(x => x.Label)
            .ToListAsync(cancellationToken);

    /// <summary>
    /// The result is not tracked. Changes to it are written back through SavePaymentAccountAsync,
    /// whose Update call attaches it.
    /// </summary>
    public async Task<PaymentAccount?> GetPaymentAccountByIdAsync(Guid id, CancellationToken cancellationToken = default)
        => await _dbContext.PaymentAccounts.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    public async Task SavePaymentAccountAsync(PaymentAccount account, CancellationToken cancellationToken = default)
    {
        // Normalize runs before Validate so the checks see normalized values. All issue messages
        // are joined into the exception, one per line.
        PaymentAccountValidator.Normalize(account);
        var issues = PaymentAccountValidator.Validate(account);
        if (issues.Count > 0)
        {
            throw new InvalidOperationException(string.Join(Environment.NewLine, issues.Select(x => x.Message)));
        }

        // The default flag is unique per account Type. Other defaults of the same Type are cleared
        // and committed in the same SaveChangesAsync call as this account.
        if (account.IsDefault)
        {
            var others = await _dbContext.PaymentAccounts
                .Where(x => x.Id != account.Id && x.Type == account.Type && x.IsDefault)
                .ToListAsync(cancellationToken);
            foreach (var other in others)
            {
                other.IsDefault = false;
            }
        }

        var exists = await _dbContext.PaymentAccounts.AnyAsync(x => x.Id == account.Id, cancellationToken);
        if (exists)
        {
            // Update attaches the passed object and marks all of its properties as modified.
            _dbContext.PaymentAccounts.Update(account);
        }
        else
        {
            _dbContext.PaymentAccounts.Add(account);
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The parameterless overload always reads the Invoice sequence.
    /// </summary>
    public Task<InvoiceSequence> GetInvoiceSequenceAsync(CancellationToken cancellationToken = default)
        => GetInvoiceSequenceAsync(InvoiceDocumentType.Invoice, cancellationToken);

    /// <summary>
    /// This is a soft delete. The row stays, so invoices keep their PaymentAccountId, but the
    /// account loses its active and default status.
    /// </summary>
    public async Task DeletePaymentAccountAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var account = await _dbContext.PaymentAccounts.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (account is null)
        {
            throw new InvalidOperationException("Nie znaleziono rachunku.");
        }

        account.IsActive = false;
        account.IsDefault = false;
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// This is a hard delete. Invoices that reference the account have PaymentAccountId set to null
    /// first, and that change is saved in the same SaveChangesAsync call as the removal.
    /// </summary>
    public async Task RemovePaymentAccountAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var account = await _dbContext.PaymentAccounts.FirstOrDefaultAsync(x => x.Id == id, cancellationToken)
                      ?? throw new InvalidOperationException("Nie znaleziono rachunku.");

        var affectedInvoices = await _dbContext.Invoices.Where(x => x.PaymentAccountId == id).ToListAsync(cancellationToken);
        foreach (var invoice in affectedInvoices)
        {
            invoice.PaymentAccountId = null;
        }

        _dbContext.PaymentAccounts.Remove(account);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task<InvoiceSequence> GetInvoiceSequenceAsync(InvoiceDocumentType documentType, CancellationToken cancellationToken = default)
    {
        // Sequences are created lazily, one per document type, and persisted immediately, so later
        // calls get the stored row back.
        var sequence = await _dbContext.InvoiceSequences.FirstOrDefaultAsync(x => x.DocumentType == documentType, cancellationToken);
        if (sequence is not null)
        {
            return sequence;
        }

        // Proforma and Correction start at LastNumber 0. Every other type, Invoice included, uses
        // prefix Inv and LastNumber 229. Year is the local current year at creation, and Format
        // uses the PREFIX, YEAR and NUMBER placeholders.
        sequence = documentType switch
        {
            InvoiceDocumentType.Proforma => new InvoiceSequence
            {
                DocumentType = documentType,
                Prefix = "Proforma",
                Mode = InvoiceSequenceMode.YearAndNumber,
                LastNumber = 0,
                Year = DateTime.Today.Year,
                Format = "{PREFIX} {YEAR}/{NUMBER}"
            },
            InvoiceDocumentType.Correction => new InvoiceSequence
            {
                DocumentType = documentType,
                Prefix = "Korekta",
                Mode = InvoiceSequenceMode.YearAndNumber,
                LastNumber = 0,
                Year = DateTime.Today.Year,
                Format = "{PREFIX} {YEAR}/{NUMBER}"
            },
            _ => new InvoiceSequence
            {
                DocumentType = documentType,
                Prefix = "Inv",
                Mode = InvoiceSequenceMode.YearAndNumber,
                LastNumber = 229,
                Year = DateTime.Today.Year,
                Format = "{PREFIX} {YEAR}/{NUMBER}"
            }
        };

        _dbContext.InvoiceSequences.Add(sequence);
        await _dbContext.SaveChangesAsync(cancellationToken);
        return sequence;
    }

    public async Task SaveInvoiceSequenceAsync(InvoiceSequence sequence, CancellationToken cancellationToken = default)
    {
        // Inserts or replaces the sequence by Id. Update marks every property of the passed object
        // as modified.
        var exists = await _dbContext.InvoiceSequences.AnyAsync(x => x.Id == sequence.Id, cancellationToken);
        if (exists)
        {
            _dbContext.InvoiceSequences.Update(sequence);
        }
        else
        {
            _dbContext.InvoiceSequences.Add(sequence);
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task<ApplicationSettingsDto> GetSettingsAsync(CancellationToken cancellationToken = default)
    {
        // ToDictionaryAsync throws if two rows share a Key. Each value below falls back to its
        // default when the key is missing or its text does not parse.
        var values = await _dbContext.AppSettings.ToDictionaryAsync(x => x.Key, x => x.Value, cancellationToken);
        return new ApplicationSettingsDto(
            values.GetValueOrDefault("DefaultCurrencyCode", "PLN"),
            Enum.TryParse<LanguageMode>(values.GetValueOrDefault("DefaultLanguage", nameof(LanguageMode.Polish)), out var parsedLanguage) ? parsedLanguage : LanguageMode.Polish,
            int.TryParse(values.GetValueOrDefault("DefaultPaymentDueDays", "7"), out var dueDays) ? dueDays : 7,
            bool.TryParse(values.GetValueOrDefault("AskBeforeClose", "true"), out var askBeforeClose) ? askBeforeClose : true);
    }

    public async Task SaveSettingsAsync(ApplicationSettingsDto settings, CancellationToken cancellationToken = default)
    {
        await Upsert("DefaultCurrencyCode", settings.DefaultCurrencyCode, cancellationToken);
        await Upsert("DefaultLanguage", settings.DefaultLanguage.ToString(), cancellationToken);
        // A null due-days value is stored as an empty string. int.TryParse rejects that on read,
        // so GetSettingsAsync then reports 7.
        await Upsert("DefaultPaymentDueDays", settings.DefaultPaymentDueDays?.ToString() ?? string.Empty, cancellationToken);
        // bool.ToString writes "True" or "False", which bool.TryParse reads back without regard to
        // case. DefaultLanguage round-trips through the enum name.
        await Upsert("AskBeforeClose", settings.AskBeforeClose.ToString(), cancellationToken);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Returns null when no row has the key.
    /// </summary>
    public async Task<string?> GetSettingAsync(string key, CancellationToken cancellationToken = default)
        => await _dbContext.AppSettings.Where(x => x.Key == key).Select(x => x.Value).FirstOrDefaultAsync(cancellationToken);

    public async Task SaveSettingAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        await Upsert(key, value, cancellationToken);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Only stages the insert or change. Callers must call SaveChangesAsync afterwards to persist
    /// it.
    /// </summary>
    private async Task Upsert(string key, string value, CancellationToken cancellationToken)
    {
        var existing = await _dbContext.AppSettings.FirstOrDefaultAsync(x => x.Key == key, cancellationToken);
        if (existing is null)
        {
            _dbContext.AppSettings.Add(new AppSettings { Key = key, Value = value });
            return;
        }

        existing.Value = value;
    }
}
