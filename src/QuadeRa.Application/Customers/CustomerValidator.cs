/*
 * Checks a customer entity and collects one issue per failing field instead of stopping at the
 * first error. Required text fields are checked for blankness, the country code for length, the
 * e-mail only when one is given, and the NIP checksum only for Polish companies. An empty list
 * means the customer passed.
 */
using System.Net.Mail;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;

namespace QuadeRa.Application.Customers;

public static class CustomerValidator
{
    public static IReadOnlyList<CustomerValidationIssue> Validate(Customer customer)
    {
        var issues = new List<CustomerValidationIssue>();

        if (string.IsNullOrWhiteSpace(customer.Name))
            issues.Add(new CustomerValidationIssue("Name", "Nazwa lub imię i nazwisko są wymagane."));

        if (string.IsNullOrWhiteSpace(customer.Address))
            issues.Add(new CustomerValidationIssue("Address", "Adres jest wymagany."));

        if (string.IsNullOrWhiteSpace(customer.PostalCode))
            issues.Add(new CustomerValidationIssue("PostalCode", "Kod pocztowy jest wymagany."));

        if (string.IsNullOrWhiteSpace(customer.City))
            issues.Add(new CustomerValidationIssue("City", "Miasto jest wymagane."));

        // After trimming, the code must be exactly two characters long. Letters are not checked,
        // so "12" passes.
        if (string.IsNullOrWhiteSpace(customer.CountryCode) || customer.CountryCode.Trim().Length != 2)
            issues.Add(new CustomerValidationIssue("CountryCode", "Kraj musi mieć kod ISO 3166-1 alpha-2."));

        if (!IsValidOptionalEmail(customer.Email))
            issues.Add(new CustomerValidationIssue("Email", "Podaj poprawny adres e-mail lub pozostaw pole puste."));

        // The NIP check runs only for a company whose country is "PL" in any letter case and that
        // has a non-blank tax identifier. Private persons and foreign customers skip it.
        if (customer.Type == CustomerType.Company &&
            string.Equals(customer.CountryCode, "PL", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(customer.TaxIdentifier) &&
            !PolishNipValidator.IsValid(PolishNipValidator.Normalize(customer.TaxIdentifier)))
        {
            issues.Add(new CustomerValidationIssue("TaxIdentifier", "NIP ma niepoprawny format lub sumę kontrolną."));
        }

        return issues;
    }

    public static bool IsValidOptionalEmail(string? value)
    {
        // A blank value counts as valid because the field is optional.
        if (string.IsNullOrWhiteSpace(value))
            return true;

        var trimmed = value.Trim();
        // Requiring exactly one '@' rejects quoted or multi-'@' forms before MailAddress parses
        // the value.
        if (trimmed.Count(x => x == '@') != 1)
            return false;

        try
        {
            var address = new MailAddress(trimmed);
            if (!string.Equals(address.Address, trimmed, StringComparison.Ordinal))
                return false;

            var host = address.Host;
            if (string.IsNullOrWhiteSpace(host) || host.StartsWith('.') || host.EndsWith('.') || !host.Contains('.'))
                return false;

            var labels = host.Split('.');
            return labels.All(x => x.Length > 0) && labels[^1].Length >= 2 && labels[^1].All(char.IsLetter);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
