using QuadeRa.Application.Abstractions;
using QuadeRa.Application.Configuration;

namespace QuadeRa.Infrastructure.Configuration;

/// <summary>Copies a picked logo into the assets folder under a new name; returns its path relative to the root.</summary>
public sealed class LogoStorageService(IAppPathService paths) : ILogoStorageService
{
    public async Task<string?> ImportLogoAsync(string sourcePath, CancellationToken cancellationToken = default)
    {
        // A blank or non-existent path returns null instead of throwing.
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return null;
        Directory.CreateDirectory(paths.AssetsDirectory);
        // A fresh GUID name means a re-import never overwrites an earlier logo. The extension is
        // lower-cased, so .PNG becomes .png.
        var target = Path.Combine(paths.AssetsDirectory, $"logo-{Guid.NewGuid():N}{Path.GetExtension(sourcePath).ToLowerInvariant()}");
        await using (var source = File.OpenRead(sourcePath))
        await using (var copy = File.Create(target))
            await source.CopyToAsync(copy, cancellationToken);
        return Path.GetRelativePath(paths.RootDirectory, target);
    }
}
