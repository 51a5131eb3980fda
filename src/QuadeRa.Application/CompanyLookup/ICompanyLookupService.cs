/*
 * Contract that turns a company lookup request into a result asynchronously.
 */
namespace QuadeRa.Application.CompanyLookup;

public interface ICompanyLookupService
{
    Task<CompanyLookupResult> LookupAsync(CompanyLookupRequest request, CancellationToken cancellationToken = default);
}
