/*
 * Stores a buyer in the customer list. ToSnapshot copies the fields an invoice prints, so the
 * invoice keeps them after the customer record changes.
 */
using QuadeRa.Domain.Common;
using QuadeRa.Domain.Enums;

namespace QuadeRa.Domain.Entities;

public sealed class Customer : Entity
{
    public CustomerType Type { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Address { get; set; }

    public string? PostalCode { get; set; }

    public string? City { get; set; }

    public string CountryCode { get; set; } = "PL";

    public string? Phone { get; set; }

    public string? Email { get; set; }

    public string? TaxIdentifier { get; set; }

    public string? RegistrationNumber { get; set; }

    public string? PrivateNote { get; set; }

    /// <summary>
    /// New customers start active unless set otherwise.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public DateTimeOffset? LastUsedAt { get; set; }

    /// <summary>
    /// The snapshot takes Id as CustomerId, plus the address and identifiers, and leaves out Phone,
    /// Email, PrivateNote, IsActive and LastUsedAt.
    /// </summary>
    public CustomerSnapshot ToSnapshot() => new()
    {
        CustomerId = Id,
        Type = Type,
        Name = Name,
        Address = Address,
        PostalCode = PostalCode,
        City = City,
        CountryCode = CountryCode,
        TaxIdentifier = TaxIdentifier,
        RegistrationNumber = RegistrationNumber
    };
}
