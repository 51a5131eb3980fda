/*
 * Defines product search filters, which by default exclude inactive products and use a Take of
 * 100, and a flat record describing one product in a list.
 */
namespace QuadeRa.Application.Products;

public sealed record ProductSearchOptions(
    string? Query = null,
    bool IncludeInactive = false,
    int Take = 100);

public sealed record ProductListItem(
    Guid Id,
    string Name,
    string? Description,
    string? DefaultUnit,
    decimal DefaultUnitPrice,
    string? DefaultCurrencyCode,
    string? VatRate,
    bool IsActive,
    DateTimeOffset? LastUsedAt);
