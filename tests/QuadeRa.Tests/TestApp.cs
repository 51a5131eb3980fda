/*
 * Builds the program's real service container over a unique temporary root and initializes its
 * database, giving each test an isolated installation. RunAsync resolves one service per call
 * inside a new scope; Dispose tears down the container, the SQLite pools and the folder.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using QuadeRa.Application;
using QuadeRa.Application.Abstractions;
using QuadeRa.Infrastructure;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuadeRa.Tests;

/// <summary>The program's composition root over a temporary QUADERA_ROOT, with the database initialized.</summary>
public sealed class TestApp : IDisposable
{
    private TestApp(string root, ServiceProvider services)
    {
        Root = root;
        Services = services;
    }

    public string Root { get; }

    public ServiceProvider Services { get; }

    public static async Task<TestApp> StartAsync()
    {
        // A new GUID per instance keeps each test's files apart.
        var root = Path.Combine(Path.GetTempPath(), "quadera-tests", Guid.NewGuid().ToString("N"));
        // The environment variable is process-wide, which is why test parallelization is disabled
        // for the assembly.
        Environment.SetEnvironmentVariable("QUADERA_ROOT", root);
        var services = new ServiceCollection().AddApplication().AddInfrastructure().BuildServiceProvider();
        // The path service is resolved right after QUADERA_ROOT is set, before anything else uses
        // the container.
        services.GetRequiredService<IAppPathService>();
        var app = new TestApp(root, services);
        await app.RunAsync<IDatabaseInitializer>(x => x.InitializeAsync());
        return app;
    }

    /// <summary>Runs one call in its own scope, as each window of the program does.</summary>
    public async Task<TResult> RunAsync<TService, TResult>(Func<TService, Task<TResult>> call) where TService : notnull
    {
        using var scope = Services.CreateScope();
        return await call(scope.ServiceProvider.GetRequiredService<TService>());
    }

    public async Task RunAsync<TService>(Func<TService, Task> call) where TService : notnull
    {
        using var scope = Services.CreateScope();
        await call(scope.ServiceProvider.GetRequiredService<TService>());
    }

    public void Dispose()
    {
        Services.Dispose();
        // Pooled SQLite connections can keep the database file open, so they are cleared before
        // the folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Root, recursive: true);
    }
}
