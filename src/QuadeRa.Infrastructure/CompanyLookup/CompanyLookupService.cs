/*
 * Picks a lookup provider by country code and forwards the request with that code normalized. When
 * no provider matches, it returns a NotConfigured result without calling anything.
 */
using QuadeRa.Application.CompanyLookup;

namespace QuadeRa.Infrastructure.CompanyLookup;

/// <summary>Passes the request to the provider registered for its country.</summary>
public sealed class CompanyLookupService(IEnumerable<ICompanyLookupProvider> providers) : ICompanyLookupService
{
    public Task<CompanyLookupResult> LookupAsync(CompanyLookupRequest request, CancellationToken cancellationToken = default)
    {
        // Null becomes empty, then the code is trimmed and uppercased, so " pl " matches the PL
        // provider and is passed on as "PL".
        var country = (request.CountryCode ?? string.Empty).Trim().ToUpperInvariant();
        // If several providers share a code, the first registered one wins.
        var provider = providers.FirstOrDefault(x => string.Equals(x.CountryCode, country, StringComparison.OrdinalIgnoreCase));
        return provider is null
            ? Task.FromResult(CompanyLookupResult.NotConfigured($"Pobieranie danych firmy nie jest dostępne dla kraju {(country.Length == 0 ? "(brak)" : country)}. Działa dla firm z Polski."))
            : provider.LookupAsync(request with { CountryCode = country }, cancellationToken);
    }
}
