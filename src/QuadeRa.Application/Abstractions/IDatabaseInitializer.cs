/*
 * Contract for one cancellable, asynchronous database initialization step.
 */
namespace QuadeRa.Application.Abstractions;

public interface IDatabaseInitializer
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
}
