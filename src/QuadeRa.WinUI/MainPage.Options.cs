/*
 * Builds combo-box option records whose display text is formatted from product, payment method,
 * payment account and draft invoice data. It also fills the customer form from a company lookup by
 * NIP or REGON. The lookup handler reads the selected country and identifiers from the form and
 * resolves the lookup service from a scope. It shows the found data for confirmation and, if
 * accepted, copies non-blank fields into the form and updates shared lookup-state fields.
 */
using QuadeRa.Application.CompanyLookup;
using QuadeRa.Application.Configuration;
using QuadeRa.Application.Customers;
using QuadeRa.Application.Invoices;
using QuadeRa.Application.Products;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Windows.Graphics;

namespace RenveDex;

public sealed partial class MainPage
{
    private sealed partial record CustomerOption;
    private sealed record ProductOption(Guid Id, string DisplayName)
    {
        /// <summary>
        /// Display text is name, price with two decimals, then currency code, e.g. "Pen · 2.50 PLN"
        /// (separators depend on current culture).
        /// </summary>
        public static ProductOption From(ProductListItem item) => new(
            item.Id,
            $"{item.Name} · {item.DefaultUnitPrice:N2} {item.DefaultCurrencyCode}");
    }
    private sealed record PaymentMethodOption(Guid Id, PaymentMethodType Type, string DisplayName, bool IsDefault)
    {
        /// <summary>
        /// The display name comes from the method type alone, so two methods of the same type show
        /// the same text.
        /// </summary>
        public static PaymentMethodOption From(PaymentMethod item) => new(item.Id, item.Type, PaymentMethodName(item.Type), item.IsDefault);
    }
    private sealed record PaymentAccountOption(Guid Id, PaymentAccountType Type, string DisplayName, string CurrencyCode, bool IsDefault)
    {
        /// <summary>
        /// Currency is kept as its own field beside the composed display text.
        /// </summary>
        public static PaymentAccountOption From(PaymentAccount item) => new(item.Id, item.Type, PaymentAccountDisplay(item), item.CurrencyCode, item.IsDefault);
    }
    private sealed record DraftOption(Guid Id, string InvoiceNumber, string CustomerName, string DateText, string TotalText)
    {
        /// <summary>
        /// A draft without a customer gets a fixed placeholder name; the date is day.month.year and
        /// the total has two decimals.
        /// </summary>
        public static DraftOption From(InvoiceDraftListItem item) => new(
            item.Id,
            item.InvoiceNumber,
            item.CustomerName ?? "bez odbiorcy",
            item.IssueDate.ToString("dd.MM.yyyy"),
            $"{item.Total:N2} {item.CurrencyCode}");
    }
    private async Task FetchGusCustomerDataAsync()
    {
        // With no country selected, the first catalog entry is used.
        var selectedCountry = CustomerCountryBox.SelectedItem as CountryOption
            ?? CountryCatalog.All[0];
        var nip = EmptyNull(CustomerTaxBox.Text);
        var regon = EmptyNull(CustomerRegonBox.Text);
        // At least one identifier is required; otherwise the service is never called.
        if (string.IsNullOrWhiteSpace(nip) && string.IsNullOrWhiteSpace(regon))
        {
            await ShowMessageAsync("Pobierz dane firmy", "Podaj NIP lub REGON.");
            return;
        }

        // The scope is disposed when the method ends, after the lookup and the dialog.
        using var scope = Scope();
        var result = await scope.ServiceProvider.GetRequiredService<ICompanyLookupService>().LookupAsync(
                        new CompanyLookupRequest(selectedCountry.Code, nip, regon));
        // Any status other than Found shows the service message, or a fixed text when it is null.
        if (result.Status != CompanyLookupStatus.Found)
        {
            await ShowMessageAsync("Pobierz dane firmy", result.Message ?? "Nie znaleziono danych firmy.");
            return;
        }

        // Blank or null lines are dropped; postal code and city are trimmed together, so a null
        // postal code with city "Kraków" yields "Kraków" without a leading space.
        var profile = string.Join(Environment.NewLine, new[]
        {
            result.Name,
            result.TaxIdentifier is null ? null : $"NIP: {result.TaxIdentifier}",
            result.RegistrationNumber is null ? null : $"REGON: {result.RegistrationNumber}",
            string.IsNullOrWhiteSpace(result.Address) ? null : $"Adres: {result.Address}",
            string.IsNullOrWhiteSpace(result.PostalCode) && string.IsNullOrWhiteSpace(result.City)
                ? null
                : $"{result.PostalCode} {result.City}".Trim(),
            result.Message is null ? null : $"Status VAT: {result.Message}",
        }.Where(x => !string.IsNullOrWhiteSpace(x)));
        var answer = await new ContentDialog
        {
            Title = "Znalezione dane firmy",
            Content = profile,
            PrimaryButtonText = "Zastosuj dane",
            CloseButtonText = "Anuluj",
            XamlRoot = XamlRoot,
            MinWidth = 560,
        }.ShowAsync();
        // Only the primary button applies the data; closing or cancelling leaves the form
        // unchanged.
        if (answer != ContentDialogResult.Primary) return;

        // Only non-blank results overwrite a box, so values the user already typed survive missing
        // fields.
        if (!string.IsNullOrWhiteSpace(result.Name)) CustomerNameBox.Text = result.Name;
        if (!string.IsNullOrWhiteSpace(result.Address)) CustomerAddressBox.Text = result.Address;
        if (!string.IsNullOrWhiteSpace(result.PostalCode)) CustomerPostalBox.Text = result.PostalCode;
        if (!string.IsNullOrWhiteSpace(result.City)) CustomerCityBox.Text = result.City;
        if (!string.IsNullOrWhiteSpace(result.TaxIdentifier)) CustomerTaxBox.Text = result.TaxIdentifier;
        if (!string.IsNullOrWhiteSpace(result.RegistrationNumber)) CustomerRegonBox.Text = result.RegistrationNumber;
        _customerLookupSource = CompanyLookupSource.PolishMinistryOfFinance;
        _mfCountryMismatchAccepted = false;
        // Falls back to "PL" when no country is selected.
        _lastCustomerCountryCode = (CustomerCountryBox.SelectedItem as CountryOption)?.Code ?? "PL";
        // Runs only after all boxes are updated.
        ApplyCustomerSnapshotFromUi();
        // The button content is swapped for an accept icon and label.
        var fetchedPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        fetchedPanel.Children.Add(new SymbolIcon { Symbol = Symbol.Accept });
        fetchedPanel.Children.Add(new TextBlock { Text = "Dane pobrane" });
        GusButton.Content = fetchedPanel;
    }
}
