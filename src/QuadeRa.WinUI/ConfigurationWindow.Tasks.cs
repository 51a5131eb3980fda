/*
 * Runs the configuration window's longer async actions: opening the website, deleting a payment
 * account with a deactivation fallback, rendering a sample invoice PDF as a preview image, and
 * restoring a backup from a zip file. Each action that needs application services creates its own
 * dependency-injection scope, resolves a service from it and disposes the scope when the method
 * ends. After a change, the stored state is read back, through GetPaymentAccountsAsync or
 * LoadAsync, so that the window's fields and controls reflect it.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using QuadeRa.Application.Backup;
using QuadeRa.Application.Configuration;
using QuadeRa.Application.Invoices;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;
using System.Linq;
using System.IO;
using WinRT.Interop;

namespace RenveDex;

public sealed partial class ConfigurationWindow : Window
{
    private async Task OpenWebsiteAsync()
    {
        // A false launch result is reported as a warning in the feedback bar.
        if (!await Launcher.LaunchUriAsync(new Uri(WebsiteUrl)))
        {
            Feedback("Nie udało się otworzyć strony internetowej.", InfoBarSeverity.Warning);
        }
    }

    private async Task DeleteAccountAsync()
    {
        // Nothing happens unless the selected row's Tag holds a PaymentAccount.
        if (_accountsList.SelectedItem is not ListViewItem item || item.Tag is not PaymentAccount account)
        {
            return;
        }

        var confirm = await new ContentDialog
        {
            Title = "Usuń rachunek",
            Content = "Usunąć wybrany rachunek? Wystawione faktury zachowują snapshot danych płatności.",
            PrimaryButtonText = "Usuń",
            CloseButtonText = "Anuluj",
            XamlRoot = Content.XamlRoot
        }.ShowAsync();
        if (confirm != ContentDialogResult.Primary)
        {
            return;
        }

        // The scope lives until the method returns, so the same service instance is reused by the
        // deactivation path in the catch block.
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IConfigurationService>();
        try
        {
            await service.RemovePaymentAccountAsync(account.Id);
            // The list is re-read after the change so _accounts matches stored data before
            // RefreshAccounts redraws the list.
            var accounts = await service.GetPaymentAccountsAsync();
            _accounts = accounts.ToList();
            RefreshAccounts();
            Saved("Rachunek usunięty");
        }
        catch (InvalidOperationException ex)
        {
            var deactivate = await new ContentDialog
            {
                Title = "Nie można usunąć rachunku",
                Content = ex.Message,
                PrimaryButtonText = "Dezaktywuj",
                CloseButtonText = "Anuluj",
                XamlRoot = Content.XamlRoot
            }.ShowAsync();
            if (deactivate == ContentDialogResult.Primary)
            {
                await service.DeletePaymentAccountAsync(account.Id);
                var accounts = await service.GetPaymentAccountsAsync();
                _accounts = accounts.ToList();
                RefreshAccounts();
                Saved("Rachunek dezaktywowany");
            }
        }
    }

    private async Task LoadAppearancePreviewAsync()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            // The sample invoice is written to a file, and its path is then opened as a
            // PdfDocument.
            var pdf = await scope.ServiceProvider.GetRequiredService<IInvoicePdfService>().GenerateSampleAsync(null);
            var file = await StorageFile.GetFileFromPathAsync(pdf.FilePath);
            var document = await PdfDocument.LoadFromFileAsync(file);
            using var stream = new InMemoryRandomAccessStream();
            // Only the first page is rendered into the preview.
            using var page = document.GetPage(0);
            await page.RenderToStreamAsync(stream);
            // Rendering leaves the stream positioned at its end, so it is rewound before the
            // bitmap reads it.
            stream.Seek(0);
            var bitmap = new BitmapImage();
            await bitmap.SetSourceAsync(stream);
            _appearancePreviewImage.Source = bitmap;
        }
        catch (Exception ex)
        {
            // Any failure replaces the preview host's whole child, which removes the image element
            // from it and shows the exception message under a heading.
            _appearancePreview.Child = new StackPanel
            {
                Spacing = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new SymbolIcon
                    {
                        Symbol = Symbol.Preview,
                        Width = 28,
                        Height = 28,
                        Opacity = 0.72
                    },
                    new TextBlock
                    {
                        Text = "Nie udało się wygenerować podglądu PDF.",
                        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                        TextAlignment = TextAlignment.Center,
                        TextWrapping = TextWrapping.Wrap
                    },
                    new TextBlock
                    {
                        Text = ex.Message,
                        Opacity = 0.72,
                        TextAlignment = TextAlignment.Center,
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            };
        }
    }

    private async Task RestoreBackupAsync()
    {
        var fileOpenPicker = new FileOpenPicker
        {
            FileTypeFilter = { ".zip" }
        };
        // In a desktop WinUI app, the picker must be tied to this window's handle before it can be
        // shown.
        InitializeWithWindow.Initialize(fileOpenPicker, WindowNative.GetWindowHandle(this));
        var file = await fileOpenPicker.PickSingleFileAsync();
        // A null file means the picker was cancelled.
        if (file == null)
        {
            return;
        }

        var confirm = await new ContentDialog
        {
            Title = "Przywróć kopię",
            Content = "Przed przywróceniem zostanie utworzona kopia bezpieczeństwa aktualnych danych.",
            PrimaryButtonText = "Przywróć",
            CloseButtonText = "Anuluj",
            XamlRoot = Content.XamlRoot
        }.ShowAsync();
        if (confirm != ContentDialogResult.Primary)
        {
            return;
        }

        using var scope = _scopeFactory.CreateScope();
        try
        {
            // Only InvalidOperationException is turned into an error message; other exceptions
            // propagate to the caller.
            await scope.ServiceProvider.GetRequiredService<IBackupService>().RestoreAsync(file.Path);
        }
        catch (InvalidOperationException ex)
        {
            Feedback(ex.Message, InfoBarSeverity.Error);
            return;
        }
        // Reached only after a successful restore; everything is reloaded so the window shows the
        // restored data.
        await LoadAsync();
        Saved("Przywrócono kopię");
    }
}
