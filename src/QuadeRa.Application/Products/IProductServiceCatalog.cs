/*
 * Declares the product and service catalog: search and recent listings yield ProductListItem
 * summaries, while GetAsync and SaveAsync handle the full ProductService entity, in the same shape
 * as ICustomerService.
 */
using QuadeRa.Domain.Entities;

namespace QuadeRa.Application.Products;

public interface IProductServiceCatalog
{
    Task<IReadOnlyList<ProductListItem>> SearchAsync(
        ProductSearchOptions options,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ProductListItem>> GetRecentAsync(
        int take = 10,
        CancellationToken cancellationToken = default);

    Task<ProductService?> GetAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a ProductService, so callers can keep using the returned entity rather than the one
    /// they passed in.
    /// </summary>
    Task<ProductService> SaveAsync(ProductService product, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deactivation goes through this flag; the catalog declares no delete.
    /// </summary>
    Task SetActiveAsync(Guid id, bool isActive, CancellationToken cancellationToken = default);
}
