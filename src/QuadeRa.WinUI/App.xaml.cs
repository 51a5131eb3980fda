/*
 * Builds the service container at launch, prepares the database in a short-lived scope, and then
 * opens the main window, which gets the scope factory so it can create its own scopes.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using QuadeRa.Application;
using QuadeRa.Application.Abstractions;
using QuadeRa.Application.Invoices;
using QuadeRa.Infrastructure;

namespace RenveDex;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }

    /// <summary>The program's window, whose handle the pickers, printing and sharing need.</summary>
    public static MainWindow MainWindow { get; private set; } = null!;

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        // The print service is scoped, so each scope gets its own instance, while a single share
        // service instance is used everywhere.
        var services = new ServiceCollection()
            .AddLogging()
            .AddApplication()
            .AddInfrastructure()
            .AddScoped<IInvoicePrintService, WinUiInvoicePrintService>()
            .AddSingleton<IInvoiceShareService, WinUiInvoiceShareService>()
            .BuildServiceProvider();

        // Disposing the scope after initialization keeps the initializer's scoped services from
        // living on.
        using (var scope = services.CreateScope())
        {
            // This is awaited before the window is created, so the window only appears once the
            // database is ready.
            await scope.ServiceProvider.GetRequiredService<IDatabaseInitializer>().InitializeAsync();
        }

        MainWindow = new MainWindow(services.GetRequiredService<IServiceScopeFactory>());
        MainWindow.Activate();
    }
}
