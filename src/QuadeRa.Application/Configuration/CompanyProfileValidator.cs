/*
 * Checks the company profile fields and returns a map from field key to Polish error message. The
 * map is empty when every field is filled in.
 */
namespace QuadeRa.Application.Configuration;

public static class CompanyProfileValidator
{
    public static IReadOnlyDictionary<string, string> Validate(
        string? name,
        string? address,
        string? city,
        string? postalCode,
        string? countryCode)
    {
        // A field that is null, empty or only whitespace gets one entry under a fixed lower-camel
        // key. Content is not checked, so a postal code such as "x" passes.
        Dictionary<string, string> errors = new();
        if (string.IsNullOrWhiteSpace(name)) errors["name"] = "Nazwa firmy jest wymagana.";
        if (string.IsNullOrWhiteSpace(address)) errors["address"] = "Adres jest wymagany.";
        if (string.IsNullOrWhiteSpace(city)) errors["city"] = "Miejscowość jest wymagana.";
        if (string.IsNullOrWhiteSpace(postalCode)) errors["postalCode"] = "Kod pocztowy jest wymagany.";
        if (string.IsNullOrWhiteSpace(countryCode)) errors["countryCode"] = "Kraj jest wymagany.";
        return errors;
    }
}
