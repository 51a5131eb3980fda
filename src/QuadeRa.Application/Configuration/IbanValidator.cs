/*
 * Normalizes an IBAN and checks its structure and its mod-97 check digits.
 */
using System.Text;

namespace QuadeRa.Application.Configuration;

public static class IbanValidator
{
    /// <summary>
    /// Removing all whitespace and upper-casing lets grouped input such as "pl61 1090 ..." match
    /// the unspaced form.
    /// </summary>
    public static string Normalize(string value) =>
        new(value.Where(c => !char.IsWhiteSpace(c)).Select(char.ToUpperInvariant).ToArray());

    public static bool IsValid(string value)
    {
        var iban = Normalize(value);
        if (iban.Length is < 15 or > 34)
            return false;
        // The first two characters must be letters and the next two must be digits.
        if (!iban.Take(2).All(char.IsLetter) || !iban.Skip(2).Take(2).All(char.IsDigit))
            return false;
        if (!iban.All(char.IsLetterOrDigit))
            return false;

        // The four leading characters are moved to the end before the numeric check.
        var rearranged = iban[4..] + iban[..4];
        var builder = new StringBuilder();
        foreach (var c in rearranged)
        {
            if (char.IsDigit(c))
                builder.Append(c);
            else
                builder.Append(c - 'A' + 10);
        }

        // The remainder is folded one digit at a time, so the long number never has to fit in an
        // int. For "123" the steps are 1, 12, then 123 % 97 = 26.
        var remainder = 0;
        foreach (var c in builder.ToString())
            remainder = ((remainder * 10) + (c - '0')) % 97;

        return remainder == 1;
    }
}
