/*
 * Seller fields copied from CompanyProfile onto an issued invoice, stored as SellerSnapshot_
 * columns of Invoices.
 */
using QuadeRa.Domain.Enums;

namespace QuadeRa.Domain.Entities;

public sealed class SellerSnapshot
{
    public string Name { get; set; } = string.Empty;

    public string? Address { get; set; }

    public string? PostalCode { get; set; }

    public string? City { get; set; }

    public string? CountryCode { get; set; }

    public string? Phone { get; set; }

    public string? Email { get; set; }

    public string? Website { get; set; }

    public string? RegistrationNumber { get; set; }

    public string? TaxIdentifier { get; set; }

    /// <summary>
    /// Kept as member name text, so stored rows depend on the VatStatus names.
    /// </summary>
    public VatStatus VatStatus { get; set; }
}
