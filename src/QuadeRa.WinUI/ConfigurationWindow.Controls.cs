/*
 * Supports the configuration window: it maps section labels to navigation icons, reports the
 * application version, forwards control events to the preview and label refresh methods, and
 * filters keystrokes in account fields. Two nested helpers hold the controls of a payment account
 * editor. Each rebuilds its field panel from the selected account type and checks a candidate
 * built from the control values with PaymentAccountValidator. Only AccountDetailsControl copies
 * the normalized values back to the stored account, saves it, and then reselects it in the list.
 * InvoiceSequenceControl writes its inputs straight into the sequence and recomputes the
 * next-number preview on every change.
 */
using QuadeRa.Application.Configuration;
using QuadeRa.Application.Invoices;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Reflection;
using Windows.Foundation;

namespace RenveDex;

public sealed partial class ConfigurationWindow : Window
{
    /// <summary>
    /// Any label not listed, including a renamed section, falls back to the settings icon, so
    /// navigation never lacks an icon.
    /// </summary>
    private static Symbol ConfigIcon(string label) => label switch
    {
        "Ogólne" => Symbol.Setting,
        "Dane firmy" => Symbol.Contact,
        "Logo" => Symbol.Pictures,
        "Numeracja" => Symbol.List,
        "Formy płatności" => Symbol.Calculator,
        "Rachunki" => Symbol.Manage,
        "Kopie bezpieczeństwa" => Symbol.Save,
        "Wygląd faktur" => Symbol.Preview,
        "Integracje" => Symbol.Link,
        HelpSection => Symbol.Help,
        _ => Symbol.Setting
    };

    private static string AppVersion()
    {
        // Build metadata after '+' is dropped, so "1.4.0+build5" is shown as "1.4.0".
        var informational = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
            return informational.Split('+', StringSplitOptions.RemoveEmptyEntries)[0];

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        return version is not null ? $"{version.Major}.{version.Minor}.{version.Build}" : "0.0.0";
    }

    private void OnLogoConfigurationChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e) => ApplyLogoPreviewSettings();

    private void OnAppearanceChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e) => ScheduleAppearancePreview();

    /// <summary>
    /// A logo choice affects both the logo preview and the invoice appearance preview, so both are
    /// refreshed.
    /// </summary>
    private void OnLogoChoiceChanged(object sender, SelectionChangedEventArgs e)
    { ApplyLogoPreviewSettings(); ScheduleAppearancePreview(); }

    private void OnPreviewTextChanged(object sender, TextChangedEventArgs e) => ScheduleAppearancePreview();

    /// <summary>
    /// There are two overloads so that text boxes and routed-event controls can share one handler
    /// name.
    /// </summary>
    private void OnOrderedSettingsChanged(object sender, TextChangedEventArgs e) => ScheduleAppearancePreview();

    private void OnOrderedSettingsChanged(object sender, RoutedEventArgs e) => ScheduleAppearancePreview();

    private void OnAppearanceToggleChanged(object sender, RoutedEventArgs e) => ScheduleAppearancePreview();

    private void OnAppearanceCheckChanged(object sender, SelectionChangedEventArgs e) => ScheduleAppearancePreview();

    private void OnCountryChanged(object sender, SelectionChangedEventArgs e) => UpdateCountryLabels();

    private void Help(object s, RoutedEventArgs e) => SelectSection(HelpSection);

    /// <summary>
    /// The _loaded check ignores selection events raised while the window is being filled. An item
    /// without a tag opens the general section.
    /// </summary>
    private void OnNavigationChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs e)
    { if (_loaded) ShowSection(((NavigationViewItem)e.SelectedItem).Tag?.ToString() ?? "Ogólne"); }

    private bool IsCompanyCountry(CountryOption x) => x.Code == _company.CountryCode;

    /// <summary>
    /// object.Equals compares the boxed tag by value, so an enum tag matches the company's enum
    /// value.
    /// </summary>
    private bool IsCompanyVatStatus(ComboBoxItem x) => object.Equals(x.Tag, _company.VatStatus);

    private bool IsCompanyLogoAlignment(ComboBoxItem x) => object.Equals(x.Tag, _company.LogoAlignment);

    /// <summary>
    /// Other is left out of the type choices offered to the user.
    /// </summary>
    private static bool IsSelectableAccountType(PaymentAccountType x) => x != PaymentAccountType.Other;

    /// <summary>
    /// NewText is the whole text after the edit, and Cancel rejects the entire edit. A pasted value
    /// with one dash, such as "PL61 1090-", is refused as a whole.
    /// </summary>
    private static void FilterDialogAccountNumberInput(TextBox sender, TextBoxBeforeTextChangingEventArgs args) =>
        args.Cancel = args.NewText.Any(ch => !char.IsLetterOrDigit(ch) && !char.IsWhiteSpace(ch));

    /// <summary>
    /// Digits, spaces, '+' and '-' are allowed, so "+48 600-100-200" is accepted and "600a" is
    /// rejected.
    /// </summary>
    private static void FilterDialogPhoneInput(TextBox sender, TextBoxBeforeTextChangingEventArgs args) =>
        args.Cancel = args.NewText.Any(ch => !char.IsDigit(ch) && !char.IsWhiteSpace(ch) && ch != '+' && ch != '-');

    private static void FilterEditorAccountNumberInput(TextBox sender, TextBoxBeforeTextChangingEventArgs args) =>
        args.Cancel = args.NewText.Any(ch => !char.IsLetterOrDigit(ch) && !char.IsWhiteSpace(ch));

    private static void FilterEditorPhoneInput(TextBox sender, TextBoxBeforeTextChangingEventArgs args) =>
        args.Cancel = args.NewText.Any(ch => !char.IsDigit(ch) && !char.IsWhiteSpace(ch) && ch != '+' && ch != '-');

    /// <summary>
    /// Holds the controls of the dialog-based account editor. Every field must be assigned before
    /// RenderFields or any handler runs.
    /// </summary>
    private sealed class AccountEditorControl
    {
        public PaymentAccount account = null!;
        public StackPanel fields = null!;
        public ComboBox type = null!;
        public TextBox label = null!;
        public TextBox iban = null!;
        public TextBox phone = null!;
        public TextBox email = null!;
        public TextBox description = null!;
        public TextBlock validation = null!;
        public ComboBox currency = null!;
        public CheckBox def = null!;
        public CheckBox active = null!;

        public bool IsAccountType(PaymentAccountType x) => x == account.Type;

        public bool IsAccountCurrency(string x) => x == (account.CurrencyCode ?? "PLN");

        public void RenderFields()
        {
            // The panel is cleared first because each control can have only one parent, so adding
            // it again would fail.
            fields.Children.Clear();
            fields.Children.Add(type);
            fields.Children.Add(label);
            // With nothing selected, the Bank layout is shown.
            var selected = type.SelectedItem as PaymentAccountType? ?? PaymentAccountType.Bank;
            switch (selected)
            {
                case PaymentAccountType.Bank: fields.Children.Add(iban); break;
                case PaymentAccountType.Blik: fields.Children.Add(phone); break;
                case PaymentAccountType.PayPal: fields.Children.Add(email); break;
                case PaymentAccountType.Other: fields.Children.Add(description); break;
            }
            fields.Children.Add(validation);
            fields.Children.Add(currency);
            fields.Children.Add(def);
            fields.Children.Add(active);
        }

        public void OnTypeChanged(object sender, SelectionChangedEventArgs e) => RenderFields();

        public void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // Earlier error marks are cleared before validating again, so a fixed field does not
            // stay marked.
            ClearAccountFieldErrors(label, iban, phone, email, validation);
            var selectedType = type.SelectedItem as PaymentAccountType? ?? PaymentAccountType.Bank;
            // Only the first issue is shown. This handler only validates and never writes to the
            // account.
            var issue = PaymentAccountValidator.Validate(BuildPaymentAccountCandidate(account, selectedType, label.Text,
                iban.Text, phone.Text, email.Text, currency.SelectedItem?.ToString(),
                def.IsChecked ?? false, active.IsChecked ?? false)).FirstOrDefault();
            // With no issue, the dialog closes normally.
            if (issue is null) return;

            // Cancelling the button click keeps the dialog open so the user can correct the field.
            args.Cancel = true;
            validation.Text = issue.Message;
            validation.Visibility = Visibility.Visible;
            MarkAccountField(issue.Field, label, iban, phone, email);
        }
    }

    private async Task RemoveSelectedAccountAsync(PaymentAccount account, bool isNew)
    {
        // A new account has not been stored yet, so there is nothing to delete and only the
        // placeholder is shown.
        if (isNew) { ShowAccountPlaceholder("Wybierz rachunek z listy."); return; }
        await RemoveAccountByIdAsync(account.Id);
    }

    private async Task SaveAccountDetailsAsync(AccountDetailsControl c)
    {
        ClearAccountFieldErrors(c.name, c.number, c.phone, c.email);
        c.error.Visibility = Visibility.Collapsed;
        // Unlike the dialog editor, which falls back to Bank, a missing selection keeps the
        // account's current type.
        var selectedType = c.type.SelectedItem as PaymentAccountType? ?? c.account.Type;
        var candidate = BuildPaymentAccountCandidate(c.account, selectedType, c.name.Text,
            c.number.Text, c.phone.Text, c.email.Text, c.currency.SelectedItem?.ToString(),
            c.isDefault.IsChecked ?? false, c.isActive.IsChecked ?? false);
        var issue = PaymentAccountValidator.Validate(candidate).FirstOrDefault();
        if (issue is not null)
        {
            // This panel replaces this one validator message with its own shorter wording. All
            // other messages pass through unchanged.
            c.error.Text = issue.Message == "Podaj poprawny numer IBAN / rachunku bankowego."
                ? "Nieprawidłowy numer rachunku / IBAN." : issue.Message;
            c.error.Visibility = Visibility.Visible;
            MarkAccountField(issue.Field, c.name, c.number, c.phone, c.email);
            return;
        }

        // Normalization runs only after validation passes. The listed fields are then copied onto
        // the existing object, so it keeps its Id for SelectAccountInList.
        PaymentAccountValidator.Normalize(candidate);
        c.account.Type = candidate.Type;
        c.account.Label = candidate.Label;
        c.account.CurrencyCode = candidate.CurrencyCode;
        c.account.IsDefault = candidate.IsDefault;
        c.account.IsActive = candidate.IsActive;
        c.account.Iban = candidate.Iban;
        c.account.NormalizedIban = candidate.NormalizedIban;
        c.account.PhoneNumber = candidate.PhoneNumber;
        c.account.AccountEmail = candidate.AccountEmail;
        // The account is saved and the list refreshed before it is reselected, and the
        // confirmation is shown last.
        await SaveAccountAndRefreshAsync(c.account);
        SelectAccountInList(c.account.Id);
        Saved("Rachunek zapisany");
    }

    private async Task ToggleAccountActiveAsync(PaymentAccount account, CheckBox active)
    {
        // The flag is flipped in memory and the checkbox synced before saving, so the message
        // reflects the new state.
        account.IsActive = !account.IsActive;
        active.IsChecked = account.IsActive;
        await SaveAccountAndRefreshAsync(account);
        SelectAccountInList(account.Id);
        Saved(account.IsActive ? "Rachunek aktywny" : "Rachunek dezaktywowany");
    }

    /// <summary>
    /// Each change writes the prefix, last number and mode straight into seq, then recomputes the
    /// preview for today's date.
    /// </summary>
    private sealed class InvoiceSequenceControl
    {
        public InvoiceSequence seq = null!;
        public TextBox prefix = null!;
        public NumberBox last = null!;
        public ComboBox mode = null!;
        public TextBlock preview = null!;

        public bool IsSequenceMode(ComboBoxItem x) => object.Equals(x.Tag, seq.Mode);

        private void Refresh()
        {
            seq.Prefix = prefix.Text.Trim();
            // An empty NumberBox reports NaN, which becomes 0. The cast truncates, so 12.9 becomes
            // 12.
            seq.LastNumber = (int)(double.IsNaN(last.Value) ? 0 : last.Value);
            // A selection without an InvoiceSequenceMode tag falls back to Monthly.
            seq.Mode = mode.SelectedItem is ComboBoxItem cb && cb.Tag is InvoiceSequenceMode m ? m : InvoiceSequenceMode.Monthly;
            preview.Text = InvoiceNumberFormatter.Preview(seq, DateOnly.FromDateTime(DateTime.Today)).NextNumber;
        }

        public void OnPrefixChanged(object sender, TextChangedEventArgs e) => Refresh();

        public void OnLastNumberChanged(NumberBox sender, NumberBoxValueChangedEventArgs e) => Refresh();

        public void OnModeChanged(object sender, SelectionChangedEventArgs e) => Refresh();
    }

    /// <summary>
    /// Holds the controls of the inline account panel. owner lets the save, remove and toggle
    /// actions reach the window's methods.
    /// </summary>
    private sealed class AccountDetailsControl
    {
        public PaymentAccount account = null!;
        public StackPanel fields = null!;
        public ComboBox type = null!;
        public TextBox name = null!;
        public ComboBox country = null!;
        public TextBox number = null!;
        public TextBox phone = null!;
        public TextBox email = null!;
        public ComboBox currency = null!;
        public CheckBox isDefault = null!;
        public CheckBox isActive = null!;
        public TextBlock error = null!;
        public ConfigurationWindow owner = null!;
        public bool isNew;

        public bool IsAccountCurrency(string x) => x == (account.CurrencyCode ?? "PLN");

        public void RenderFields()
        {
            fields.Children.Clear();
            var selected = type.SelectedItem as PaymentAccountType? ?? PaymentAccountType.Bank;
            fields.Children.Add(type);
            fields.Children.Add(name);
            // Bank shows the country and the number. Other gets no type-specific field here,
            // unlike the dialog editor.
            switch (selected)
            {
                case PaymentAccountType.Bank:
                    fields.Children.Add(country);
                    fields.Children.Add(number);
                    break;
                case PaymentAccountType.Blik: fields.Children.Add(phone); break;
                case PaymentAccountType.PayPal: fields.Children.Add(email); break;
            }
            fields.Children.Add(currency);
            fields.Children.Add(isDefault);
            fields.Children.Add(isActive);
            fields.Children.Add(error);
        }

        public void OnTypeChanged(object sender, SelectionChangedEventArgs e) => RenderFields();

        /// <summary>
        /// With no country selected, Polska is assumed, which gives the NRB/IBAN header. Any other
        /// country asks for an IBAN.
        /// </summary>
        public void OnCountryChanged(object sender, SelectionChangedEventArgs e) =>
            number.Header = (country.SelectedItem?.ToString() ?? "Polska") == "Polska" ? "Numer rachunku (NRB / IBAN) *" : "IBAN *";

        public Task SaveAsync() => owner.SaveAccountDetailsAsync(this);

        public Task RemoveAsync() => owner.RemoveSelectedAccountAsync(account, isNew);

        public Task ToggleActiveAsync() => owner.ToggleAccountActiveAsync(account, isActive);

        /// <summary>
        /// Cancel stores nothing. A new account returns to the placeholder. An existing one is
        /// passed back unchanged to ShowAccountEditor, because no edits were copied to it.
        /// </summary>
        public void OnCancel(object sender, RoutedEventArgs e)
        {
            if (isNew)
            {
                owner.ShowAccountPlaceholder("Wybierz rachunek z listy.");
                return;
            }
            owner.ShowAccountEditor(account, false);
        }
    }
}
