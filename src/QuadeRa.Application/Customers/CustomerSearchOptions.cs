/*
 * Customer search filter: optional text, inactive inclusion, result limit (100).
 */
namespace QuadeRa.Application.Customers;

public sealed record CustomerSearchOptions(
    string? Query = null,
    bool IncludeInactive = false,
    int Take = 100);
