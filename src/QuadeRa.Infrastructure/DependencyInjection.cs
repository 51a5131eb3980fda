/*
 * Registers the infrastructure services in the DI container: the path service, the SQLite context,
 * scoped application services and the singleton company lookup. AddDbContext makes the context
 * scoped, so within one scope every consumer resolved there shares one InvoiceDbContext. The
 * lookup provider and service live for the whole container.
 */
using QuadeRa.Application.Abstractions;
using QuadeRa.Application.Backup;
using QuadeRa.Application.CompanyLookup;
using QuadeRa.Application.Configuration;
using QuadeRa.Application.Customers;
using QuadeRa.Application.Invoices;
using QuadeRa.Application.Payments;
using QuadeRa.Application.Products;
using QuadeRa.Infrastructure.Backup;
using QuadeRa.Infrastructure.CompanyLookup;
using QuadeRa.Infrastructure.Configuration;
using QuadeRa.Infrastructure.Customers;
using QuadeRa.Infrastructure.Invoices;
using QuadeRa.Infrastructure.Paths;
using QuadeRa.Infrastructure.Payments;
using QuadeRa.Infrastructure.Persistence;
using QuadeRa.Infrastructure.Products;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace QuadeRa.Infrastructure;

public static class DependencyInjection
{
    public static IServiceCollection AddInfrastructure(this IServiceCollection services)
    {
        services.AddLogging();
        // Singleton, so every context and service reads the same database path.
        services.AddSingleton<IAppPathService>(_ => new AppPathService());
        // The options lambda reads the path from the path service each time options are built and
        // attaches a SqliteUpperInterceptor to the context.
        services.AddDbContext<InvoiceDbContext>((provider, options) =>
            options.UseSqlite($"Data Source={provider.GetRequiredService<IAppPathService>().DatabasePath}").AddInterceptors(new SqliteUpperInterceptor()));
        services.AddScoped<IDatabaseInitializer, DatabaseInitializer>();
        services.AddScoped<IConfigurationService, ConfigurationService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<IProductServiceCatalog, ProductServiceCatalog>();
        services.AddScoped<IInvoiceDraftService, InvoiceDraftService>();
        services.AddScoped<IInvoiceIssueService, InvoiceIssueService>();
        services.AddScoped<IInvoiceCorrectionService, InvoiceCorrectionService>();
        services.AddScoped<IInvoiceRegisterService, InvoiceRegisterService>();
        services.AddScoped<IInvoicePdfService, InvoicePdfService>();
        services.AddScoped<ICustomerPaymentService, CustomerPaymentService>();
        services.AddScoped<IBackupService, BackupService>();
        // Singleton, so one HttpClient serves the whole app; the container disposes it at shutdown
        // because the provider implements IDisposable.
        services.AddSingleton<ICompanyLookupProvider, MfWhiteListLookupProvider>();
        // Resolves every registered ICompanyLookupProvider once. A provider added for another
        // country must not be scoped, since a singleton cannot take scoped dependencies.
        services.AddSingleton<ICompanyLookupService, CompanyLookupService>();
        // Scoped to match the scoped IConfigurationService it reads and writes through.
        services.AddScoped<IGusCredentialStore, GusCredentialStore>();
        services.AddScoped<ILogoStorageService, LogoStorageService>();
        return services;
    }
}
