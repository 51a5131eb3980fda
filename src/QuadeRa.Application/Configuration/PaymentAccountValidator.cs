/*
 * Validates and normalizes payment accounts of three kinds: bank, BLIK and PayPal. Validate
 * collects every issue as a field name plus a Polish message instead of stopping at the first one.
 * Normalize trims values, defaults the currency and clears the fields that do not belong to the
 * account's type. The IBAN and BLIK checks normalize their input first, so Validate does not need
 * Normalize to have run.
 */
using QuadeRa.Application.Customers;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;

namespace QuadeRa.Application.Configuration;

public sealed record PaymentAccountValidationIssue(string Field, string Message);

public static class PaymentAccountValidator
{
    /// <summary>
    /// Issue field names are not all property names: only the IBAN issue uses nameof, and the
    /// others use Name, Currency, Phone and Email.
    /// </summary>
    public static IReadOnlyList<PaymentAccountValidationIssue> Validate(PaymentAccount account)
    {
        var issues = new List<PaymentAccountValidationIssue>();
        if (string.IsNullOrWhiteSpace(account.Label))
        {
            issues.Add(new PaymentAccountValidationIssue("Name", "Nazwa rachunku jest wymagana."));
        }

        // Only the trimmed length is checked, so " eur " passes; the letters are not compared with
        // any list.
        if (string.IsNullOrWhiteSpace(account.CurrencyCode) || account.CurrencyCode.Trim().Length != 3)
        {
            issues.Add(new PaymentAccountValidationIssue("Currency", "Waluta rachunku musi być kodem ISO 4217."));
        }

        // Any other type value adds no type-specific issue.
        switch (account.Type)
        {
            case PaymentAccountType.Bank:
                if (!IsValidIbanOrNrb(account.Iban))
                {
                    issues.Add(new PaymentAccountValidationIssue(nameof(PaymentAccount.Iban), "Podaj poprawny numer IBAN / rachunku bankowego."));
                }
                break;
            case PaymentAccountType.Blik:
                if (!IsValidBlikIdentifier(account.PhoneNumber))
                {
                    issues.Add(new PaymentAccountValidationIssue("Phone", "Podaj poprawny numer telefonu lub alias BLIK."));
                }
                // Leftover IBAN text on a BLIK or PayPal account is reported even though Normalize
                // would clear it.
                if (!string.IsNullOrWhiteSpace(account.Iban))
                {
                    issues.Add(new PaymentAccountValidationIssue(nameof(PaymentAccount.Iban), "BLIK nie może używać pola rachunku bankowego."));
                }
                break;
            case PaymentAccountType.PayPal:
                // The blank check makes the PayPal email required here.
                if (string.IsNullOrWhiteSpace(account.AccountEmail)
                    || !CustomerValidator.IsValidOptionalEmail(account.AccountEmail))
                {
                    issues.Add(new PaymentAccountValidationIssue(
                        "Email", "Podaj poprawny adres e-mail PayPal."));
                }
                if (!string.IsNullOrWhiteSpace(account.Iban))
                {
                    issues.Add(new PaymentAccountValidationIssue(nameof(PaymentAccount.Iban), "PayPal nie może używać pola rachunku bankowego."));
                }
                break;
        }

        return issues;
    }

    /// <summary>
    /// Keeps only the fields of the account's type; for a bank account, NormalizedIban mirrors the
    /// normalized Iban. Label must not be null, or Trim throws.
    /// </summary>
    public static void Normalize(PaymentAccount account)
    {
        account.Label = account.Label.Trim();
        // A blank currency defaults to PLN; otherwise " eur " becomes "EUR".
        account.CurrencyCode = string.IsNullOrWhiteSpace(account.CurrencyCode) ? "PLN" : account.CurrencyCode.Trim().ToUpperInvariant();
        if (account.Type == PaymentAccountType.Bank)
        {
            account.Iban = NormalizeIbanOrNrb(account.Iban);
            account.NormalizedIban = account.Iban;
            account.PhoneNumber = null;
            account.AccountEmail = null;
            return;
        }

        if (account.Type == PaymentAccountType.Blik)
        {
            account.PhoneNumber = NormalizeBlikIdentifier(account.PhoneNumber);
            account.Iban = null;
            account.NormalizedIban = null;
            account.AccountEmail = null;
            return;
        }

        if (account.Type == PaymentAccountType.PayPal)
        {
            account.AccountEmail = account.AccountEmail?.Trim();
            account.Iban = null;
            account.NormalizedIban = null;
            account.PhoneNumber = null;
        }
    }

    /// <summary>
    /// Null or blank input is invalid; otherwise the PL-expanded form is checked by IbanValidator.
    /// </summary>
    public static bool IsValidIbanOrNrb(string? value)
    {
        var normalized = NormalizeIbanOrNrb(value);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        return IbanValidator.IsValid(normalized);
    }

    /// <summary>
    /// Blank input yields null, so Normalize stores null rather than an empty Iban.
    /// </summary>
    public static string? NormalizeIbanOrNrb(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = IbanValidator.Normalize(value);
        // Exactly 26 digits with no country code are treated as a Polish NRB and given the PL
        // prefix, which makes 28 characters.
        if (normalized.Length == 26 && normalized.All(char.IsDigit))
        {
            normalized = "PL" + normalized;
        }

        return normalized;
    }

    /// <summary>
    /// Accepts, in this order, a bare nine-digit number, +48 followed by nine digits, or an alias.
    /// </summary>
    public static bool IsValidBlikIdentifier(string? value)
    {
        var normalized = NormalizeBlikIdentifier(value);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        if (normalized.Length == 9 && normalized.All(char.IsDigit))
        {
            return true;
        }

        // The length of 12 means "+48" plus nine digits; input starting with 0048 has already been
        // rewritten to +48 by the normalization.
        if (normalized.StartsWith("+48", StringComparison.Ordinal) && normalized.Length == 12 && normalized[3..].All(char.IsDigit))
        {
            return true;
        }

        // An alias is 3 to 32 letters, digits, '-', '.' or '_'. A '+' fails here, so a +48 number
        // of the wrong length is rejected.
        return normalized.Length is >= 3 and <= 32 && normalized.All(ch =>
            char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_');
    }

    /// <summary>
    /// Blank input yields null; otherwise spaces are removed everywhere, not just at the ends.
    /// </summary>
    public static string? NormalizeBlikIdentifier(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = value.Trim().Replace(" ", string.Empty);
        // 0048 followed by nine digits becomes +48 followed by the same nine digits.
        if (normalized.StartsWith("0048", StringComparison.Ordinal))
        {
            normalized = "+48" + normalized[4..];
        }

        return normalized;
    }
}
