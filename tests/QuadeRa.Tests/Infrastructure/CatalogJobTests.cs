/*
 * End-to-end tests of the customer and product catalogs through their services on a started test
 * application. Saving normalises and validates input, and search matches text in several fields
 * regardless of case, Polish letters included. Deactivated entries drop out of search unless
 * inactive ones are asked for. Each test saves in one RunAsync call and reads back in another.
 */
using QuadeRa.Application.Customers;
using QuadeRa.Application.Invoices;
using QuadeRa.Application.Products;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;

namespace QuadeRa.Tests.Infrastructure;

public sealed class CatalogJobTests
{
    [Fact]
    public async Task Customers_are_validated_searched_and_deactivated()
    {
        using var app = await TestApp.StartAsync();
        var company = await app.CustomerAsync("Kowalski Budownictwo", "PL 526-000-12-46");
        await app.RunAsync<ICustomerService>(async customers =>
        {
            // Saved with a padded name and a lower-case country; both read back normalised below.
            await customers.SaveAsync(new Customer { Type = CustomerType.PrivatePerson, Name = " Anna Nowak ", Address = "ul. Polna 2", PostalCode = "00-950", City = "Warszawa", CountryCode = "pl", Email = "anna@example.com" });
            // A wrong NIP check digit is refused with its own message, and an email without a
            // dotted domain is refused too.
            var badNip = await Assert.ThrowsAsync<InvalidOperationException>(() => customers.SaveAsync(new Customer { Name = "X", Address = "a", PostalCode = "b", City = "c", TaxIdentifier = "5260001247" }));
            Assert.Equal("NIP ma niepoprawny format lub sumę kontrolną.", badNip.Message);
            await Assert.ThrowsAsync<InvalidOperationException>(() => customers.SaveAsync(new Customer { Name = "X", Address = "a", PostalCode = "b", City = "c", Email = "x@y" }));
        });

        await app.RunAsync<ICustomerService>(async customers =>
        {
            // The NIP saved with a PL prefix and dashes reads back as bare digits.
            Assert.Equal("5260001246", (await customers.GetAsync(company.Id))!.TaxIdentifier);
            // An empty search lists all active customers sorted by name.
            Assert.Equal(["Anna Nowak", "Kowalski Budownictwo"], (await customers.SearchAsync(new CustomerSearchOptions())).Select(x => x.Name));
            // A digit fragment matches the stored NIP, and a lower-case word matches the city.
            Assert.Equal("Kowalski Budownictwo", Assert.Single(await customers.SearchAsync(new CustomerSearchOptions("526000"))).Name);
            var anna = Assert.Single(await customers.SearchAsync(new CustomerSearchOptions("warszawa")));
            Assert.Equal(("PL", CustomerType.PrivatePerson), (anna.CountryCode, anna.Type));

            // A deactivated customer drops out of search and returns only with IncludeInactive,
            // marked inactive.
            await customers.SetActiveAsync(anna.Id, false);
            Assert.Empty(await customers.SearchAsync(new CustomerSearchOptions("anna")));
            Assert.False(Assert.Single(await customers.SearchAsync(new CustomerSearchOptions("anna", IncludeInactive: true))).IsActive);
        });
    }

    [Fact]
    public async Task Products_are_validated_searched_and_deactivated()
    {
        using var app = await TestApp.StartAsync();
        await app.RunAsync<IProductServiceCatalog>(async catalog =>
        {
            // All four problems come in one exception, with the messages joined by spaces in the
            // order name, unit, currency, price.
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => catalog.SaveAsync(new ProductService { Name = " ", DefaultUnit = "", DefaultCurrencyCode = "ZŁ", DefaultUnitPrice = -1 }));
            Assert.Equal("Nazwa usługi jest wymagana. Jednostka jest wymagana. Waluta musi mieć kod ISO 4217. Cena nie może być ujemna.", refused.Message);
            // The name is trimmed, a blank description becomes null and the currency is
            // upper-cased, as read back below.
            await catalog.SaveAsync(new ProductService { Name = " Projekt okna ", Description = " ", DefaultUnit = "szt.", DefaultUnitPrice = 1500, DefaultCurrencyCode = "eur", VatRate = "23%" });
            await catalog.SaveAsync(new ProductService { Name = "Montaż", DefaultUnit = "godz.", DefaultUnitPrice = 120 });
        });

        await app.RunAsync<IProductServiceCatalog>(async catalog =>
        {
            var found = Assert.Single(await catalog.SearchAsync(new ProductSearchOptions("okna")));
            Assert.Equal(("Projekt okna", null, "EUR", "23%"), (found.Name, found.Description, found.DefaultCurrencyCode, found.VatRate));
            // Search also looks at the unit, in any case: GODZ finds the item whose unit is godz.
            Assert.Equal("Montaż", Assert.Single(await catalog.SearchAsync(new ProductSearchOptions("GODZ"))).Name);

            await catalog.SetActiveAsync(found.Id, false);
            Assert.Equal(["Montaż"], (await catalog.SearchAsync(new ProductSearchOptions())).Select(x => x.Name));
            // Two products exist, and IncludeInactive brings the deactivated one back.
            Assert.Equal(2, (await catalog.SearchAsync(new ProductSearchOptions(IncludeInactive: true))).Count);
        });
    }

    [Fact]
    public async Task Customer_register_and_product_searches_match_polish_letters_in_any_case()
    {
        using var app = await TestApp.StartAsync();
        // The customer of this invoice is the one that the Polish-letter queries below must find.
        var invoice = await app.IssuedInvoiceAsync(("Okno", 1, 100));

        var customer = Assert.Single(await app.RunAsync<ICustomerService, IReadOnlyList<CustomerListItem>>(x => x.SearchAsync(new CustomerSearchOptions("łódź"))));
        Assert.Equal(invoice.CustomerId, customer.Id);
        // The register search takes upper-case Polish letters, so case folding must cover letters
        // such as Ż and Ł, not only ASCII.
        var listed = Assert.Single(await app.RunAsync<IInvoiceRegisterService, IReadOnlyList<InvoiceRegisterItem>>(x => x.SearchAsync(new InvoiceRegisterFilter(Text: "ŻABKA ŁÓDŹ"))));
        Assert.Equal(invoice.Id, listed.Id);
        // MONTAŻ finds Montaż only if Ż is folded to ż.
        await app.RunAsync<IProductServiceCatalog>(x => x.SaveAsync(new ProductService { Name = "Montaż", DefaultUnit = "godz." }));
        Assert.Single(await app.RunAsync<IProductServiceCatalog, IReadOnlyList<ProductListItem>>(x => x.SearchAsync(new ProductSearchOptions("MONTAŻ"))));
    }
}
