/*
 * Registers the invoice validation service in the dependency container with one instance per
 * scope, and returns the same collection so calls can be chained.
 */
using QuadeRa.Application.Validation;
using Microsoft.Extensions.DependencyInjection;

namespace QuadeRa.Application;

public static class DependencyInjection
{
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        services.AddScoped<IInvoiceValidationService, InvoiceValidationService>();
        return services;
    }
}
