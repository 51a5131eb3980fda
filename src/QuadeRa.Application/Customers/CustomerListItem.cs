/*
 * A flat, read-only row of customer fields used for listing and choosing customers.
 */
using QuadeRa.Domain.Enums;

namespace QuadeRa.Application.Customers;

public sealed record CustomerListItem(
    Guid Id,
    CustomerType Type,
    string Name,
    string CountryCode,
    string? TaxIdentifier,
    string? RegistrationNumber,
    string? City,
    string? Email,
    bool IsActive,
    DateTimeOffset? LastUsedAt);
