/*
 * Looks up a Polish company by NIP or REGON in the Ministry of Finance VAT list over HTTP and
 * turns the reply into a CompanyLookupResult. Input is checked before any request is sent. HTTP
 * status codes and exceptions are each mapped to a lookup status with a Polish message, and the
 * register's one-line address is split into street, postal code and city. One HttpClient lives as
 * long as the provider, which DependencyInjection registers as a singleton, and Dispose releases
 * it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using QuadeRa.Application.CompanyLookup;
using QuadeRa.Application.Customers;

namespace QuadeRa.Infrastructure.CompanyLookup;

/// <summary>
/// Polish companies from the Ministry of Finance VAT taxpayer list ("Wykaz podatników VAT", no API key).
/// The address comes from QUADERA_MF_API_URL, else the public register.
/// </summary>
public sealed partial class MfWhiteListLookupProvider : ICompanyLookupProvider, IDisposable
{
    private const string DefaultBaseUrl = "https://wl-api.mf.gov.pl/";
    /// <summary>
    /// Register name inserted into every user-facing message.
    /// </summary>
    private const string Register = "wykaz podatników VAT Ministerstwa Finansów";
    /// <summary>
    /// Web defaults match JSON names case-insensitively in camelCase, so "workingAddress" binds to
    /// WorkingAddress.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Built once per instance. The base URL gets exactly one trailing slash so relative paths such
    /// as "api/search/..." are appended instead of replacing the last segment. When the 15-second
    /// timeout runs out, the request ends with an OperationCanceledException.
    /// </summary>
    private readonly HttpClient http = new()
    {
        BaseAddress = new Uri((Environment.GetEnvironmentVariable("QUADERA_MF_API_URL") ?? DefaultBaseUrl).TrimEnd('/') + "/"),
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// CompanyLookupService compares this code case-insensitively.
    /// </summary>
    public string CountryCode => "PL";

    public async Task<CompanyLookupResult> LookupAsync(CompanyLookupRequest request, CancellationToken cancellationToken = default)
    {
        string path;
        // A tax id takes precedence; REGON is used only when no NIP text is given at all.
        if (!string.IsNullOrWhiteSpace(request.TaxIdentifier))
        {
            var nip = PolishNipValidator.Normalize(request.TaxIdentifier);
            // An invalid NIP returns InvalidRequest without contacting the register.
            if (!PolishNipValidator.IsValid(nip)) return Fail(CompanyLookupStatus.InvalidRequest, "Nieprawidłowy NIP. Sprawdź, czy ma 10 cyfr i poprawną cyfrę kontrolną.");
            path = "nip/" + nip;
        }
        else
        {
            // Keeps only ASCII digits, so "123-456-785" becomes "123456785" (9 digits). Only
            // lengths 9 and 14 go on to the register; empty gets its own message.
            var regon = new string((request.RegistrationNumber ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
            if (regon.Length == 0) return Fail(CompanyLookupStatus.InvalidRequest, "Podaj NIP lub REGON.");
            if (regon.Length is not (9 or 14)) return Fail(CompanyLookupStatus.InvalidRequest, "Nieprawidłowy REGON. Powinien mieć 9 lub 14 cyfr.");
            path = "regon/" + regon;
        }

        try
        {
            // Asks for the register state as of today's local date, formatted yyyy-MM-dd.
            using var response = await http.GetAsync($"api/search/{path}?date={DateTime.Today:yyyy-MM-dd}", cancellationToken);
            // A 400 body may carry the register's message. Its trailing periods are stripped
            // before one is added, so "Bad NIP." and "Bad NIP" both end with a single period.
            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                var error = await TryRead<RegisterError>(response, cancellationToken);
                return Fail(CompanyLookupStatus.InvalidRequest, $"Rejestr odrzucił zapytanie: {(error?.Message ?? "nieprawidłowe dane").TrimEnd('.')}.");
            }
            // Server errors and 429 count as temporary; any other non-success code falls to the
            // generic error below.
            if ((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.TooManyRequests)
                return Fail(CompanyLookupStatus.TemporaryFailure, $"Rejestr ({Register}) jest chwilowo niedostępny. Spróbuj ponownie za chwilę.");
            if (!response.IsSuccessStatusCode)
                return Fail(CompanyLookupStatus.Error, $"Rejestr ({Register}) zwrócił nieoczekiwaną odpowiedź (HTTP {(int)response.StatusCode}).");

            // A missing body or result field throws JsonException, which the handler below reports
            // as ParsingError.
            var result = (await response.Content.ReadFromJsonAsync<RegisterResponse>(Json, cancellationToken))?.Result
                         ?? throw new JsonException("Brak pola result.");
            // A result without a subject means the number is not in the register.
            if (result.Subject is not { } subject) return CompanyLookupResult.NotFound($"Nie znaleziono firmy w rejestrze ({Register}).");

            // The working address is used unless it is null, in which case the residence address
            // is split.
            var (street, postalCode, city) = SplitAddress(subject.WorkingAddress ?? subject.ResidenceAddress);
            // Name is trimmed and the country is fixed to PL; NIP, REGON and VAT status pass
            // through as the register sent them.
            return new CompanyLookupResult(CompanyLookupStatus.Found, subject.Name?.Trim(), street, postalCode, city, "PL",
                subject.Nip, subject.Regon, subject.StatusVat);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The filter sends only caller-requested cancellation here; client timeouts also throw
            // OperationCanceledException and reach the next handler.
            return Fail(CompanyLookupStatus.Cancelled, "Pobieranie danych firmy zostało anulowane.");
        }
        catch (OperationCanceledException)
        {
            // Any other cancellation at this point is the HttpClient timeout.
            return Fail(CompanyLookupStatus.Timeout, $"Rejestr ({Register}) nie odpowiedział w wyznaczonym czasie. Spróbuj ponownie.");
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // NotSupportedException covers a response content type that ReadFromJsonAsync cannot
            // read.
            return Fail(CompanyLookupStatus.ParsingError, $"Nie udało się odczytać odpowiedzi rejestru ({Register}).");
        }
        catch (HttpRequestException)
        {
            // Connection and DNS failures are treated as temporary.
            return Fail(CompanyLookupStatus.TemporaryFailure, $"Nie udało się połączyć z rejestrem ({Register}). Sprawdź połączenie z internetem.");
        }
        catch (Exception)
        {
            // Any other exception thrown inside the request block becomes a generic Error result
            // instead of escaping.
            return Fail(CompanyLookupStatus.Error, $"Nie udało się pobrać danych firmy z rejestru ({Register}).");
        }
    }

    public void Dispose() => http.Dispose();

    /// <summary>"UL. PRZYKŁADOWA 1, 00-001 WARSZAWA" → street line, postal code, city.</summary>
    private static (string? Street, string? PostalCode, string? City) SplitAddress(string? address)
    {
        if (string.IsNullOrWhiteSpace(address)) return (null, null, null);
        var match = AddressPattern().Match(address.Trim());
        // An empty street group becomes null, so "00-950 WARSZAWA" gives (null, "00-950",
        // "WARSZAWA"). Text without an NN-NNN code followed by whitespace and a city is kept whole
        // as the street.
        return match.Success
            ? (match.Groups["street"].Value is { Length: > 0 } street ? street : null, match.Groups["postal"].Value, match.Groups["city"].Value.Trim())
            : (address.Trim(), null, null);
    }

    /// <summary>
    /// The lazy street group and [,\s]* strip the separator. The earliest NN-NNN code that is
    /// followed by whitespace becomes the postal code, and everything after it is the city.
    /// </summary>
    [GeneratedRegex(@"^(?<street>.*?)[,\s]*(?<postal>\d{2}-\d{3})\s+(?<city>.+)$")]
    private static partial Regex AddressPattern();

    private static CompanyLookupResult Fail(CompanyLookupStatus status, string message) => CompanyLookupResult.Error(status, message);

    /// <summary>
    /// Returns null instead of throwing when the error body is not readable JSON, so a 400 with an
    /// odd body still yields InvalidRequest with the fallback text.
    /// </summary>
    private static async Task<T?> TryRead<T>(HttpResponseMessage response, CancellationToken cancellationToken) where T : class
    {
        try { return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken); }
        catch (Exception ex) when (ex is JsonException or NotSupportedException) { return null; }
    }

    /// <summary>
    /// These records mirror only the JSON fields that are read; the deserializer skips any other
    /// properties.
    /// </summary>
    private sealed record RegisterResponse(RegisterResult? Result);
    private sealed record RegisterResult(RegisterSubject? Subject);
    /// <summary>
    /// StatusVat is passed on as raw register text and is not mapped to VatStatus.
    /// </summary>
    private sealed record RegisterSubject(string? Name, string? Nip, string? Regon, string? StatusVat, string? WorkingAddress, string? ResidenceAddress);
    private sealed record RegisterError(string? Code, string? Message);
}
