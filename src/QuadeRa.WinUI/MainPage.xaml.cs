/*
 * Part of the main page: declares a two-value lookup-source enum and a helper that shows a modal
 * product list and returns the chosen product only when the user confirms.
 */
using QuadeRa.Application.Invoices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Controls;
using System.Text.Json;

namespace RenveDex;

public sealed partial class MainPage : Page
{
    #region Edit Invoice

    private enum CompanyLookupSource
    {
        None,
        PolishMinistryOfFinance
    }

    private async Task<ProductOption?> PickProductFromListAsync(IReadOnlyList<ProductOption> products)
    {
        // Each row shows the product's DisplayName; the dialog uses this page's XamlRoot so it
        // opens over the page.
        var listView = new ListView
        {
            ItemsSource = products,
            DisplayMemberPath = nameof(ProductOption.DisplayName),
            MinWidth = 560,
            MinHeight = 320
        };

        var dialog = new ContentDialog
        {
            Title = "Wybierz produkt z listy",
            Content = listView,
            PrimaryButtonText = "Dodaj",
            CloseButtonText = "Anuluj",
            XamlRoot = XamlRoot
        };

        var result = await dialog.ShowAsync();
        // Returns null on cancel, and also on confirm when no row was selected, because
        // SelectedItem is then null.
        return result == ContentDialogResult.Primary
            ? listView.SelectedItem as ProductOption
            : null;
    }
    #endregion
}
