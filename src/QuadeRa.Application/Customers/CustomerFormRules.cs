/*
 * Decides which identifier fields a customer editor shows and how they are labelled, based on the
 * customer type and country code. Private persons get every field hidden whatever the country.
 * Other customers get a per-country rule set, and PL is the only case that turns on ShowGusLookup.
 */
using QuadeRa.Domain.Enums;

namespace QuadeRa.Application.Customers;

public sealed record CustomerEditorRules(
    bool ShowGusLookup,
    bool ShowRegistrationNumber,
    bool ShowTaxIdentifier,
    string TaxIdentifierLabel,
    string RegistrationNumberLabel);

public static class CustomerEditorRuleProvider
{
    public static CustomerEditorRules For(CustomerType type, string? countryCode)
    {
        // A null code falls back to PL, and trimming plus upper-casing let " gb " match the GB
        // case.
        var country = (countryCode ?? "PL").Trim().ToUpperInvariant();

        if (type == CustomerType.PrivatePerson)
        {
            return new CustomerEditorRules(
                ShowGusLookup: false,
                ShowRegistrationNumber: false,
                ShowTaxIdentifier: false,
                TaxIdentifierLabel: "Identyfikator podatkowy",
                RegistrationNumberLabel: "Numer rejestrowy");
        }

        return country switch
        {
            "PL" => new CustomerEditorRules(true, true, true, "NIP", "REGON"),
            "GB" => new CustomerEditorRules(false, true, true, "VAT / Tax ID", "Company number"),
            _ => new CustomerEditorRules(false, true, true, "Tax ID / VAT ID", "Registration number")
        };
    }
}
