/*
 * Reads and writes a GUS key through the settings service, trimming it and treating a blank value
 * as absent. Clearing stores an empty string instead of removing the row.
 */
using QuadeRa.Application.CompanyLookup;
using QuadeRa.Application.Configuration;

namespace QuadeRa.Infrastructure.CompanyLookup;

/// <summary>The GUS BIR key in the settings table (key "gus.apiKey"); an empty value means no key.</summary>
public sealed class GusCredentialStore(IConfigurationService configuration) : IGusCredentialStore
{
    private const string SettingKey = "gus.apiKey";

    /// <summary>
    /// Goes through GetApiKeyAsync, so a stored blank or whitespace value counts as no key.
    /// </summary>
    public async Task<bool> HasApiKeyAsync(CancellationToken cancellationToken = default)
        => await GetApiKeyAsync(cancellationToken) is not null;

    /// <summary>
    /// A missing or whitespace-only value gives null; otherwise the trimmed key, e.g. " abc " gives
    /// "abc".
    /// </summary>
    public async Task<string?> GetApiKeyAsync(CancellationToken cancellationToken = default)
        => await configuration.GetSettingAsync(SettingKey, cancellationToken) is { } key && !string.IsNullOrWhiteSpace(key) ? key.Trim() : null;

    /// <summary>
    /// A blank key is ignored without error, so it cannot clear a stored key; ClearApiKeyAsync does
    /// that.
    /// </summary>
    public Task SaveApiKeyAsync(string apiKey, CancellationToken cancellationToken = default)
        => string.IsNullOrWhiteSpace(apiKey) ? Task.CompletedTask : configuration.SaveSettingAsync(SettingKey, apiKey.Trim(), cancellationToken);

    /// <summary>
    /// Writes empty rather than deleting, and the reads above treat empty as no key.
    /// </summary>
    public Task ClearApiKeyAsync(CancellationToken cancellationToken = default)
        => configuration.SaveSettingAsync(SettingKey, string.Empty, cancellationToken);
}
