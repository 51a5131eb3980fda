/*
 * Looks up and stores customers through the injected invoice database context. SearchAsync and
 * GetRecentAsync read untracked rows and project them into CustomerListItem records. GetAsync and
 * SetActiveAsync load entities without AsNoTracking. SaveAsync validates the incoming entity and
 * then normalizes its text fields in place. It then adds or updates the entity, depending on
 * whether its Id already exists.
 */
using QuadeRa.Application.Customers;
using QuadeRa.Domain.Entities;
using QuadeRa.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace QuadeRa.Infrastructure.Customers;

public sealed class CustomerService : ICustomerService
{
    private readonly InvoiceDbContext _dbContext;

    public CustomerService(InvoiceDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IReadOnlyList<CustomerListItem>> SearchAsync(CustomerSearchOptions options, CancellationToken cancellationToken = default)
    {
        // AsNoTracking is used because rows are only projected and read, never saved back.
        var query = _dbContext.Customers.AsNoTracking();

        // Inactive customers are left out unless the caller asks to include them.
        if (!options.IncludeInactive)
        {
            query = query.Where(x => x.IsActive);
        }

        // A null query becomes empty, and the text is upper-cased so the Contains checks below
        // match regardless of case on both sides. Text that is empty after trimming adds no
        // filter.
        var searchText = (options.Query ?? string.Empty).Trim().ToUpperInvariant();
        if (searchText.Length > 0)
        {
            // A customer matches if its name, tax identifier, registration number, city or email
            // contains the text. Each nullable column is checked for null before it is
            // upper-cased.
            query = query.Where(x =>
                x.Name.ToUpper().Contains(searchText) ||
                (x.TaxIdentifier != null && x.TaxIdentifier.ToUpper().Contains(searchText)) ||
                (x.RegistrationNumber != null && x.RegistrationNumber.ToUpper().Contains(searchText)) ||
                (x.City != null && x.City.ToUpper().Contains(searchText)) ||
                (x.Email != null && x.Email.ToUpper().Contains(searchText)));
        }

        // Active customers sort before inactive ones, then by name. The limit is clamped to
        // 1..500, so Take 0 returns at most one row and Take 1000 at most 500.
        return await query
            .OrderByDescending(x => x.IsActive)
            .ThenBy(x => x.Name)
            .Take(Math.Clamp(options.Take, 1, 500))
            .Select(x => new CustomerListItem(
                x.Id,
                x.Type,
                x.Name,
                x.CountryCode,
                x.TaxIdentifier,
                x.RegistrationNumber,
                x.City,
                x.Email,
                x.IsActive,
                x.LastUsedAt))
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<CustomerListItem>> GetRecentAsync(int take = 10, CancellationToken cancellationToken = default)
    {
        // Every active customer with a LastUsedAt value is loaded here. Ordering by LastUsedAt and
        // the limit are applied in memory afterwards.
        var items = await _dbContext.Customers
            .AsNoTracking()
            .Where(x => x.IsActive && x.LastUsedAt != null)
            .Select(x => new CustomerListItem(
                x.Id,
                x.Type,
                x.Name,
                x.CountryCode,
                x.TaxIdentifier,
                x.RegistrationNumber,
                x.City,
                x.Email,
                x.IsActive,
                x.LastUsedAt))
            .ToListAsync(cancellationToken);

        // Take is clamped to 1..50, so take 100 returns at most the 50 most recently used
        // customers.
        return items
            .OrderByDescending(x => x.LastUsedAt)
            .Take(Math.Clamp(take, 1, 50))
            .ToList();
    }

    public Task<Customer?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return _dbContext.Customers.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    public async Task<Customer> SaveAsync(Customer customer, CancellationToken cancellationToken = default)
    {
        // Validation sees the values as given, before Normalize trims them.
        var issues = CustomerValidator.Validate(customer);
        if (issues.Count > 0)
        {
            throw new InvalidOperationException(string.Join(" ", issues.Select(x => x.Message)));
        }

        Normalize(customer);

        // The existence check on Id picks Update, which marks the whole entity modified, or Add,
        // which inserts it.
        var exists = await _dbContext.Customers.AnyAsync(x => x.Id == customer.Id, cancellationToken);
        if (exists)
        {
            _dbContext.Customers.Update(customer);
        }
        else
        {
            _dbContext.Customers.Add(customer);
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
        return customer;
    }

    public async Task SetActiveAsync(Guid id, bool isActive, CancellationToken cancellationToken = default)
    {
        // The entity is loaded without AsNoTracking, so setting IsActive is written by
        // SaveChangesAsync. An unknown id throws.
        var customer = await _dbContext.Customers.FirstOrDefaultAsync(x => x.Id == id, cancellationToken)
            ?? throw new InvalidOperationException("Nie znaleziono odbiorcy.");
        customer.IsActive = isActive;
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    private static void Normalize(Customer customer)
    {
        customer.Name = customer.Name.Trim();
        customer.CountryCode = customer.CountryCode.Trim().ToUpperInvariant();
        customer.Address = Trim(customer.Address);
        customer.PostalCode = Trim(customer.PostalCode);
        customer.City = Trim(customer.City);
        customer.Phone = Trim(customer.Phone);
        customer.Email = Trim(customer.Email);
        customer.RegistrationNumber = Trim(customer.RegistrationNumber);
        customer.PrivateNote = Trim(customer.PrivateNote);

        // The tax identifier goes through PolishNipValidator.Normalize only when the country code,
        // already upper-cased above, is PL. Any other country code just gets trimmed.
        if (string.Equals(customer.CountryCode, "PL", StringComparison.OrdinalIgnoreCase))
        {
            customer.TaxIdentifier = PolishNipValidator.Normalize(customer.TaxIdentifier);
        }
        else
        {
            customer.TaxIdentifier = Trim(customer.TaxIdentifier);
        }
    }

    private static string? Trim(string? value)
    {
        // Blank or whitespace-only values become null, so "  " gives null and " a b " gives "a b".
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
