/*
 * Buyer data copied onto an invoice, stored in the Invoices table as CustomerSnapshot_ columns.
 */
using QuadeRa.Domain.Enums;

namespace QuadeRa.Domain.Entities;

public sealed class CustomerSnapshot
{
    /// <summary>
    /// Nullable, so a snapshot can exist without a linked customer id.
    /// </summary>
    public Guid? CustomerId { get; set; }

    public CustomerType Type { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Address { get; set; }

    public string? PostalCode { get; set; }

    public string? City { get; set; }

    public string? CountryCode { get; set; }

    public string? TaxIdentifier { get; set; }

    public string? RegistrationNumber { get; set; }
}
