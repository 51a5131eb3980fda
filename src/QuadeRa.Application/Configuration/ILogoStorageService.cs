/*
 * Imports a logo from a source file path, returning a string or null.
 */
namespace QuadeRa.Application.Configuration;

public interface ILogoStorageService
{
    Task<string?> ImportLogoAsync(string sourcePath, CancellationToken cancellationToken = default);
}
