/*
 * Builds invoice numbers from a template with {PREFIX}, {YEAR}, {MONTH} and {NUMBER} placeholders
 * matched case-insensitively, and previews a sequence's last and next numbers.
 */
using QuadeRa.Domain.Entities;

namespace QuadeRa.Application.Configuration;

public static class InvoiceNumberFormatter
{
    public static string Format(string? format, string? prefix, int year, int? month, int number)
    {
        // A blank template falls back to the default; a null month uses today's month, padded to
        // two digits.
        var normalized = string.IsNullOrWhiteSpace(format) ? "{PREFIX} {YEAR}/{NUMBER}" : format;
        var value = normalized
            .Replace("{PREFIX}", prefix?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("{YEAR}", year.ToString(), StringComparison.OrdinalIgnoreCase)
            .Replace("{MONTH}", (month ?? DateTime.Today.Month).ToString("00"), StringComparison.OrdinalIgnoreCase)
            .Replace("{NUMBER}", number.ToString(), StringComparison.OrdinalIgnoreCase);

        // Empty placeholders leave stray spaces, which are collapsed, trimmed and removed around
        // slashes: "{PREFIX} / {NUMBER}" with no prefix and number 7 becomes "/ 7", then "/7".
        while (value.Contains("  ", StringComparison.Ordinal))
        {
            value = value.Replace("  ", " ");
        }

        return value.Trim().Replace(" /", "/").Replace("/ ", "/");
    }

    public static InvoiceNumberPreview Preview(InvoiceSequence sequence, DateOnly date)
    {
        // A fixed sequence year or month wins over the date; the preview pairs LastNumber with
        // LastNumber + 1.
        var year = sequence.Year ?? date.Year;
        var month = sequence.Month ?? date.Month;
        return new InvoiceNumberPreview(
            Format(sequence.Format, sequence.Prefix, year, month, sequence.LastNumber),
            Format(sequence.Format, sequence.Prefix, year, month, sequence.LastNumber + 1));
    }
}
