/*
 * Normalizes and checksum-validates Polish NIP tax numbers of ten digits.
 */
namespace QuadeRa.Application.Customers;

public static class PolishNipValidator
{
    /// <summary>
    /// The nine weights apply to the first nine digits. The tenth digit is the check digit.
    /// </summary>
    private static readonly int[] Weights = [6, 5, 7, 2, 3, 4, 5, 6, 7];

    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var raw = value.Trim().ToUpperInvariant();
        if (raw.StartsWith("PL", StringComparison.Ordinal))
            raw = raw[2..];

        // Separators are dropped, so "123-456-32-18" becomes "1234563218".
        return new string(raw.Where(char.IsDigit).ToArray());
    }

    public static bool IsValid(string value)
    {
        var normalized = Normalize(value);
        if (normalized.Length != Weights.Length + 1)
            return false;

        var sum = 0;
        for (var i = 0; i < Weights.Length; i++)
            sum += (normalized[i] - '0') * Weights[i];

        var checksum = sum % 11;
        // For 1234563218 the weighted sum is 118, and 118 % 11 = 8, which matches the last digit,
        // so the number is valid. A remainder of 10 can never match a single digit.
        return checksum != 10 && checksum == normalized[^1] - '0';
    }
}
