/*
 * Copies the fields of a company lookup onto a customer. A result is applied only when its status
 * is Found; any other status leaves the customer untouched. Each field is overwritten only when
 * the lookup returned non-blank text, so blank fields keep the customer's existing values, and
 * every applied value is trimmed.
 */
using QuadeRa.Domain.Entities;

namespace QuadeRa.Application.CompanyLookup;

public static class CompanyLookupApplier
{
    public static void ApplyTo(Customer customer, CompanyLookupResult result)
    {
        if (result.Status != CompanyLookupStatus.Found)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(result.Name))
        {
            customer.Name = result.Name.Trim();
        }

        if (!string.IsNullOrWhiteSpace(result.Address))
        {
            customer.Address = result.Address.Trim();
        }

        if (!string.IsNullOrWhiteSpace(result.PostalCode))
        {
            customer.PostalCode = result.PostalCode.Trim();
        }

        if (!string.IsNullOrWhiteSpace(result.City))
        {
            customer.City = result.City.Trim();
        }

        if (!string.IsNullOrWhiteSpace(result.CountryCode))
        {
            // Country codes are also upper-cased, so " pl " is stored as "PL".
            customer.CountryCode = result.CountryCode.Trim().ToUpperInvariant();
        }

        if (!string.IsNullOrWhiteSpace(result.TaxIdentifier))
        {
            customer.TaxIdentifier = result.TaxIdentifier.Trim();
        }

        if (!string.IsNullOrWhiteSpace(result.RegistrationNumber))
        {
            customer.RegistrationNumber = result.RegistrationNumber.Trim();
        }
    }
}
