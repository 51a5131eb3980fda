/*
 * Checks that starting on an empty root creates the database file and the Pdf folder, and that
 * running the initializer a second time succeeds.
 */
using QuadeRa.Application.Abstractions;

namespace QuadeRa.Tests.Infrastructure;

public sealed class StartupTests
{
    [Fact]
    public async Task Database_is_created_on_an_empty_root_and_initialized_again_without_changes()
    {
        using var app = await TestApp.StartAsync();
        var database = Path.Combine(app.Root, "Data", "branofen.db");
        Assert.True(File.Exists(database));
        Assert.True(Directory.Exists(Path.Combine(app.Root, "Pdf")));

        await app.RunAsync<IDatabaseInitializer>(x => x.InitializeAsync());
    }
}
