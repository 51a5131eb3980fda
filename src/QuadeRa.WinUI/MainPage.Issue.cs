/*
 * Handles the invoice page's product-line adding, document issuing and customer-country changes.
 * Adding a product reconciles its default currency with the invoice's currency through dialogs
 * before the row is added. Issuing copies the UI into _invoice, checks country consistency and
 * validation, asks for confirmation, then saves, issues and renders a PDF in one service scope.
 * The country handler and the issue check share _customerLookupSource, _lastCustomerCountryCode
 * and _mfCountryMismatchAccepted, so data looked up in the Ministry of Finance registry is not
 * paired silently with a non-PL country.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using QuadeRa.Application.Configuration;
using QuadeRa.Application.Invoices;
using QuadeRa.Domain.Entities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RenveDex;

public sealed partial class MainPage : Page
{
    private async Task AddProductLineAsync(ProductService product)
    {
        var currency = _invoice.CurrencyCode;
        // The match ignores case, so "pln" and "PLN" count as the same currency and no dialog is
        // shown.
        if (!string.Equals(product.DefaultCurrencyCode, currency, StringComparison.OrdinalIgnoreCase))
        {
            var currencyDialog = new ContentDialog
            {
                Title = "Waluta produktu",
                Content = $"Usługa ma cenę {product.DefaultUnitPrice:N2} {product.DefaultCurrencyCode},\na faktura jest w {currency}.",
                PrimaryButtonText = $"Zmień fakturę na {product.DefaultCurrencyCode}",
                SecondaryButtonText = $"Wpisz cenę w {currency}",
                CloseButtonText = "Anuluj",
                XamlRoot = XamlRoot,
                MinWidth = 560
            };
            var choice = await currencyDialog.ShowAsync();
            // None means Anuluj was pressed or the dialog was dismissed, so no row is added.
            if (choice == ContentDialogResult.None)
                return;

            if (choice == ContentDialogResult.Primary)
            {
                // An empty invoice switches currency without a second question; existing lines
                // need explicit consent.
                if (_lines.Count > 0)
                {
                    var changeDialog = new ContentDialog
                    {
                        Title = "Waluta",
                        Content = "Faktura ma już pozycje. Zmienić walutę całej faktury?",
                        PrimaryButtonText = "Zmień",
                        CloseButtonText = "Anuluj",
                        XamlRoot = XamlRoot
                    };
                    if (await changeDialog.ShowAsync() != ContentDialogResult.Primary)
                        return;
                }

                _invoice.CurrencyCode = product.DefaultCurrencyCode;
                CurrencyBox.SelectedItem = product.DefaultCurrencyCode;
                // Updating the local too makes the check before the price reset see equal
                // currencies, so the product price is kept.
                currency = product.DefaultCurrencyCode;
            }
        }

        var row = InvoiceLineRow.FromItem(product.CreateInvoiceItem(1m));
        row.CurrencyCode = currency;
        // The currencies still differ only when the user chose to type the price. For example, a
        // 100 EUR service on a PLN invoice gives a PLN row priced "0,00", not 100.
        if (!string.Equals(product.DefaultCurrencyCode, currency, StringComparison.OrdinalIgnoreCase))
            row.UnitPriceText = "0,00";

        AddLineRow(row);
        // A new line clears earlier item errors and hides the validation bar.
        ClearItemsValidationState();
        ValidationBar.IsOpen = false;
        RefreshPaymentSummaryAsync(null);
    }

    private async Task IssueDocumentAsync()
    {
        // The sync runs first so the country check and validation read current UI values, not
        // stale invoice data.
        SyncUiToInvoice();
        if (!await ConfirmMfCountryConsistencyAsync())
            return;

        var issues = GetValidationIssues();
        if (issues.Count > 0)
        {
            ShowStatus(string.Join(Environment.NewLine, issues));
            return;
        }

        var confirm = new ContentDialog
        {
            Title = "Wystaw dokument",
            Content = "Nadać finalny numer i zablokować dokument do edycji?",
            PrimaryButtonText = "Wystaw",
            CloseButtonText = "Anuluj",
            XamlRoot = XamlRoot
        };
        // Anything but Wystaw leaves the document unsaved and unnumbered.
        if (await confirm.ShowAsync() != ContentDialogResult.Primary)
            return;

        // All three services come from one scope, disposed when the method ends.
        using var scope = Scope();
        // The draft is saved first, so the issue and PDF steps, which take only the Id, see the
        // current edits.
        _invoice = await scope.ServiceProvider.GetRequiredService<IInvoiceDraftService>().SaveDraftAsync(_invoice);
        _invoice = await scope.ServiceProvider.GetRequiredService<IInvoiceIssueService>().IssueAsync(_invoice.Id);
        var pdf = await scope.ServiceProvider.GetRequiredService<IInvoicePdfService>().GenerateAsync(_invoice.Id, null);

        // The UI is reloaded from the issued invoice so it shows the assigned number and state.
        LoadInvoiceToUi();
        _lastPdfPath = pdf.FilePath;
        LastSaveText.Text = $"Wystawiono: {DateTime.Now:HH:mm}";
        UpdateDocumentState();
        ShowStatus($"Dokument wystawiony: {_invoice.InvoiceNumber}");
        await ShowSuccessAsync();
    }

    private async Task<bool> ConfirmMfCountryConsistencyAsync()
    {
        // An empty selection falls back to the first catalog entry.
        var selectedCountry = CustomerCountryBox.SelectedItem as CountryOption ?? CountryCatalog.All[0];
        // The dialog appears only for registry data with a non-PL country that has not been
        // accepted yet.
        if (_customerLookupSource != CompanyLookupSource.PolishMinistryOfFinance
            || selectedCountry.Code == "PL"
            || _mfCountryMismatchAccepted)
            return true;

        var confirmation = new ContentDialog
        {
            Title = "Potwierdź dane odbiorcy",
            Content = $"Dane tego odbiorcy zostały pobrane z polskiego rejestru\nMinisterstwa Finansów, ale kraj ustawiono na {selectedCountry.DisplayName}.\n\nCzy dane odbiorcy są poprawne?",
            PrimaryButtonText = "Tak, dane są poprawne",
            CloseButtonText = "Wróć i popraw",
            XamlRoot = XamlRoot,
            MinWidth = 560
        };
        if (await confirmation.ShowAsync() == ContentDialogResult.Primary)
        {
            // Accepting is remembered, so later issue attempts skip this question until the flag
            // is reset.
            _mfCountryMismatchAccepted = true;
            return true;
        }

        // Returning false stops issuing, and focus moves to the country box for correction.
        _ = CustomerCountryBox.Focus(FocusState.Programmatic);
        return false;
    }

    private async Task OnCustomerCountryChangedAsync()
    {
        var country = CustomerCountryBox.SelectedItem as CountryOption ?? CountryCatalog.All[0];
        // While the flag is set, a change made by code only records the code and reapplies the
        // snapshot, without prompting.
        if (_suppressCustomerCountryChange)
        {
            _lastCustomerCountryCode = country.Code;
            ApplyCustomerSnapshotFromUi();
            return;
        }

        // Only a move away from PL prompts; switching between two non-PL countries does not.
        if (_customerLookupSource == CompanyLookupSource.PolishMinistryOfFinance
            && _lastCustomerCountryCode == "PL"
            && country.Code != "PL")
        {
            var confirmation = new ContentDialog
            {
                Title = "Zmiana kraju",
                Content = "Dane odbiorcy zostały pobrane z polskiego rejestru\nMinisterstwa Finansów.\n\nZmiana kraju może spowodować niespójność danych.\nCzy na pewno zmienić kraj?",
                PrimaryButtonText = "Zmień kraj",
                CloseButtonText = "Anuluj",
                XamlRoot = XamlRoot,
                MinWidth = 520
            };
            if (await confirmation.ShowAsync() != ContentDialogResult.Primary)
            {
                // The flag is set around restoring the old selection, so if that re-enters this
                // method it takes the silent path.
                _suppressCustomerCountryChange = true;
                CustomerCountryBox.SelectedItem = CountryCatalog.All.FirstOrDefault(x => x.Code == _lastCustomerCountryCode) ?? CountryCatalog.All[0];
                _suppressCustomerCountryChange = false;
                return;
            }

            // A newly confirmed change clears the earlier acceptance, so issuing asks again.
            _mfCountryMismatchAccepted = false;
        }

        _lastCustomerCountryCode = country.Code;
        GusButton.Visibility = country.Code == "PL" ? Visibility.Visible : Visibility.Collapsed;
        ApplyCustomerSnapshotFromUi();
    }
}
