/*
 * Turns a draft invoice into an issued one. It loads the draft with its items, validates it
 * against its payment method, checks the company profile and recipient, and assigns the next free
 * number from the document type's sequence. It then stores payment, seller and buyer data as
 * snapshots, commits the invoice's draft payment allocations, and saves all of it in one
 * transaction. IssueAsync makes up to five attempts, clearing tracked entities after each
 * unique-number conflict so that the next attempt reloads the sequence and the draft. Failures
 * surface as InvalidOperationException with messages meant for the user.
 */
using QuadeRa.Application.Configuration;
using QuadeRa.Application.Invoices;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;
using QuadeRa.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace QuadeRa.Infrastructure.Invoices;

public sealed class InvoiceIssueService : IInvoiceIssueService
{
    private readonly InvoiceDbContext _dbContext;
    private readonly IConfigurationService _configurationService;

    public InvoiceIssueService(InvoiceDbContext dbContext, IConfigurationService configurationService)
    {
        _dbContext = dbContext;
        _configurationService = configurationService;
    }

    /// <summary>
    /// On attempts one to four only a number conflict is swallowed. On attempt five the filter is
    /// false, so that DbUpdateException propagates unchanged.
    /// </summary>
    public async Task<Invoice> IssueAsync(Guid invoiceId, CancellationToken cancellationToken = default)
    {
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            try
            {
                return await IssueOnceAsync(invoiceId, cancellationToken);
            }
            catch (DbUpdateException ex) when (attempt < 5 && IsInvoiceNumberUniqueConflict(ex))
            {
                // A concurrent user may have taken the next sequence number. Reload before asking for another one.
                _dbContext.ChangeTracker.Clear();
            }
        }

        throw new InvalidOperationException("Nie udało się nadać unikalnego numeru faktury po kilku próbach.");
    }

    private async Task<Invoice> IssueOnceAsync(Guid invoiceId, CancellationToken cancellationToken)
    {
        // The sequence update, the issued invoice and the allocations are saved together. If
        // anything throws before CommitAsync, disposing the transaction rolls it back.
        await using var transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);

        var invoice = await _dbContext.Invoices
            .Include(x => x.Items)
            .FirstOrDefaultAsync(x => x.Id == invoiceId, cancellationToken)
            ?? throw new InvalidOperationException("Nie znaleziono draftu.");

        // An invoice that is already issued never receives a second number.
        if (invoice.Status != InvoiceStatus.Draft)
        {
            throw new InvalidOperationException("Dokument został już wystawiony.");
        }

        // Method and account are read untracked because only their values are copied into
        // snapshots. An id that matches no row yields null, which is treated the same as having no
        // id.
        var paymentMethod = invoice.PaymentMethodId is { } paymentMethodId
            ? await _dbContext.PaymentMethods
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == paymentMethodId, cancellationToken)
            : null;
        var paymentAccount = invoice.PaymentAccountId is { } paymentAccountId
            ? await _dbContext.PaymentAccounts
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == paymentAccountId, cancellationToken)
            : null;

        var validationIssues = InvoiceDraftValidator.Validate(
            invoice,
            paymentMethod?.Type);
        if (validationIssues.Count > 0)
        {
            throw new InvalidOperationException(
                string.Join(Environment.NewLine, validationIssues.Select(x => x.Message)));
        }

        var companyProfile = await _configurationService.GetCompanyProfileAsync(cancellationToken)
            ?? throw new InvalidOperationException("Uzupełnij dane firmy w konfiguracji.");
        if (string.IsNullOrWhiteSpace(companyProfile.Name))
        {
            throw new InvalidOperationException("Uzupełnij nazwę firmy w konfiguracji.");
        }

        // The customer is tracked because Issue receives it. A missing row falls back to the
        // customer snapshot already stored on the invoice, and the invoice is rejected only if
        // both are absent.
        var customer = invoice.CustomerId is { } customerId
            ? await _dbContext.Customers.FirstOrDefaultAsync(x => x.Id == customerId, cancellationToken)
            : null;
        if (customer is null && invoice.CustomerSnapshot is null)
        {
            throw new InvalidOperationException("Wybierz odbiorcę.");
        }

        var sequence = await _configurationService.GetInvoiceSequenceAsync(invoice.DocumentType, cancellationToken);
        var issueDate = invoice.IssueDate == default ? DateOnly.FromDateTime(DateTime.Today) : invoice.IssueDate;
        // Numeracja roczna i miesięczna zaczyna się od 1 w nowym okresie; ciągła nie.
        if (sequence.Mode != InvoiceSequenceMode.Continuous && sequence.Year is { } year
            && (year != issueDate.Year || (sequence.Mode == InvoiceSequenceMode.Monthly && sequence.Month is { } month && month != issueDate.Month)))
        {
            sequence.LastNumber = 0;
        }
        // Year is always overwritten. Month changes only for Monthly, and the stored value is
        // still passed to the formatter.
        sequence.Year = issueDate.Year;
        sequence.Month = sequence.Mode == InvoiceSequenceMode.Monthly ? issueDate.Month : sequence.Month;

        // Numbers already held by other invoices are skipped. For example, with LastNumber 7 and
        // number 8 already used, 8 conflicts and 9 is taken. Skipped numbers stay consumed.
        // Another user can still save the same number before this save, and the resulting unique
        // violation is retried by IssueAsync.
        while (true)
        {
            sequence.LastNumber++;
            invoice.InvoiceNumber = InvoiceNumberFormatter.Format(
                sequence.Format,
                sequence.Prefix,
                issueDate.Year,
                sequence.Month,
                sequence.LastNumber);

            var conflict = await _dbContext.Invoices.AnyAsync(
                x => x.Id != invoice.Id && x.InvoiceNumber == invoice.InvoiceNumber,
                cancellationToken);
            if (!conflict)
            {
                break;
            }
        }

        // A snapshot is replaced only when its row was found; otherwise the existing text is kept.
        invoice.PaymentMethodSnapshot = paymentMethod is null
            ? invoice.PaymentMethodSnapshot
            : PaymentMethodName(paymentMethod.Type);
        invoice.PaymentAccountSnapshot = paymentAccount is null
            ? invoice.PaymentAccountSnapshot
            : PaymentAccountSnapshot(paymentAccount);
        // Without a customer row, the seller snapshot and status are set here directly. The stored
        // customer snapshot is left as is, and UpdatedAt equals IssuedAt.
        if (customer is not null)
        {
            invoice.Issue(companyProfile, customer, DateTimeOffset.UtcNow);
        }
        else
        {
            invoice.SellerSnapshot = companyProfile.ToSnapshot();
            invoice.Status = InvoiceStatus.Issued;
            invoice.IssuedAt = DateTimeOffset.UtcNow;
            invoice.UpdatedAt = invoice.IssuedAt.Value;
        }
        // Draft allocations become committed in the same save, so they change state only if the
        // invoice is issued.
        var allocations = await _dbContext.PaymentAllocations
            .Where(x => x.InvoiceId == invoice.Id && x.State == PaymentAllocationState.Draft)
            .ToListAsync(cancellationToken);
        foreach (var allocation in allocations)
        {
            allocation.Commit(DateTimeOffset.UtcNow);
        }
        await _dbContext.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return invoice;
    }

    /// <summary>
    /// Only a constraint error whose message names both the Invoices table and the InvoiceNumber
    /// column counts as a conflict. Other constraint failures are not retried.
    /// </summary>
    private static bool IsInvoiceNumberUniqueConflict(DbUpdateException ex)
    {
        if (ex.InnerException is not SqliteException
        {
            SqliteErrorCode: 19 // SQLITE_CONSTRAINT family.
        } sqliteException)
        {
            return false;
        }

        return sqliteException.Message.Contains("Invoices", StringComparison.OrdinalIgnoreCase) &&
               sqliteException.Message.Contains("InvoiceNumber", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A Bank account with a blank label, a set IBAN and a blank currency yields the Bank type
    /// name, then ": ", the IBAN and "(PLN)". When no value applies, the colon and value are
    /// dropped.
    /// </summary>
    private static string PaymentAccountSnapshot(PaymentAccount account)
    {
        var label = string.IsNullOrWhiteSpace(account.Label)
            ? PaymentAccountTypeName(account.Type)
            : account.Label.Trim();
        var value = account.Type switch
        {
            PaymentAccountType.Bank => account.Iban,
            PaymentAccountType.Blik => account.PhoneNumber,
            PaymentAccountType.PayPal => account.AccountEmail,
            _ => null
        };
        var currency = string.IsNullOrWhiteSpace(account.CurrencyCode) ? "PLN" : account.CurrencyCode;
        return string.IsNullOrWhiteSpace(value)
            ? $"{label} ({currency})"
            : $"{label}: {value} ({currency})";
    }

    /// <summary>
    /// Any type not listed maps to the generic fallback name.
    /// </summary>
    private static string PaymentMethodName(PaymentMethodType type) => type switch
    {
        PaymentMethodType.BankTransfer => "Przelew",
        PaymentMethodType.Cash => "Gotówka",
        PaymentMethodType.Card => "Karta",
        PaymentMethodType.Blik => "BLIK",
        PaymentMethodType.PayPal => "PayPal",
        _ => "Inna forma płatności"
    };

    private static string PaymentAccountTypeName(PaymentAccountType type) => type switch
    {
        PaymentAccountType.Bank => "Rachunek bankowy",
        PaymentAccountType.Blik => "BLIK",
        PaymentAccountType.PayPal => "PayPal",
        _ => "Rachunek"
    };
}
