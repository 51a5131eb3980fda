/*
 * Checks a product or service's name, default unit, currency and price, and collects each failed
 * rule as a Polish message instead of stopping at the first failure.
 */
using QuadeRa.Domain.Entities;

namespace QuadeRa.Application.Products;

public static class ProductServiceValidator
{
    public static IReadOnlyList<string> Validate(ProductService product)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(product.Name)) errors.Add("Nazwa usługi jest wymagana.");
        if (string.IsNullOrWhiteSpace(product.DefaultUnit)) errors.Add("Jednostka jest wymagana.");
        if (string.IsNullOrWhiteSpace(product.DefaultCurrencyCode) || product.DefaultCurrencyCode.Trim().Length != 3)
            errors.Add("Waluta musi mieć kod ISO 4217.");
        // Zero passes, so free items are allowed; only negative prices are rejected.
        if (product.DefaultUnitPrice < 0) errors.Add("Cena nie może być ujemna.");
        return errors;
    }
}
