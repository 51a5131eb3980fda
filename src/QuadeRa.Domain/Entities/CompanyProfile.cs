/*
 * Holds the seller's own company details and logo layout. ToSnapshot copies the printable part
 * into a SellerSnapshot, which Invoice.Issue stores on the invoice.
 */
using QuadeRa.Domain.Common;
using QuadeRa.Domain.Enums;

namespace QuadeRa.Domain.Entities;

public sealed class CompanyProfile : Entity
{
    public string Name { get; set; } = string.Empty;

    public string? Address { get; set; }

    public string? PostalCode { get; set; }

    public string? City { get; set; }

    /// <summary>
    /// Defaults to PL; the CountryCode column declares a length of two.
    /// </summary>
    public string CountryCode { get; set; } = "PL";

    public string? Phone { get; set; }

    public string? Email { get; set; }

    public string? Website { get; set; }

    public string? RegistrationNumber { get; set; }

    public string? TaxIdentifier { get; set; }

    public VatStatus VatStatus { get; set; }

    public string? LogoPath { get; set; }

    public int? LogoWidth { get; set; }

    public LogoAlignment LogoAlignment { get; set; }

    /// <summary>
    /// Copies every field except LogoPath, LogoWidth and LogoAlignment into a new object, so an
    /// issued invoice keeps the seller data it had when issued even after this profile is edited.
    /// </summary>
    public SellerSnapshot ToSnapshot() => new()
    {
        Name = Name,
        Address = Address,
        PostalCode = PostalCode,
        City = City,
        CountryCode = CountryCode,
        Phone = Phone,
        Email = Email,
        Website = Website,
        RegistrationNumber = RegistrationNumber,
        TaxIdentifier = TaxIdentifier,
        VatStatus = VatStatus
    };
}
