/*
 * Builds and drives the payment-account part of the configuration window, plus its backup and
 * appearance settings. Each list row keeps its PaymentAccount in Tag. Selecting a row reloads that
 * account by id and shows an inline editor whose fields are rebuilt when the type or country
 * changes. Saves, removals and toggles go through IConfigurationService, which is resolved from a
 * new DI scope for each operation; the code then reloads _accounts and calls RefreshAccounts.
 * _selectedAccountId records which account the editor holds and is cleared on cancel. Backup info
 * comes from IBackupService, and appearance changes restart a short timer before the preview
 * reloads.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using QuadeRa.Application.Backup;
using QuadeRa.Application.Configuration;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace RenveDex;

public sealed partial class ConfigurationWindow : Window
{
    /// <summary>
    /// Builds one list row with an icon column sized to content and a star column for three text
    /// lines, and stores the account in Tag so selection and edit handlers can recover it. Any type
    /// without its own icon, including Other, gets the contact icon.
    /// </summary>
    private ListViewItem CreateAccountItem(PaymentAccount account)
    {
        var icon = new SymbolIcon { Symbol = account.Type == PaymentAccountType.Bank ? Symbol.Library : account.Type == PaymentAccountType.Blik ? Symbol.Phone : account.Type == PaymentAccountType.PayPal ? Symbol.Mail : Symbol.ContactInfo };
        var title = new TextBlock { Text = string.IsNullOrWhiteSpace(account.Label) ? "(bez nazwy)" : account.Label, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        var detail = new TextBlock { Text = PaymentAccountTypeName(account.Type) + " · " + AccountData(account), Opacity = .72, TextTrimming = TextTrimming.CharacterEllipsis };
        // A null currency is shown as PLN, matching the default used by the editor.
        var flags = new TextBlock { Text = (account.CurrencyCode ?? "PLN") + " · " + (account.IsDefault ? "Domyślny" : "Nie domyślny") + " · " + (account.IsActive ? "Aktywny" : "Nieaktywny"), Opacity = .62, FontSize = 12 };
        var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(8, 10, 8, 10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 0 });
        var text = new StackPanel { Spacing = 3, Children = { title, detail, flags } };
        Grid.SetColumn(text, 1);
        grid.Children.Add(icon);
        grid.Children.Add(text);
        return new ListViewItem { Content = grid, Tag = account, HorizontalContentAlignment = HorizontalAlignment.Stretch };
    }
    private async void AccountsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns when the selection is cleared or the item is not account-tagged. The account is
        // then reloaded by id rather than taken from Tag, so the editor shows what the service
        // currently stores.
        if (_accountsList.SelectedItem is not ListViewItem item || item.Tag is not PaymentAccount { Id: var id }) return;
        _selectedAccountId = id;
        using var scope = _scopeFactory.CreateScope();
        var config = scope.ServiceProvider.GetRequiredService<IConfigurationService>();
        var account = await config.GetPaymentAccountByIdAsync(id);
        if (account is null)
        {
            ShowAccountPlaceholder("Nie znaleziono rachunku.");
            return;
        }
        NormalizeAccountFieldsForEdit(account);
        ShowAccountEditor(account, isNew: false);
    }

    private void ShowAccountPlaceholder(string text = "Wybierz rachunek z listy.")
    {
        _accountEditorHost.Content = new Border { Padding = new Thickness(18), BorderThickness = new Thickness(1), BorderBrush = Application.Current.Resources["CardStrokeColorDefaultBrush"] as Brush, Child = new TextBlock { Text = text, Opacity = .72 } };
    }

    private async Task AddAccountAsync()
    {
        // A new account gets its id up front but is not persisted here. It starts as an active PLN
        // bank account, and the editor's save path decides whether it is stored.
        var account = new PaymentAccount { Id = Guid.NewGuid(), Type = PaymentAccountType.Bank, CurrencyCode = "PLN", IsActive = true };
        _selectedAccountId = account.Id;
        ShowAccountEditor(account, isNew: true);
    }

    private void ShowAccountEditor(PaymentAccount account, bool isNew)
    {
        var title = new TextBlock { Text = isNew ? "Nowy rachunek" : account.Label, FontSize = 18, FontWeight = FontWeights.SemiBold };
        // Other is left out of the type choices, so an account of that type gets index -1 from
        // IndexOf below.
        var types = Enum.GetValues<PaymentAccountType>().Where(x => x != PaymentAccountType.Other).ToList();
        var type = Combo("Typ rachunku", types);
        type.SelectedIndex = types.IndexOf(account.Type);
        // The type can only be chosen for new accounts. Existing accounts keep their type.
        type.IsEnabled = isNew;
        var name = Box("Nazwa rachunku *");
        name.Text = account.Label;
        var country = Combo("Kraj rachunku *", "Polska", "Wielka Brytania", "Inny");
        country.SelectedIndex = AccountCountryIndex(account.Iban);
        // The label depends on the country: Polska allows a domestic NRB or an IBAN, and every
        // other country asks for an IBAN.
        var number = Box(((country.SelectedItem as string) ?? "Polska") == "Polska" ? "Numer rachunku (NRB / IBAN) *" : "IBAN *");
        number.Text = account.Iban ?? string.Empty;
        var phone = Box("Telefon BLIK *");
        phone.Text = FormatBlikPhone(account.PhoneNumber);
        var email = Box("E-mail / identyfikator PayPal *");
        email.Text = account.AccountEmail ?? string.Empty;
        var currency = Combo("Waluta *", CurrencyCatalog.Common);
        // The stored code is upper-cased before matching the catalog, so "eur" selects "EUR". A
        // code that is not in the catalog falls back to PLN.
        currency.SelectedItem = CurrencyCatalog.Common.FirstOrDefault(x => x == (account.CurrencyCode ?? "PLN").ToUpperInvariant()) ?? "PLN";
        var isDefault = new CheckBox { Content = "Domyślny", IsChecked = account.IsDefault };
        var isActive = new CheckBox { Content = "Aktywny", IsChecked = account.IsActive };
        var error = new TextBlock { Foreground = new SolidColorBrush(Microsoft.UI.Colors.Firebrick), Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap };
        // The whole proposed text is checked, so a paste that holds any disallowed character is
        // rejected in full. Account numbers accept only letters, digits and whitespace.
        number.BeforeTextChanging += (_, args) => args.Cancel = args.NewText.Any(ch => !char.IsLetterOrDigit(ch) && !char.IsWhiteSpace(ch));
        // Phone input accepts digits, whitespace, '+' and '-'.
        phone.BeforeTextChanging += (_, args) => args.Cancel = args.NewText.Any(ch => !char.IsDigit(ch) && !char.IsWhiteSpace(ch) && ch is not '+' and not '-');
        var fields = new StackPanel { Spacing = 12 };
        var c = new AccountDetailsControl { account = account, fields = fields, type = type, name = name, country = country, number = number, phone = phone, email = email, currency = currency, isDefault = isDefault, isActive = isActive, error = error, owner = this, isNew = isNew };
        type.SelectionChanged += (_, _) => Render();
        country.SelectionChanged += (_, _) => Render();
        Render();
        _accountEditorHost.Content = new StackPanel { Spacing = 16, Children = { title, fields, ButtonRow(AsyncButton("Zapisz", c.SaveAsync), new Button { Content = "Anuluj", MinHeight = 32 }), ButtonRow(AsyncButton("Usuń", c.RemoveAsync), AsyncButton("Dezaktywuj / Aktywuj", c.ToggleActiveAsync)) } };
        ((Button)((StackPanel)((StackPanel)_accountEditorHost.Content).Children[2]).Children[1]).Click += (_, _) => { _selectedAccountId = null; ShowAccountPlaceholder(); };

        // Clears the fields panel and refills it on every type or country change, so only the
        // inputs for the current type are shown. BLIK shows the phone, PayPal shows country and
        // e-mail, and the other types show country and account number. The values in the hidden
        // boxes are kept.
        void Render()
        {
            number.Header = (country.SelectedItem as string) == "Polska" ? "Numer rachunku (NRB / IBAN) *" : "IBAN *";
            var isBlik = (PaymentAccountType)type.SelectedItem! == PaymentAccountType.Blik;
            fields.Children.Clear();
            fields.Children.Add(type); fields.Children.Add(name);
            if (isBlik) fields.Children.Add(phone);
            else { fields.Children.Add(country); fields.Children.Add((PaymentAccountType)type.SelectedItem! == PaymentAccountType.PayPal ? email : number); }
            fields.Children.Add(currency); fields.Children.Add(isDefault); fields.Children.Add(isActive); fields.Children.Add(error);
        }
    }

    private void SelectAccountInList(Guid id)
    {
        // Selects the first row whose tagged account has this id. Setting SelectedItem also raises
        // the selection handler, which reloads the editor.
        foreach (var item in _accountsList.Items.OfType<ListViewItem>())
            if (item.Tag is PaymentAccount account && account.Id == id) { _accountsList.SelectedItem = item; break; }
    }

    private async Task RemoveAccountByIdAsync(Guid id)
    {
        using var scope = _scopeFactory.CreateScope();
        var config = scope.ServiceProvider.GetRequiredService<IConfigurationService>();
        // Removal is tried first. If it throws InvalidOperationException, the account is deleted
        // instead. Other exceptions propagate and skip the refresh.
        try { await config.RemovePaymentAccountAsync(id); } catch (InvalidOperationException) { await config.DeletePaymentAccountAsync(id); }
        _accounts = (await config.GetPaymentAccountsAsync()).ToList();
        RefreshAccounts();
        Saved("Rachunek usunięty");
    }

    private static int AccountCountryIndex(string? iban)
    {
        // The country is worked out from the normalized number. A GB prefix gives index 1 (Wielka
        // Brytania). A PL prefix, or any 26-character value such as a bare NRB, gives index 0
        // (Polska). Anything else, including an empty value, gives index 2 (Inny).
        var value = NormalizeIbanOrNrb(iban ?? string.Empty);
        if (value.StartsWith("GB", StringComparison.OrdinalIgnoreCase)) return 1;
        if (value.StartsWith("PL", StringComparison.OrdinalIgnoreCase) || value.Length == 26) return 0;
        return 2;
    }

    private static string FormatBlikPhone(string? value)
    {
        var v = NormalizeBlikPhone(value ?? string.Empty);
        // Exactly nine characters are grouped 3-3-3, so "600123456" becomes "600 123 456". Any
        // other length is returned as normalized.
        return v.Length == 9 ? $"{v[..3]} {v.Substring(3, 3)} {v.Substring(6, 3)}" : v;
    }

    private async Task EditAccountAsync()
    {
        if (_accountsList.SelectedItem is not ListViewItem { Tag: PaymentAccount selected }) return;
        WinUiRuntimeErrorLogger.LogInfo("PaymentAccount edit selected row", AccountDebugText(selected));
        using var scope = _scopeFactory.CreateScope();
        var config = scope.ServiceProvider.GetRequiredService<IConfigurationService>();
        var fresh = await config.GetPaymentAccountByIdAsync(selected.Id);
        if (fresh is null) { Saved("Nie znaleziono rachunku"); return; }
        WinUiRuntimeErrorLogger.LogInfo("PaymentAccount edit loaded by id", AccountDebugText(fresh));
        // The editor works on a copy, so cancelling (null result) leaves the loaded instance
        // untouched.
        var copy = Copy(fresh);
        var updated = await PromptPaymentAccountAsync(copy, true);
        if (updated is null) return;
        await SaveAccountAndRefreshAsync(updated);
        Saved("Rachunek zapisany");
    }

    private async Task ToggleAccountActiveAsync()
    {
        if (_accountsList.SelectedItem is not ListViewItem { Tag: PaymentAccount selected }) return;
        using var scope = _scopeFactory.CreateScope();
        var config = scope.ServiceProvider.GetRequiredService<IConfigurationService>();
        // Reads the full list and looks up the selected id, throwing if the account is gone.
        var existing = (await config.GetPaymentAccountsAsync()).FirstOrDefault(x => x.Id == selected.Id) ?? throw new InvalidOperationException("Nie znaleziono rachunku.");
        existing.IsActive = !existing.IsActive;
        // Deactivating also clears the default flag, but reactivating does not restore it.
        if (!existing.IsActive) existing.IsDefault = false;
        await config.SavePaymentAccountAsync(existing);
        _accounts = (await config.GetPaymentAccountsAsync()).ToList();
        RefreshAccounts();
        Saved("Zapisano");
    }

    private async Task LoadBackupInfoAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var backup = scope.ServiceProvider.GetRequiredService<IBackupService>();
        var all = await backup.GetBackupsAsync();
        _backupLocation.Text = "Lokalizacja: " + backup.BackupDirectory;
        // The first entry is shown as the latest backup. Its size is divided by 1024 for KB, so
        // 2097152 bytes shows as 2048 KB with N0 grouping.
        _backupLast.Text = all.Count == 0 ? "Ostatnia kopia: brak" : $"Ostatnia kopia: {all[0].CreatedAt:dd.MM.yyyy HH:mm} · {all[0].SizeBytes / 1024:N0} KB";
    }

    private async Task CreateBackupAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var info = await scope.ServiceProvider.GetRequiredService<IBackupService>().CreateBackupAsync();
        await LoadBackupInfoAsync();
        Saved("Utworzono kopię: " + System.IO.Path.GetFileName(info.FilePath));
    }

    private Task OpenBackupFolderAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var backup = scope.ServiceProvider.GetRequiredService<IBackupService>();
        // The folder is created first so that Explorer opens an existing directory even before any
        // backup has been made.
        System.IO.Directory.CreateDirectory(backup.BackupDirectory);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", backup.BackupDirectory) { UseShellExecute = true });
        return Task.CompletedTask;
    }

    private async Task SaveBackupSettingsAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var config = scope.ServiceProvider.GetRequiredService<IConfigurationService>();
        await config.SaveSettingAsync("AutoBackupsEnabled", (_backupAuto.IsChecked ?? false).ToString());
        Saved("Zapisano ustawienia kopii");
    }

    private async Task LoadAppearanceAsync(IConfigurationService config)
    {
        // Automatic backups stay off unless the stored value parses as true.
        _backupAuto.IsChecked = bool.TryParse(await config.GetSettingAsync("AutoBackupsEnabled"), out var auto) && auto;
        _appearanceAccent.Text = await config.GetSettingAsync("InvoiceAccentColor") ?? "#315F9F";
        // The footer is on when the setting is missing or unparseable. Only a value that parses as
        // false turns it off.
        _appearanceFooter.IsChecked = !bool.TryParse(await config.GetSettingAsync("InvoiceFooterEnabled"), out var footer) || footer;
        _appearanceFooterText.Text = await config.GetSettingAsync("InvoiceFooterText") ?? "Dziękujemy za współpracę.";
        // Only "English", matched case-insensitively, selects index 1. Every other value,
        // including a missing one, selects index 0.
        _appearanceLanguage.SelectedIndex = string.Equals(await config.GetSettingAsync("DefaultLanguage"), "English", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        ScheduleAppearancePreview();
    }

    private void ScheduleAppearancePreview()
    {
        // The border colour updates at once. An unparseable accent falls back to SteelBlue.
        _appearancePreview.BorderBrush = new SolidColorBrush(ParseColor(_appearanceAccent.Text, Microsoft.UI.Colors.SteelBlue));
        _appearancePreview.Child = _appearancePreviewImage;
        // Acts as a debounce. The timer is created once, and the handler is removed before it is
        // added so it is attached only once. Stop followed by Start restarts the 250 ms wait, so a
        // burst of edits produces one preview load 250 ms after the last call.
        _appearancePreviewTimer ??= DispatcherQueue.CreateTimer();
        _appearancePreviewTimer.Interval = TimeSpan.FromMilliseconds(250);
        _appearancePreviewTimer.Tick -= AppearancePreviewTimer_Tick;
        _appearancePreviewTimer.Tick += AppearancePreviewTimer_Tick;
        _appearancePreviewTimer.Stop();
        _appearancePreviewTimer.Start();
    }

    private async void AppearancePreviewTimer_Tick(DispatcherQueueTimer sender, object args)
    {
        // The timer is stopped before loading so each scheduled wait fires only once.
        sender.Stop();
        await LoadAppearancePreviewAsync();
    }
}
