/*
 * Runs the modal dialogs of the invoice page: saving the issued invoice as a PDF through a scoped
 * IInvoicePdfService, picking a saved draft or a catalog product from a single-selection list,
 * showing the post-issue summary with PDF actions, showing plain messages, and a form that builds
 * a new ProductService entity. Each dialog is a ContentDialog on the page's XamlRoot and is
 * awaited, so each method continues only after the user closes it. Results come back as returned
 * objects, or null on cancel. SavePdfAsAsync also records _lastPdfPath, and PickDraftAsync sets
 * _contentDialogOpen while its dialog is shown.
 */
#pragma warning disable CS8602, CS0162

using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Documents;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.ApplicationModel.DataTransfer;
using QuadeRa.Application.Invoices;
using QuadeRa.Domain.Enums;
using QuadeRa.Infrastructure.Persistence;
using WinRT.Interop;
using QuadeRa.Application.Products;
using QuadeRa.Domain.Entities;
using QuadeRa.Application.Configuration;
using System.Text.Json;
using System.Threading.Tasks;

namespace RenveDex;

public sealed partial class MainPage
{
    private async Task SavePdfAsAsync()
    {
        // The suggested name is the displayed invoice number with slashes and spaces turned into
        // hyphens, so "A 7/B" becomes "A-7-B".
        var picker = new FileSavePicker
        {
            SuggestedFileName = DisplayInvoiceNumber(_invoice.InvoiceNumber).Replace("/", "-").Replace(" ", "-")
        };
        picker.FileTypeChoices.Add("PDF", new List<string> { ".pdf" });

        // A desktop WinUI picker must be tied to the owner window handle before it is shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));

        var file = await picker.PickSaveFileAsync();

        // A null file means the user cancelled, so no PDF is generated and the status is left
        // unchanged.
        if (file is null)
            return;

        // The scope and the service taken from it are disposed when the method returns, after
        // GenerateAsync has completed.
        using var scope = Scope();

        var service = scope.ServiceProvider.GetRequiredService<IInvoicePdfService>();

        var result = await service.GenerateAsync(_invoice.Id, file.Path);

        // The field keeps the path reported by the service, not file.Path.
        _lastPdfPath = result.FilePath;
        ShowStatus($"PDF zapisany jako: {result.FilePath}");
    }

    /// <summary>
    /// Returns the chosen draft, or null on cancel. With no drafts it shows a message and returns
    /// null without opening the list.
    /// </summary>
    private async Task<DraftOption?> PickDraftAsync(IReadOnlyList<DraftOption> drafts)
    {
        if (drafts.Count == 0)
        {
            await ShowMessageAsync("Otwórz", "Brak zapisanych faktur roboczych.");
            return null;
        }

        ListView list = new()
        {
            MinWidth = 680,
            MinHeight = 360,
            SelectionMode = ListViewSelectionMode.Single
        };

        foreach (DraftOption draft in drafts)
        {
            list.Items.Add(CreateDraftListItem(draft));
        }

        ContentDialog dialog = new()
        {
            Title = "Otwórz draft",
            Content = list,
            PrimaryButtonText = "Otwórz",
            CloseButtonText = "Anuluj",
            XamlRoot = XamlRoot,
            IsPrimaryButtonEnabled = false
        };

        // The Open button stays disabled until the selection is a ListViewItem.
        list.SelectionChanged += (_, _) => dialog.IsPrimaryButtonEnabled = list.SelectedItem is ListViewItem;

        list.DoubleTapped += (_, _) =>
        {
            if (list.SelectedItem is not ListViewItem item)
                return;

            // A double-tap stores the draft in dialog.Tag and hides the dialog. ShowAsync then
            // returns a non-primary result, which is why the Tag check below comes before the
            // result check.
            dialog.Tag = item.Tag;
            dialog.Hide();
        };

        // The flag is true only while this dialog is awaited.
        _contentDialogOpen = true;

        var result = await dialog.ShowAsync();

        _contentDialogOpen = false;

        if (dialog.Tag is DraftOption selectedFromDoubleTap)
        {
            return selectedFromDoubleTap;
        }

        // Cancel, or a selection that is not a ListViewItem, yields null. The Tag is then read
        // with "as", so a Tag of another type also yields null.
        if (result != ContentDialogResult.Primary || list.SelectedItem is not ListViewItem selectedItem)
        {
            return null;
        }

        return selectedItem.Tag as DraftOption;
    }

    /// <summary>
    /// Shown after an invoice or correction is issued. The action buttons are built by
    /// DialogActionButton from the page's PDF, print and share methods, and the dialog title
    /// depends on the document type.
    /// </summary>
    private async Task ShowSuccessAsync()
    {
        StackPanel panel = new()
        {
            Spacing = 12,
            MinWidth = 520
        };

        panel.Children.Add(new TextBlock
        {
            Text = $"Numer: {DisplayInvoiceNumber(_invoice.InvoiceNumber)}",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold
        });

        if (_invoice.DocumentType == InvoiceDocumentType.Correction)
        {
            // A correction with no original number passes an empty string to DisplayInvoiceNumber.
            panel.Children.Add(new TextBlock
            {
                Text = $"Korekta do: {DisplayInvoiceNumber(_invoice.OriginalInvoiceNumber ?? string.Empty)}"
            });
        }

        panel.Children.Add(new TextBlock
        {
            Text = "Dokument jest wystawiony i zablokowany do edycji."
        });

        StackPanel actionsPanel = ButtonRow(
            DialogActionButton("Zapisz PDF", SavePdfAsAsync),
            DialogActionButton("Drukuj", PrintAsync),
            DialogActionButton("Udostępnij PDF", SharePdfAsync));
        panel.Children.Add(actionsPanel);

        await new ContentDialog
        {
            Title = _invoice.DocumentType == InvoiceDocumentType.Correction ? "✓ Korekta wystawiona" : "✓ Faktura wystawiona",
            Content = panel,
            CloseButtonText = "Zamknij",
            XamlRoot = XamlRoot,
            MinWidth = 600
        }.ShowAsync();
    }

    /// <summary>
    /// A single OK button. It is used for empty lists and for validation messages.
    /// </summary>
    private async Task ShowMessageAsync(string title, string message)
    {
        await new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = XamlRoot
        }.ShowAsync();
    }

    /// <summary>
    /// The folder is opened only when the user presses the primary button, and only after this
    /// dialog has closed.
    /// </summary>
    private async Task ShowPdfResultAsync(string message)
    {
        StackPanel panel = new()
        {
            Spacing = 10
        };

        panel.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap
        });

        var result = await new ContentDialog
        {
            Title = "PDF",
            Content = panel,
            PrimaryButtonText = "Otwórz folder",
            CloseButtonText = "OK",
            XamlRoot = XamlRoot
        }.ShowAsync();

        if (result == ContentDialogResult.Primary)
        {
            await OpenPdfFolderAsync();
        }
    }

    /// <summary>
    /// Builds a new active ProductService from the form without saving it. It returns null on
    /// cancel or when the name is blank.
    /// </summary>
    private async Task<ProductService?> EditProductAsync()
    {
        TextBox nameBox = DialogTextBox("Nazwa");
        TextBox descriptionBox = DialogTextBox("Opis", true);
        TextBox unitBox = DialogTextBox("Jednostka");
        unitBox.Text = "szt.";

        TextBox priceBox = DialogTextBox("Cena domyślna");
        priceBox.Text = "0,00";
        TextBlock priceError = new()
        {
            Text = "Podaj poprawną cenę.",
            Foreground = new SolidColorBrush(Colors.Firebrick),
            Visibility = Visibility.Collapsed,
            FontSize = 12
        };

        ComboBox currencyBox = new()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedIndex = 0
        };

        foreach (string currency in CurrencyCatalog.Common)
        {
            currencyBox.Items.Add(currency);
        }

        Grid grid = ProductEditorGrid();
        AddFull(grid, 0, "Nazwa", nameBox);
        AddFull(grid, 1, "Opis", descriptionBox);

        StackPanel pricePanel = new()
        {
            Spacing = 4
        };
        pricePanel.Children.Add(priceBox);
        pricePanel.Children.Add(priceError);
        AddPair(grid, 2, "Jednostka", unitBox, "Cena domyślna", pricePanel);

        AddFull(grid, 3, "Waluta", currencyBox);

        ContentDialog dialog = new()
        {
            Title = "Nowa usługa",
            Content = grid,
            PrimaryButtonText = "Zapisz",
            CloseButtonText = "Anuluj",
            XamlRoot = XamlRoot,
            MinWidth = 620,
            MaxWidth = 700
        };

        // Price is validated while the dialog is still open. Setting e.Cancel keeps the dialog up
        // and shows the error. Any exception is treated the same as an invalid price.
        dialog.PrimaryButtonClick += (_, e) =>
        {
            try
            {
                bool valid = TryParseDecimal(priceBox.Text, out var _);
                priceError.Visibility = valid ? Visibility.Collapsed : Visibility.Visible;

                if (!valid)
                {
                    e.Cancel = true;
                }
            }
            catch
            {
                priceError.Visibility = Visibility.Visible;
                e.Cancel = true;
            }
        };

        var result = await dialog.ShowAsync();

        if (result != ContentDialogResult.Primary)
            return null;

        // The name is checked only after the dialog has closed. A blank name shows a message and
        // returns null, and the values already entered are not kept.
        if (string.IsNullOrWhiteSpace(nameBox.Text))
        {
            await ShowMessageAsync("Produkt", "Nazwa jest wymagana.");
            return null;
        }

        // The click handler let the dialog close only on a successful parse, so the return value
        // is ignored here.
        TryParseDecimal(priceBox.Text, out decimal price);

        // A blank unit falls back to "szt.", and the description goes through EmptyNull. With no
        // selected currency the code falls back to "PLN".
        return new ProductService
        {
            Name = nameBox.Text.Trim(),
            Description = EmptyNull(descriptionBox.Text),
            DefaultUnit = string.IsNullOrWhiteSpace(unitBox.Text) ? "szt." : unitBox.Text.Trim(),
            DefaultUnitPrice = price,
            DefaultCurrencyCode = currencyBox.SelectedItem?.ToString() ?? "PLN",
            IsActive = true
        };
    }

    /// <summary>
    /// Unlike the draft picker, the Add button is always enabled, and a double-tap has no effect.
    /// Pressing Add with nothing selected returns null.
    /// </summary>
    private async Task<ProductOption?> PickProductAsync(IReadOnlyList<ProductOption> products)
    {
        if (products.Count == 0)
        {
            await ShowMessageAsync("Produkty", "Brak produktów. Dodaj usługę z ekranu Produkty albo utwórz nową pozycję ręcznie.");
            return null;
        }

        ListView list = new()
        {
            MinWidth = 680,
            MinHeight = 360,
            SelectionMode = ListViewSelectionMode.Single
        };

        foreach (ProductOption product in products)
        {
            list.Items.Add(new ListViewItem
            {
                Content = product.DisplayName,
                Tag = product
            });
        }

        ContentDialog dialog = new()
        {
            Title = "Usługi / produkty",
            Content = list,
            PrimaryButtonText = "Dodaj",
            CloseButtonText = "Anuluj",
            XamlRoot = XamlRoot
        };

        var result = await dialog.ShowAsync();
        return result == ContentDialogResult.Primary && list.SelectedItem is ListViewItem item
            ? item.Tag as ProductOption
            : null;
    }
}
#pragma warning restore CS8602, CS0162
