/*
 * Implements the configuration window's actions and UI helpers: saving invoice appearance, general
 * settings, payment accounts and a lookup-service API key, plus validating and normalizing bank,
 * BLIK and PayPal account input. Each persisting action opens its own DI scope, resolves
 * IConfigurationService or the credential store, awaits the writes, reloads any data the UI shows,
 * and finally calls Saved. Saved and Feedback drive the one shared InfoBar, and only a success
 * raises ConfigurationSaved for listeners. The layout helpers move reused control fields into new
 * panels and grids, detaching each from its previous parent first.
 */
using System.Diagnostics;
using QuadeRa.Application.Configuration;
using QuadeRa.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RenveDex;

public sealed partial class ConfigurationWindow : Window
{
    /// <summary>
    /// Accepts only six hex digits, with an optional leading '#', and returns an opaque colour. For
    /// example, "#1A2B3C" gives (255, 26, 43, 60), while "FFF" or an eight-digit ARGB string
    /// returns the fallback unchanged.
    /// </summary>
    private static Windows.UI.Color ParseColor(string value, Windows.UI.Color fallback)
    {
        var trimmed = value.Trim().TrimStart('#');
        return trimmed.Length == 6 &&
               byte.TryParse(trimmed[..2], System.Globalization.NumberStyles.HexNumber, null, out var red) &&
               byte.TryParse(trimmed.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, null, out var green) &&
               byte.TryParse(trimmed.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, null, out var blue)
            ? Windows.UI.Color.FromArgb(255, red, green, blue) : fallback;
    }

    /// <summary>
    /// Each setting is written by its own awaited call, in order. Success feedback comes only after
    /// all four have been saved.
    /// </summary>
    private async Task SaveAppearanceAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<IConfigurationService>();
        // A blank accent box stores the default accent instead of an empty string, so later colour
        // parsing still has a value.
        await settings.SaveSettingAsync("InvoiceAccentColor",
            string.IsNullOrWhiteSpace(_appearanceAccent.Text) ? "#315F9F" : _appearanceAccent.Text.Trim());
        // An indeterminate checkbox (null) is stored as "False". The value is saved as
        // bool.ToString text, "True" or "False".
        await settings.SaveSettingAsync("InvoiceFooterEnabled", (_appearanceFooter.IsChecked ?? false).ToString());
        await settings.SaveSettingAsync("InvoiceFooterText", _appearanceFooterText.Text.Trim());
        // Combo index 1 maps to English; any other index, including -1 for no selection, maps to
        // Polish.
        await settings.SaveSettingAsync("DefaultLanguage", _appearanceLanguage.SelectedIndex == 1 ? "English" : "Polish");
        Saved("Zapisano wygląd faktur");
    }

    private async Task PreviewPdfAsync()
    {
        await LoadAppearancePreviewAsync();
        Saved("Odświeżono podgląd PDF");
    }

    /// <summary>
    /// After saving, the whole account list is reloaded from the service rather than patched
    /// locally. This means _accounts reflects whatever the store changed, such as an assigned Id or
    /// another account losing its default flag. RefreshAccounts must run after the replacement.
    /// </summary>
    private async Task SaveAccountAndRefreshAsync(QuadeRa.Domain.Entities.PaymentAccount account)
    {
        using var scope = _scopeFactory.CreateScope();
        var config = scope.ServiceProvider.GetRequiredService<IConfigurationService>();
        await config.SavePaymentAccountAsync(account);
        var fresh = await config.GetPaymentAccountsAsync();
        _accounts = fresh.ToList();
        RefreshAccounts();
    }

    /// <summary>
    /// Builds a fresh entity from edited field values while keeping the identity and timestamps of
    /// source. Each type keeps only its own identifier: for example, a Blik account gets Iban,
    /// NormalizedIban and AccountEmail set to null, so switching type drops stale data from the
    /// other fields.
    /// </summary>
    private static QuadeRa.Domain.Entities.PaymentAccount BuildPaymentAccountCandidate(
        QuadeRa.Domain.Entities.PaymentAccount source,
        PaymentAccountType type,
        string label,
        string iban,
        string phone,
        string email,
        string currency,
        bool isDefault,
        bool isActive)
        => new()
        {
            Id = source.Id,
            CreatedAt = source.CreatedAt,
            UpdatedAt = source.UpdatedAt,
            Type = type,
            Label = label.Trim(),
            Iban = type == PaymentAccountType.Bank ? PaymentAccountValidator.NormalizeIbanOrNrb(iban) : null,
            NormalizedIban = type == PaymentAccountType.Bank ? PaymentAccountValidator.NormalizeIbanOrNrb(iban) : null,
            PhoneNumber = type == PaymentAccountType.Blik ? PaymentAccountValidator.NormalizeBlikIdentifier(phone) : null,
            AccountEmail = type == PaymentAccountType.PayPal ? Empty(email) : null,
            CurrencyCode = currency ?? "PLN",
            IsDefault = isDefault,
            IsActive = isActive
        };

    /// <summary>
    /// ClearValue removes the locally set error brush, so the border falls back to its style value
    /// instead of being given a fixed colour.
    /// </summary>
    private static void ClearAccountFieldErrors(params Control[] controls)
    {
        foreach (var control in controls)
            control.ClearValue(Control.BorderBrushProperty);
    }

    /// <summary>
    /// Resets the error state of all four inputs and hides the validation message. It is the
    /// counterpart of MarkAccountField.
    /// </summary>
    private static void ClearAccountFieldErrors(TextBox label, TextBox iban, TextBox phone, TextBox email, TextBlock validation)
    {
        ClearAccountFieldErrors(label, iban, phone, email);
        validation.Text = string.Empty;
        validation.Visibility = Visibility.Collapsed;
    }

    private static void MarkAccountField(string field, TextBox label, TextBox iban, TextBox phone, TextBox email)
    {
        var brush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.Firebrick);
        // Any field name not listed, including "Label", highlights the label box.
        TextBox selected = field switch
        {
            "Iban" => iban,
            "Phone" => phone,
            "Email" => email,
            _ => label
        };
        selected.BorderBrush = brush;
    }

    /// <summary>
    /// Accepts nine bare digits or "+48" followed by nine digits, after normalization. For example,
    /// "0048 600-100-200" becomes "+48600100200" (12 chars, digits after index 3), so it passes,
    /// and "600 100 200" passes as 9 digits.
    /// </summary>
    private static bool IsValidBlikPhone(string value)
    {
        var normalized = NormalizeBlikPhone(value);
        if (normalized.Length == 9 && normalized.All(char.IsDigit))
            return true;
        return normalized.StartsWith("+48", StringComparison.Ordinal) &&
               normalized.Length == 12 &&
               normalized[3..].All(char.IsDigit);
    }

    /// <summary>
    /// Only spaces and hyphens are removed. The "0048" international prefix is rewritten to "+48"
    /// so both spellings validate the same way.
    /// </summary>
    private static string NormalizeBlikPhone(string value)
    {
        var normalized = value.Trim().Replace(" ", string.Empty).Replace("-", string.Empty);
        if (normalized.StartsWith("0048", StringComparison.Ordinal))
            normalized = "+48" + normalized[4..];
        return normalized;
    }

    private static bool IsValidIbanOrNrb(string value)
    {
        var normalized = NormalizeIbanOrNrb(value);
        // The 15–34 length bound and the letters-or-digits check run first. They guarantee that
        // IbanMod97 gets at least four characters to rotate.
        if (normalized.Length is < 15 or > 34 || !normalized.All(char.IsLetterOrDigit))
            return false;
        return IbanMod97(normalized) == 1;
    }

    private static string NormalizeIbanOrNrb(string value)
    {
        var normalized = new string(value.Where(ch => !char.IsWhiteSpace(ch)).ToArray()).ToUpperInvariant();
        // A 26-digit domestic number gets "PL" prepended, giving a 28-character IBAN that the
        // mod-97 check can verify.
        if (normalized.Length == 26 && normalized.All(char.IsDigit))
            normalized = "PL" + normalized;
        return normalized;
    }

    /// <summary>
    /// Computes the standard IBAN mod-97 checksum without big integers. The first four characters
    /// (country and check digits) are moved to the end, then the remainder is carried along one
    /// character at a time. A valid IBAN yields 1.
    /// </summary>
    private static int IbanMod97(string iban)
    {
        var rearranged = iban[4..] + iban[..4];
        var remainder = 0;
        foreach (var ch in rearranged)
        {
            if (char.IsDigit(ch))
                remainder = (remainder * 10 + (ch - '0')) % 97;
            else
            {
                // Letters expand to two digits (A=10 … Z=35), so the running remainder shifts by
                // 100 instead of 10. For example, 'P' adds 25 and 'L' adds 21.
                var value = char.ToUpperInvariant(ch) - 'A' + 10;
                remainder = (remainder * 100 + value) % 97;
            }
        }
        return remainder;
    }

    /// <summary>
    /// Mutates the account in place before editing. When a BLIK phone or PayPal e-mail is held in
    /// Iban and the type's own field is empty, the value moves to that field and both IBAN fields
    /// are cleared.
    /// </summary>
    private static void NormalizeAccountFieldsForEdit(QuadeRa.Domain.Entities.PaymentAccount account)
    {
        if (account.Type == PaymentAccountType.Blik &&
            string.IsNullOrWhiteSpace(account.PhoneNumber) &&
            LooksLikeBlikAlias(account.Iban))
        {
            account.PhoneNumber = account.Iban;
            account.Iban = null;
            account.NormalizedIban = null;
        }

        if (account.Type == PaymentAccountType.PayPal &&
            string.IsNullOrWhiteSpace(account.AccountEmail) &&
            LooksLikeEmail(account.Iban))
        {
            account.AccountEmail = account.Iban;
            account.Iban = null;
            account.NormalizedIban = null;
        }
    }

    /// <summary>
    /// Treats any non-blank value of up to 32 characters with no spaces as a BLIK alias. A "PL"
    /// prefix is excluded so Polish IBANs stay in Iban.
    /// </summary>
    private static bool LooksLikeBlikAlias(string? value)
    {
        var trimmed = value?.Trim();
        return !string.IsNullOrWhiteSpace(trimmed) &&
               trimmed.Length <= 32 &&
               !trimmed.Contains(' ') &&
               !trimmed.StartsWith("PL", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only checks for a non-blank value containing '@'. It is not a full address validation.
    /// </summary>
    private static bool LooksLikeEmail(string? value)
        => !string.IsNullOrWhiteSpace(value) && value.Contains('@');

    private static string AccountDebugText(QuadeRa.Domain.Entities.PaymentAccount account)
        => $"Id={account.Id}{Environment.NewLine}Type={account.Type}{Environment.NewLine}Name={account.Label}{Environment.NewLine}PhoneNumber={account.PhoneNumber}{Environment.NewLine}Iban={account.Iban}{Environment.NewLine}PayPalIdentifier={account.AccountEmail}{Environment.NewLine}Currency={account.CurrencyCode}{Environment.NewLine}IsDefault={account.IsDefault}{Environment.NewLine}IsActive={account.IsActive}";

    /// <summary>
    /// Reports only whether a key is stored, not whether the service accepts it.
    /// </summary>
    private async Task LoadGusStatusAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var credentials = scope.ServiceProvider.GetRequiredService<QuadeRa.Application.CompanyLookup.IGusCredentialStore>();
        _gusStatus.Text = await credentials.HasApiKeyAsync() ? "Status: Skonfigurowano" : "Status: Nie skonfigurowano";
    }

    private Task TestMfAsync()
    {
        Saved("Ministerstwo Finansów: gotowe");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Saves the current PasswordBox content, then re-reads the status so the label matches what
    /// was stored.
    /// </summary>
    private async Task SaveGusAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var credentials = scope.ServiceProvider.GetRequiredService<QuadeRa.Application.CompanyLookup.IGusCredentialStore>();
        await credentials.SaveApiKeyAsync(_gusKey.Password);
        await LoadGusStatusAsync();
        Saved("Zapisano");
    }

    /// <summary>
    /// Also empties the PasswordBox, so a later save cannot write the removed key back.
    /// </summary>
    private async Task ClearGusAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var credentials = scope.ServiceProvider.GetRequiredService<QuadeRa.Application.CompanyLookup.IGusCredentialStore>();
        await credentials.ClearApiKeyAsync();
        _gusKey.Password = string.Empty;
        await LoadGusStatusAsync();
        Saved("Zapisano");
    }

    private async Task TestGusAsync()
    {
        await LoadGusStatusAsync();
        Saved("Zapisano");
    }

    private Task OpenGusHelpAsync()
    {
        // UseShellExecute is required to hand a URL to the shell's default browser rather than
        // treating it as an executable path.
        Process.Start(new ProcessStartInfo("https://api.stat.gov.pl/Home/RegonApi") { UseShellExecute = true });
        return Task.CompletedTask;
    }

    /// <summary>
    /// The subject includes the app version from AppVersion. The body is left empty for a free-form
    /// message.
    /// </summary>
    private Task ContactEmailAsync() =>
        SendFeedbackEmailAsync("Kwitura v" + AppVersion() + " - kontakt", string.Empty,
            "Nie udało się otworzyć domyślnej aplikacji pocztowej.");

    private Task ReportIssueAsync() =>
        SendFeedbackEmailAsync("Kwitura v" + AppVersion() + " - zgłoszenie", BuildIssueBody(),
            "Nie udało się otworzyć domyślnej aplikacji pocztowej.");

    /// <summary>
    /// The repeated blank lines leave space under each prompt for the user to write. The version is
    /// appended at the end.
    /// </summary>
    private static string BuildIssueBody() =>
        "Dzień dobry," + Environment.NewLine + Environment.NewLine +
        "opis problemu lub sugestii:" + Environment.NewLine + Environment.NewLine + Environment.NewLine +
        "Co robiłem przed wystąpieniem problemu:" + Environment.NewLine + Environment.NewLine + Environment.NewLine +
        "Wersja Kwitury: " + AppVersion();

    /// <summary>
    /// DefaultLanguage is read back from the current settings and passed through unchanged, because
    /// this page has no language field and must not overwrite it.
    /// </summary>
    private async Task SaveSettingsAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        // When nothing is selected the currency falls back to "PLN". An empty NumberBox (NaN)
        // becomes 0 due days, and the int cast truncates fractions, so 14.7 is saved as 14. An
        // indeterminate checkbox counts as false.
        await scope.ServiceProvider.GetRequiredService<IConfigurationService>()
            .SaveSettingsAsync(new(_settingsCurrency.SelectedItem?.ToString() ?? "PLN", (await scope.ServiceProvider.GetRequiredService<IConfigurationService>().GetSettingsAsync()).DefaultLanguage, (int)(double.IsNaN(_settingsDueDays.Value) ? 0 : _settingsDueDays.Value), _settingsAskClose.IsChecked == true));
        Saved("Zapisano");
    }

    private void Saved(string message) => Feedback("✓ " + message, InfoBarSeverity.Success);

    /// <summary>
    /// Clears Message each time so text from a previous feedback does not linger under the new
    /// title.
    /// </summary>
    private void Feedback(string message, InfoBarSeverity severity)
    {
        _feedback.Title = message;
        _feedback.Message = string.Empty;
        _feedback.Severity = severity;
        _feedback.IsOpen = true;
        // Errors and warnings update the InfoBar but do not notify ConfigurationSaved listeners.
        if (severity == InfoBarSeverity.Success)
            ConfigurationSaved?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateCountryLabels()
    {
        // With no country selected, or any code other than "GB", the registration field keeps the
        // REGON header.
        var country = _country.SelectedItem as CountryOption;
        _reg.Header = country?.Code == "GB" ? "Company number" : "REGON";
    }

    private static ScrollViewer Scroll(UIElement content) => new() { Content = content, Padding = new(22), HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    /// <summary>
    /// Fields come first, then buttons, each detached from any current parent. A XAML element can
    /// have only one parent, so adding one still attached elsewhere would throw.
    /// </summary>
    private static StackPanel Form(IEnumerable<UIElement> fields, params UIElement[] buttons)
    {
        var panel = new StackPanel { Spacing = 12 };
        foreach (var field in fields) { Detach(field); panel.Children.Add(field); }
        foreach (var button in buttons) { Detach(button); panel.Children.Add(button); }
        return panel;
    }
    private static StackPanel Form(params UIElement[] children) => Form((IEnumerable<UIElement>)children);
    private static StackPanel ButtonRow(params Button[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var button in buttons) { Detach(button); row.Children.Add(button); }
        return row;
    }
    /// <summary>
    /// The button is disabled while the action runs, which blocks repeated clicks. Exceptions are
    /// logged with the button text and shown as an error InfoBar rather than escaping the async
    /// void handler, and finally re-enables the button whether the action succeeded or failed.
    /// </summary>
    private Button AsyncButton(string text, Func<Task> action)
    {
        var button = new Button { Content = text };
        button.Click += async (_, _) => { button.IsEnabled = false; try { await action(); } catch (Exception ex) { WinUiRuntimeErrorLogger.Log(ex, text); Feedback(ex.Message, InfoBarSeverity.Error); } finally { button.IsEnabled = true; } };
        return button;
    }

    /// <summary>
    /// If the theme resource is not a Brush, the cast yields null and the divider has no
    /// background.
    /// </summary>
    private static Border Divider() => new()
    {
        Height = 1,
        Margin = new Thickness(0, 8, 0, 8),
        Background = Application.Current.Resources["CardStrokeColorDefaultBrush"] as Microsoft.UI.Xaml.Media.Brush
    };

    private static TextBox Box(string header) => new() { Header = header, HorizontalAlignment = HorizontalAlignment.Stretch };
    private static TextBlock Info(string text) => new() { Text = text, FontSize = 12, Opacity = .72, TextWrapping = TextWrapping.Wrap };

    private static ComboBox Combo(string header, System.Collections.IEnumerable items)
    {
        var combo = new ComboBox { Header = header, HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var item in items) combo.Items.Add(item);
        return combo;
    }
    private static ComboBox Combo(string header, params object[] items) => Combo(header, (System.Collections.IEnumerable)items);

    /// <summary>
    /// Tag carries the enum value, so the selected item maps back to the enum without parsing its
    /// display text.
    /// </summary>
    private static ComboBoxItem ModeItem(string text, InvoiceSequenceMode mode) => new() { Content = text, Tag = mode };
    private static ComboBoxItem AlignmentItem(string text, LogoAlignment alignment) => new() { Content = text, Tag = alignment };
    private static ComboBoxItem VatItem(string text, VatStatus status) => new() { Content = text, Tag = status };
    /// <summary>
    /// Blank or whitespace input becomes null; anything else is stored trimmed.
    /// </summary>
    private static string? Empty(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    /// <summary>
    /// Spans both grid columns. AddLeft leaves the control in the default column 0, while AddPair
    /// places the two controls in columns 0 and 1 of one row.
    /// </summary>
    private static void AddFull(Grid grid, int row, FrameworkElement control) { Detach(control); Grid.SetRow(control, row); Grid.SetColumnSpan(control, 2); grid.Children.Add(control); }
    private static void AddLeft(Grid grid, int row, FrameworkElement control, double minWidth) { Detach(control); control.MinWidth = minWidth; Grid.SetRow(control, row); grid.Children.Add(control); }
    private static void AddPair(Grid grid, int row, FrameworkElement left, FrameworkElement right, double leftMin, double rightMin) { Detach(left); Detach(right); left.MinWidth = leftMin; right.MinWidth = rightMin; Grid.SetRow(left, row); Grid.SetColumn(left, 0); Grid.SetRow(right, row); Grid.SetColumn(right, 1); grid.Children.Add(left); grid.Children.Add(right); }
    /// <summary>
    /// Handles Panel, Border, ContentControl and ScrollViewer parents. An element with any other
    /// parent, or one that is not a FrameworkElement, is left untouched.
    /// </summary>
    private static void Detach(UIElement element)
    {
        if (element is not FrameworkElement fe) return;
        if (fe.Parent is Panel panel) panel.Children.Remove(element);
        else if (fe.Parent is Border border && border.Child == element) border.Child = null;
        else if (fe.Parent is ContentControl content && content.Content == element) content.Content = null;
        else if (fe.Parent is ScrollViewer scroll && scroll.Content == element) scroll.Content = null;
    }
    private static string PaymentMethodName(PaymentMethodType type) => type switch
    {
        PaymentMethodType.BankTransfer => "Przelew",
        PaymentMethodType.Cash => "Gotówka",
        PaymentMethodType.Blik => "BLIK",
        PaymentMethodType.PayPal => "PayPal",
        PaymentMethodType.Card => "Karta",
        _ => "Inna"
    };

    private static string PaymentAccountTypeName(PaymentAccountType type) => type switch
    {
        PaymentAccountType.Bank => "Bank",
        PaymentAccountType.Blik => "BLIK",
        PaymentAccountType.PayPal => "PayPal",
        _ => "Inny"
    };

    /// <summary>
    /// Picks the identifying value for each account type, with null shown as empty. Types without a
    /// dedicated field show the label.
    /// </summary>
    private static string AccountData(QuadeRa.Domain.Entities.PaymentAccount account) => account.Type switch
    {
        PaymentAccountType.Bank => account.Iban ?? string.Empty,
        PaymentAccountType.Blik => account.PhoneNumber ?? string.Empty,
        PaymentAccountType.PayPal => account.AccountEmail ?? string.Empty,
        _ => account.Label
    };

    /// <summary>
    /// Produces a separate instance, so edits made in a form do not alter the entry held in
    /// _accounts until it is saved.
    /// </summary>
    private static QuadeRa.Domain.Entities.PaymentAccount Copy(QuadeRa.Domain.Entities.PaymentAccount a) => new() { Id = a.Id, CreatedAt = a.CreatedAt, Type = a.Type, Label = a.Label, BankName = a.BankName, Iban = a.Iban, NormalizedIban = a.NormalizedIban, Bic = a.Bic, CurrencyCode = a.CurrencyCode, PhoneNumber = a.PhoneNumber, AccountEmail = a.AccountEmail, Description = a.Description, IsDefault = a.IsDefault, IsActive = a.IsActive };
}
