/*
 * Checks the company lookup and the GUS API key store against a running TestApp. The first test
 * starts the MfWhiteList stub as a separate dotnet process on a free loopback port and points the
 * app at it through a process-wide environment variable. The env var is cleared, and the stub
 * killed, in finally blocks. Lookups go through ICompanyLookupService, and failures must come back
 * as a status with a non-blank message rather than an exception.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using QuadeRa.Application.CompanyLookup;
using QuadeRa.Application.Configuration;

namespace QuadeRa.Tests.Infrastructure;

public sealed class CompanyLookupTests
{
    /// <summary>
    /// Process-wide environment variable that carries the register base URL. It is set before
    /// TestApp.StartAsync so the URL is in place whenever the app reads it.
    /// </summary>
    private const string RegisterVariable = "QUADERA_MF_API_URL";

    [Fact]
    public async Task Polish_companies_are_found_by_NIP_or_REGON_in_the_register_stand_in()
    {
        // The stub needs its own port, and the same number is used both to start it and to build
        // the URL handed to the app.
        var port = FreePort();
        using var standIn = StartStandIn(port);
        Environment.SetEnvironmentVariable(RegisterVariable, $"http://127.0.0.1:{port}");
        try
        {
            using var app = await TestApp.StartAsync();
            // The stub process starts asynchronously, so no lookup is made until it answers HTTP
            // at all.
            await WaitUntilAnsweringAsync(port);

            // The inputs show normalisation: country " pl" and NIP "PL 527-184-30-26" come back as
            // "PL" and the bare ten digits "5271843026", alongside the REGON and the "Czynny"
            // message.
            Assert.Equal(new CompanyLookupResult(CompanyLookupStatus.Found, "ŻURAWIEŃ SERWIS SPÓŁKA Z OGRANICZONĄ ODPOWIEDZIALNOŚCIĄ",
                    "UL. ŚWIĘTOKRZYSKA 12 LOK. 4", "00-916", "WARSZAWA", "PL", "5271843026", "146239506", "Czynny"),
                await LookupAsync(app, " pl", "PL 527-184-30-26", null));
            // A lookup by REGON alone still returns the company's NIP as TaxIdentifier.
            var byRegon = await LookupAsync(app, "PL", null, "356178245");
            Assert.Equal((CompanyLookupStatus.Found, "6762398151", "UL. KOŚCIUSZKI 5", "33-390", "ŁĄCKO", "Zwolniony"),
                (byRegon.Status, byRegon.TaxIdentifier, byRegon.Address, byRegon.PostalCode, byRegon.City, byRegon.Message));

            // A well-formed NIP with no record gives NotFound.
            AssertFailure(CompanyLookupStatus.NotFound, await LookupAsync(app, "PL", "1182047395", null));
            // This NIP differs from the found one only in its last digit, and it is refused as
            // InvalidRequest rather than looked up.
            AssertFailure(CompanyLookupStatus.InvalidRequest, await LookupAsync(app, "PL", "5271843027", null));
        }
        finally
        {
            // Cleared before the stub is killed so that later tests in the same process do not
            // inherit the URL.
            Environment.SetEnvironmentVariable(RegisterVariable, null);
            // Killing the entire tree also ends any child the dotnet host started, so nothing
            // keeps the port bound.
            standIn.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public async Task Other_countries_are_not_configured_and_an_unreachable_register_gives_a_failure_without_a_throw()
    {
        // A freshly freed port with nothing started on it makes the register unreachable.
        Environment.SetEnvironmentVariable(RegisterVariable, $"http://127.0.0.1:{FreePort()}");
        try
        {
            using var app = await TestApp.StartAsync();
            // Only PL has a register behind it, so a GB request gives NotConfigured even with both
            // identifiers supplied.
            AssertFailure(CompanyLookupStatus.NotConfigured, await LookupAsync(app, "GB", "GB123456789", "01234567"));
            var down = await LookupAsync(app, "PL", "5271843026", null);
            // Either status is accepted, because a refused connection may be classified as
            // temporary or as a general error; the point is that no exception escapes.
            Assert.Contains(down.Status, new[] { CompanyLookupStatus.TemporaryFailure, CompanyLookupStatus.Error });
            Assert.False(string.IsNullOrWhiteSpace(down.Message));
        }
        finally
        {
            Environment.SetEnvironmentVariable(RegisterVariable, null);
        }
    }

    [Fact]
    public async Task Gus_key_is_saved_read_and_cleared_and_an_empty_key_saves_nothing()
    {
        using var app = await TestApp.StartAsync();
        await app.RunAsync<IGusCredentialStore>(async gus =>
        {
            // A whitespace-only key is not saved, so HasApiKeyAsync stays false.
            await gus.SaveApiKeyAsync("   ");
            Assert.False(await gus.HasApiKeyAsync());
            // The key is stored trimmed, and the empty save after it leaves it untouched, as the
            // next assertion on the raw setting shows.
            await gus.SaveApiKeyAsync(" abc123 ");
            await gus.SaveApiKeyAsync("");
        });
        // Reads the raw "gus.apiKey" setting through the configuration service, confirming where
        // the store keeps the key.
        Assert.Equal("abc123", await app.RunAsync<IConfigurationService, string?>(x => x.GetSettingAsync("gus.apiKey")));
        await app.RunAsync<IGusCredentialStore>(async gus =>
        {
            Assert.Equal((true, "abc123"), (await gus.HasApiKeyAsync(), await gus.GetApiKeyAsync()));
            await gus.ClearApiKeyAsync();
            // After clearing, both the flag and the value report absence; the value is null, not
            // empty.
            Assert.Equal((false, null), (await gus.HasApiKeyAsync(), await gus.GetApiKeyAsync()));
        });
    }

    private static Task<CompanyLookupResult> LookupAsync(TestApp app, string country, string? nip, string? regon) =>
        app.RunAsync<ICompanyLookupService, CompanyLookupResult>(x => x.LookupAsync(new CompanyLookupRequest(country, nip, regon)));

    /// <summary>
    /// Every failure status must carry a human-readable message.
    /// </summary>
    private static void AssertFailure(CompanyLookupStatus expected, CompanyLookupResult result)
    {
        Assert.Equal(expected, result.Status);
        Assert.False(string.IsNullOrWhiteSpace(result.Message));
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick an unused port. The listener is stopped at once so that
    /// the stub or the app can bind that number.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Starts stubs/MfWhiteList, built beside the tests through the project reference.</summary>
    private static Process StartStandIn(int port)
    {
        // The trailing separator is trimmed so that Name and Parent refer to the last real folder
        // of the test output directory.
        var bin = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
        var root = bin;
        while (!File.Exists(Path.Combine(root.FullName, "QuadeRa.sln"))) root = root.Parent!;
        // Reuses the last two folders of the test output path, so the stub is taken from the build
        // matching the tests' own configuration and framework folders.
        var dll = Path.Combine(root.FullName, "stubs", "MfWhiteList", "bin", bin.Parent!.Name, bin.Name, "MfWhiteList.dll");
        // DOTNET_HOST_PATH names the host running the tests when it is set; otherwise "dotnet" is
        // resolved from PATH.
        var process = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", [dll, "--urls", $"http://127.0.0.1:{port}"])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // Reading both redirected streams asynchronously keeps the pipes drained, so the stub
        // cannot block on a full output buffer.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>
    /// Any HTTP response counts as ready, since the status code is not checked.
    /// </summary>
    private static async Task WaitUntilAnsweringAsync(int port)
    {
        using var http = new HttpClient();
        // Attempts 0 to 99 swallow connection errors and wait 200 ms each, about 20 s in all. The
        // exception filter is false on attempt 100, so the 101st failure propagates and fails the
        // test.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await http.GetAsync($"http://127.0.0.1:{port}/");
                return;
            }
            catch (HttpRequestException) when (attempt < 100)
            {
                await Task.Delay(200);
            }
        }
    }
}
