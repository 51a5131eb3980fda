/*
 * Contract for a company lookup provider, identified by the country code it reports.
 */
namespace QuadeRa.Application.CompanyLookup;

public interface ICompanyLookupProvider
{
    string CountryCode { get; }
    Task<CompanyLookupResult> LookupAsync(CompanyLookupRequest request, CancellationToken cancellationToken = default);
}
