/*
 * Contract for checking, reading, saving and clearing a stored API key; reading can yield null.
 */
namespace QuadeRa.Application.CompanyLookup;

public interface IGusCredentialStore
{
    Task<bool> HasApiKeyAsync(CancellationToken cancellationToken = default);
    Task<string?> GetApiKeyAsync(CancellationToken cancellationToken = default);
    Task SaveApiKeyAsync(string apiKey, CancellationToken cancellationToken = default);
    Task ClearApiKeyAsync(CancellationToken cancellationToken = default);
}
