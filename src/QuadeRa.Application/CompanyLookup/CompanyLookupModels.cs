/*
 * Request, result and status types for company lookups. A request names a country plus an optional
 * tax identifier and registration number. A result carries a status, the company fields that were
 * found and a message. The factory methods build failure results that hold only a status and a
 * message, leaving every company field null.
 */
namespace QuadeRa.Application.CompanyLookup;

public enum CompanyLookupStatus
{
    Idle,
    InProgress,
    Found,
    NotFound,
    InvalidRequest,
    NotConfigured,
    AuthenticationError,
    Timeout,
    TemporaryFailure,
    ParsingError,
    Cancelled,
    Error
}

public sealed record CompanyLookupRequest(
    string CountryCode,
    string? TaxIdentifier,
    string? RegistrationNumber);

public sealed record CompanyLookupResult(
    CompanyLookupStatus Status,
    string? Name = null,
    string? Address = null,
    string? PostalCode = null,
    string? City = null,
    string? CountryCode = null,
    string? TaxIdentifier = null,
    string? RegistrationNumber = null,
    string? Message = null)
{
    public static CompanyLookupResult NotConfigured(string message) => new(CompanyLookupStatus.NotConfigured, Message: message);

    public static CompanyLookupResult NotFound(string message) => new(CompanyLookupStatus.NotFound, Message: message);

    public static CompanyLookupResult Error(CompanyLookupStatus status, string message) => new(status, Message: message);
}
