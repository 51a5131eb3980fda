/*
 * Builds the payment-account dialog, picks a company logo, opens a feedback e-mail and loads the
 * configuration window's state. The account prompt edits the passed-in account. It copies the
 * values back only when the user presses save, and it returns that same instance, or null when the
 * dialog is closed any other way. The logo picker and the loader each open their own DI scope for
 * their services. LoadAsync fills the shared fields (_company, the sequences, _methods, _accounts)
 * before the Refresh calls that display them, and it sets _loaded only at the end.
 */
using QuadeRa.Application.Configuration;
using QuadeRa.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI.Text;
using Windows.System;
using System.Linq;
using QuadeRa.Domain.Entities;
using Windows.Foundation;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace RenveDex;

public sealed partial class ConfigurationWindow : Window
{
    private async Task<PaymentAccount?> PromptPaymentAccountAsync(PaymentAccount account, bool isEdit)
    {
        NormalizeAccountFieldsForEdit(account);

        var type = Combo("Typ", Enum.GetValues<PaymentAccountType>());
        type.SelectedItem = type.Items.Cast<PaymentAccountType>().FirstOrDefault(value => value == account.Type);
        if (type.SelectedItem is null)
            type.SelectedIndex = 0;
        // The account type can be chosen only for a new account; when editing, the combo is locked
        // to the stored type.
        type.IsEnabled = !isEdit;
        var label = Box("Nazwa rachunku *");
        label.Text = account.Label;
        var iban = Box("IBAN *");
        iban.Text = account.Iban ?? string.Empty;
        var phone = Box("Numer telefonu / alias BLIK *");
        phone.Text = account.PhoneNumber ?? string.Empty;
        var email = Box("E-mail PayPal *");
        email.Text = account.AccountEmail ?? string.Empty;
        var description = Box("Opis");
        // A missing description falls back to the label, so a new account starts with the two
        // fields equal.
        description.Text = account.Description ?? account.Label;
        var currency = Combo("Waluta *", CurrencyCatalog.Common);
        // Currency codes are matched ignoring case, so "pln" selects "PLN". An unknown or null
        // code falls back to "PLN".
        currency.SelectedItem = CurrencyCatalog.Common.FirstOrDefault(value => string.Equals(value, account.CurrencyCode, StringComparison.OrdinalIgnoreCase)) ?? "PLN";
        var def = new CheckBox { Content = "Domyślny", IsChecked = account.IsDefault };
        var active = new CheckBox { Content = "Aktywny", IsChecked = account.IsActive };
        var validation = new TextBlock { Foreground = new SolidColorBrush(Colors.Firebrick), Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap };
        // If the new text contains any character other than a letter, digit or whitespace, the
        // whole edit is cancelled. For example, pasting "PL61-1090" is rejected because of the
        // '-'.
        iban.BeforeTextChanging += (_, args) => { args.Cancel = args.NewText.Any(ch => !char.IsLetterOrDigit(ch) && !char.IsWhiteSpace(ch)); };
        // The phone number allows digits, whitespace, '+' and '-', so "+48 600-100-200" is
        // accepted and "600.100" is rejected.
        phone.BeforeTextChanging += (_, args) => { args.Cancel = args.NewText.Any(ch => !char.IsDigit(ch) && !char.IsWhiteSpace(ch) && ch != '+' && ch != '-'); };
        var fields = new StackPanel { Spacing = 12, MinWidth = 520 };
        // Rebuilds the panel from the same control instances, so text typed into a field that gets
        // hidden is kept when the type changes back. The panel is cleared first so no control is
        // added twice.
        void refreshFields()
        {
            fields.Children.Clear();
            fields.Children.Add(Info("Nazwa wyświetlana na fakturze"));
            fields.Children.Add(label);
            if (type.SelectedItem is PaymentAccountType selected)
            {
                if (selected == PaymentAccountType.Bank)
                {
                    fields.Children.Add(iban);
                }
                else if (selected == PaymentAccountType.Blik)
                {
                    fields.Children.Add(phone);
                }
                else if (selected == PaymentAccountType.PayPal)
                {
                    fields.Children.Add(email);
                }
            }
            fields.Children.Add(currency);
            fields.Children.Add(Info("Opis wyświetlany w liście rachunków"));
            fields.Children.Add(description);
            fields.Children.Add(def);
            fields.Children.Add(active);
            fields.Children.Add(validation);
        }
        type.SelectionChanged += (_, _) => refreshFields();
        refreshFields();
        // In WinUI a ContentDialog needs a XamlRoot to show, so it takes the window content's
        // root.
        var dialog = new ContentDialog { Title = "Rachunek", Content = fields, PrimaryButtonText = "Zapisz", CloseButtonText = "Anuluj", XamlRoot = Content.XamlRoot, MinWidth = 620 };
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // If no type is selected, the candidate defaults to Bank. All three identifier fields
            // are passed whatever the type is.
            var candidate = BuildPaymentAccountCandidate(
                account,
                type.SelectedItem is PaymentAccountType selectedType ? selectedType : PaymentAccountType.Bank,
                label.Text,
                iban.Text,
                phone.Text,
                email.Text,
                currency.SelectedItem?.ToString(),
                def.IsChecked == true,
                active.IsChecked == true);
            PaymentAccountValidator.Normalize(candidate);
            // Copies the normalized values back onto the caller's object field by field. The
            // description is taken straight from its box, not from the candidate.
            account.Type = candidate.Type;
            account.Label = candidate.Label;
            account.Iban = candidate.Iban;
            account.NormalizedIban = candidate.NormalizedIban;
            account.PhoneNumber = candidate.PhoneNumber;
            account.AccountEmail = candidate.AccountEmail;
            account.CurrencyCode = candidate.CurrencyCode;
            account.IsDefault = candidate.IsDefault;
            account.IsActive = candidate.IsActive;
            account.Description = Empty(description.Text);
        };
        // On save this returns the same account instance the caller passed in, already updated.
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? account : null;
    }

    private async Task PickLogoAsync()
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker { FileTypeFilter = { ".png", ".jpg", ".jpeg" } };
        // A desktop WinUI picker must be tied to the window handle before it is shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var file = await picker.PickSingleFileAsync();
        if (file == null)
            return;

        using var scope = _scopeFactory.CreateScope();
        // Stores the path returned by the storage service, not the picked file's own path. The
        // preview and the save both read _company.LogoPath afterwards.
        _company.LogoPath = await scope.ServiceProvider.GetRequiredService<ILogoStorageService>().ImportLogoAsync(file.Path);
        LoadLogoPreview();
        await SaveCompanyAsync();
    }
    private async Task SendFeedbackEmailAsync(string subject, string body, string failureMessage)
    {
        // The subject and body are percent-escaped so spaces, '&' and line breaks survive in the
        // mailto URI.
        var opened = await Launcher.LaunchUriAsync(new Uri($"mailto:{SupportEmail}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}"));
        if (!opened)
            Feedback(failureMessage, InfoBarSeverity.Warning);
    }

    private async Task LoadAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var cfg = scope.ServiceProvider.GetRequiredService<IConfigurationService>();
        var s = await cfg.GetSettingsAsync();
        _settingsCurrency.SelectedItem = s.DefaultCurrencyCode;
        // If no due-days value is stored, the setting shows 7.
        _settingsDueDays.Value = s.DefaultPaymentDueDays ?? 7;
        _settingsAskClose.IsChecked = s.AskBeforeClose;
        // If no company profile exists, a new one with country "PL" is used.
        _company = await cfg.GetCompanyProfileAsync() ?? new CompanyProfile { CountryCode = "PL" };
        LoadCompanyFields();
        _invoiceSeq = await cfg.GetInvoiceSequenceAsync(InvoiceDocumentType.Invoice);
        _proformaSeq = await cfg.GetInvoiceSequenceAsync(InvoiceDocumentType.Proforma);
        _methods = (await cfg.GetPaymentMethodsAsync()).ToList();
        _accounts = (await cfg.GetPaymentAccountsAsync()).ToList();
        await LoadBackupInfoAsync();
        await LoadAppearanceAsync(cfg);
        await LoadGusStatusAsync();
        RefreshNumbering();
        RefreshMethods();
        RefreshAccounts();
        LoadLogoPreview();
        // _loaded is set only after every load and refresh has finished.
        _loaded = true;
        // Opens the section of the selected navigation item, or "Ogólne" when nothing is selected
        // or the item has no tag.
        ShowSection((_nav.SelectedItem as NavigationViewItem)?.Tag?.ToString() ?? "Ogólne");
    }
}
