/*
 * Reads and writes product and service catalog entries through the injected EF Core context.
 * Search and recent listings read without change tracking and project rows into ProductListItem.
 * GetAsync and SetActiveAsync load tracked entities. SaveAsync validates and normalises the text
 * fields, then inserts or updates depending on whether the id already exists.
 */
using Microsoft.EntityFrameworkCore;
using QuadeRa.Application.Products;
using QuadeRa.Domain.Entities;
using QuadeRa.Infrastructure.Persistence;

namespace QuadeRa.Infrastructure.Products;

public sealed class ProductServiceCatalog(InvoiceDbContext dbContext) : IProductServiceCatalog
{
    public async Task<IReadOnlyList<ProductListItem>> SearchAsync(
        ProductSearchOptions options,
        CancellationToken cancellationToken = default)
    {
        var query = dbContext.ProductServices
            .AsNoTracking();

        // Inactive entries are filtered out unless the caller asks for them.
        if (!options.IncludeInactive)
        {
            query = query.Where(x => x.IsActive);
        }

        // A null query becomes empty and then matches everything. Both the phrase and the compared
        // columns are upper-cased, so " kg " becomes "KG" and matches a unit stored as "Kg".
        var phrase = (options.Query ?? string.Empty).Trim().ToUpperInvariant();
        if (phrase.Length > 0)
        {
            query = query.Where(x =>
                x.Name.ToUpper().Contains(phrase)
                || (x.Description != null && x.Description.ToUpper().Contains(phrase))
                || x.DefaultUnit.ToUpper().Contains(phrase));
        }

        // Active entries sort before inactive ones, then by name. The limit is clamped, so 0
        // becomes 1 and 1000 becomes 500.
        return await query
            .OrderByDescending(x => x.IsActive)
            .ThenBy(x => x.Name)
            .Take(Math.Clamp(options.Take, 1, 500))
            .Select(x => new ProductListItem(
                x.Id,
                x.Name,
                x.Description,
                x.DefaultUnit,
                x.DefaultUnitPrice,
                x.DefaultCurrencyCode,
                x.VatRate,
                x.IsActive,
                x.LastUsedAt))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Every active row with a LastUsedAt is loaded first. Ordering and the 1–50 limit are then
    /// applied in memory.
    /// </summary>
    public async Task<IReadOnlyList<ProductListItem>> GetRecentAsync(int take = 10, CancellationToken cancellationToken = default) =>
        (await dbContext.ProductServices
            .AsNoTracking()
            .Where(x => x.IsActive && x.LastUsedAt != null)
            .Select(x => new ProductListItem(
                x.Id,
                x.Name,
                x.Description,
                x.DefaultUnit,
                x.DefaultUnitPrice,
                x.DefaultCurrencyCode,
                x.VatRate,
                x.IsActive,
                x.LastUsedAt))
            .ToListAsync(cancellationToken))
        .OrderByDescending(x => x.LastUsedAt)
        .Take(Math.Clamp(take, 1, 50))
        .ToList();

    /// <summary>
    /// The entity is tracked, so edits to it are written by a later SaveChangesAsync on the same
    /// context.
    /// </summary>
    public Task<ProductService?> GetAsync(Guid id, CancellationToken cancellationToken = default) =>
        dbContext.ProductServices.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    public async Task<ProductService> SaveAsync(ProductService product, CancellationToken cancellationToken = default)
    {
        // When validation fails, the messages are joined with spaces into one exception and
        // nothing is written.
        var errors = ProductServiceValidator.Validate(product);
        if (errors.Count > 0)
        {
            throw new InvalidOperationException(string.Join(" ", errors));
        }

        product.Name = product.Name.Trim();
        // Whitespace-only Description and VatRate are stored as null. The currency code is
        // upper-cased, so " pln" is saved as "PLN".
        product.Description = string.IsNullOrWhiteSpace(product.Description) ? null : product.Description.Trim();
        product.DefaultUnit = product.DefaultUnit.Trim();
        product.DefaultCurrencyCode = product.DefaultCurrencyCode.Trim().ToUpperInvariant();
        product.VatRate = string.IsNullOrWhiteSpace(product.VatRate) ? null : product.VatRate.Trim();

        // A database lookup by id decides between an update and an insert.
        var exists = await dbContext.ProductServices.AnyAsync(x => x.Id == product.Id, cancellationToken);
        if (exists)
        {
            dbContext.ProductServices.Update(product);
        }
        else
        {
            dbContext.ProductServices.Add(product);
        }

        await dbContext.SaveChangesAsync(cancellationToken);
        return product;
    }

    public async Task SetActiveAsync(Guid id, bool isActive, CancellationToken cancellationToken = default)
    {
        // An unknown id throws InvalidOperationException instead of returning silently.
        var product = await dbContext.ProductServices
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken)
            ?? throw new InvalidOperationException("Nie znaleziono usługi.");
        product.IsActive = isActive;
        await dbContext.SaveChangesAsync(cancellationToken);
    }
}
