/*
 * Provides a fixed list of selectable countries and a country-dependent label for the
 * registration-number field.
 */
namespace QuadeRa.Application.Configuration;

public sealed record CountryOption(string Code, string DisplayName)
{
    /// <summary>
    /// Returning the display name means a list or combo box bound to these records shows "Polska"
    /// rather than the record's default text.
    /// </summary>
    public override string ToString() => DisplayName;
}

public static class CountryCatalog
{
    private static readonly IReadOnlyList<CountryOption> Items =
    [
        new("PL", "Polska"),
        new("GB", "United Kingdom"),
        new("DE", "Deutschland"),
        new("FR", "France"),
        new("ES", "España"),
        new("IT", "Italia"),
        new("NL", "Nederland"),
        new("IE", "Ireland"),
        new("US", "United States"),
        new("CA", "Canada"),
        new("AU", "Australia")
    ];

    public static IReadOnlyList<CountryOption> All => Items;

    /// <summary>
    /// The code is upper-cased first, so "pl" and "PL" both give "REGON". Codes not listed,
    /// including ones in the catalog such as "DE", fall back to the generic label. A null code
    /// throws.
    /// </summary>
    public static string RegistrationNumberLabel(string countryCode) => countryCode.ToUpperInvariant() switch
    {
        "PL" => "REGON",
        "GB" => "Company number",
        _ => "Registration number"
    };
}
