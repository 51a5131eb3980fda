/*
 * Builds the configuration window's appearance, integrations and help sections as control trees,
 * and moves company profile, numbering sequences, payment methods and bank accounts between window
 * fields and editing controls. Load and Refresh methods copy state from fields such as _company,
 * _invoiceSeq, _methods and _accounts into controls. Save methods write control values back into
 * those same objects and persist them through IConfigurationService, resolved from a new DI scope
 * for each save. Sequence editors change their InvoiceSequence objects on every edit, so saving
 * numbering only persists objects that are already updated.
 */
using QuadeRa.Application.Configuration;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.IO;

namespace RenveDex;

public sealed partial class ConfigurationWindow : Window
{
    /// <summary>
    /// Two columns: the editor stretches to fill the remaining width, while the shared
    /// _appearancePreview element sits in an Auto-width column sized to its content. A preview
    /// refresh is scheduled once the layout is assembled.
    /// </summary>
    private UIElement AppearanceForm()
    {
        var layout = new Grid { ColumnSpacing = 24 };
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var editor = Form(
            new TextBlock { Text = "Wygląd faktur", FontSize = 18, FontWeight = FontWeights.SemiBold },
            new TextBlock { Text = "Logo, skalowanie i pozycja są dostępne w sekcji Logo." },
            _appearanceAccent, _appearanceFooter, _appearanceFooterText, _appearanceLanguage,
            ButtonRow(AsyncButton("Zapisz wygląd", SaveAppearanceAsync), AsyncButton("Podgląd PDF", PreviewPdfAsync)));
        Grid.SetColumn(_appearancePreview, 1);
        layout.Children.Add(editor);
        layout.Children.Add(_appearancePreview);
        ScheduleAppearancePreview();
        return layout;
    }

    /// <summary>
    /// The Ministry of Finance lookup needs no key and only offers a test. The GUS key section has
    /// save, clear, test and help actions around _gusStatus and _gusKey.
    /// </summary>
    private UIElement IntegrationsForm()
    {
        return Form(new TextBlock { Text = "Dane firm z Polski", FontSize = 18, FontWeight = FontWeights.SemiBold },
            new TextBlock { Text = "Ministerstwo Finansów - Wykaz podatników VAT", FontWeight = FontWeights.SemiBold },
            new TextBlock { Text = "Status: Gotowe" },
            new TextBlock { Text = "Nie wymaga klucza API" },
            AsyncButton("Przetestuj", TestMfAsync),
            new TextBlock { Text = "GUS BIR - opcjonalnie", FontWeight = FontWeights.SemiBold },
            new TextBlock { Text = "Opcjonalne. Podstawowe pobieranie danych działa bez klucza przez API Ministerstwa Finansów." },
            _gusStatus, _gusKey,
            ButtonRow(AsyncButton("Zapisz", SaveGusAsync), AsyncButton("Usuń", ClearGusAsync), AsyncButton("Testuj", TestGusAsync), AsyncButton("Jak uzyskać klucz?", OpenGusHelpAsync)));
    }

    private UIElement HelpForm()
    {
        // The packaged logo is scaled uniformly to fit 220 px wide and at most 86 px high, keeping
        // its aspect ratio.
        var logo = new Image
        {
            Source = new BitmapImage(new Uri("ms-appx:///Assets/kwitura-logo.png")),
            Width = 220,
            MaxHeight = 86,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 4)
        };
        var website = new TextBlock { Text = WebsiteDisplay, FontWeight = FontWeights.SemiBold };
        var email = new TextBlock { Text = SupportEmail, FontWeight = FontWeights.SemiBold };
        return Form(new TextBlock { Text = HelpSection, FontSize = 22, FontWeight = FontWeights.SemiBold }, new TextBlock { Text = "Informacje o programie, kontakt i zgłaszanie problemów.", Opacity = .76 },
            logo,
            new TextBlock { Text = ProductName, FontSize = 20, FontWeight = FontWeights.SemiBold },
            new TextBlock { Text = "Wersja " + AppVersion(), Opacity = .78 },
            new TextBlock { Text = "Program stworzony przez", Opacity = .68, Margin = new Thickness(0, 8, 0, 0) },
            new TextBlock { Text = CompanyName, FontWeight = FontWeights.SemiBold },
            website,
            email,
            ButtonRow(AsyncButton("Odwiedź stronę", OpenWebsiteAsync)),
            Divider(),
            new TextBlock { Text = "Potrzebujesz pomocy?", FontSize = 18, FontWeight = FontWeights.SemiBold },
            new TextBlock { Text = "Masz pytanie, sugestię lub znalazłeś błąd?", Opacity = .78 },
            ButtonRow(AsyncButton("Zgłoś błąd lub sugestię", ReportIssueAsync), AsyncButton("Napisz e-mail", ContactEmailAsync)));
    }

    /// <summary>
    /// Null optional strings are shown as empty text. An unknown country code falls back to the
    /// first catalog entry. VAT status and logo alignment are matched by item Tag, falling back to
    /// the first item. A missing logo width defaults to 100 and is clamped to 20..200, so a stored
    /// 250 shows as 200. Labels and the preview are refreshed last so they follow the loaded
    /// values.
    /// </summary>
    private void LoadCompanyFields()
    {
        _name.Text = _company.Name; _address.Text = _company.Address ?? string.Empty; _city.Text = _company.City ?? string.Empty; _postal.Text = _company.PostalCode ?? string.Empty;
        _phone.Text = _company.Phone ?? string.Empty; _email.Text = _company.Email ?? string.Empty; _www.Text = _company.Website ?? string.Empty; _tax.Text = _company.TaxIdentifier ?? string.Empty; _reg.Text = _company.RegistrationNumber ?? string.Empty;
        _country.SelectedItem = CountryCatalog.All.FirstOrDefault(x => x.Code == _company.CountryCode) ?? CountryCatalog.All[0];
        _vat.SelectedItem = _vat.Items.Cast<ComboBoxItem>().FirstOrDefault(x => Equals(x.Tag, _company.VatStatus)) ?? _vat.Items[0];
        _logoWidth.Value = Math.Clamp(_company.LogoWidth ?? 100, 20, 200);
        _logoAlign.SelectedItem = _logoAlign.Items.Cast<ComboBoxItem>().FirstOrDefault(x => Equals(x.Tag, _company.LogoAlignment)) ?? _logoAlign.Items[0];
        UpdateCountryLabels();
        ApplyLogoPreviewSettings();
    }

    /// <summary>
    /// Updates _company in place before persisting, so if the save call throws, the in-memory
    /// profile already holds the edits. The name is trimmed, and other text fields go through
    /// Empty. A VAT item without a VatStatus tag saves as NotRegistered. The logo width is rounded,
    /// so 137.6 becomes 138.
    /// </summary>
    private async Task SaveCompanyAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var country = _country.SelectedItem as CountryOption ?? CountryCatalog.All[0];
        _company.Name = _name.Text.Trim(); _company.Address = Empty(_address.Text); _company.City = Empty(_city.Text); _company.PostalCode = Empty(_postal.Text); _company.CountryCode = country.Code; _company.Phone = Empty(_phone.Text); _company.Email = Empty(_email.Text); _company.Website = Empty(_www.Text); _company.TaxIdentifier = Empty(_tax.Text); _company.RegistrationNumber = Empty(_reg.Text); _company.VatStatus = _vat.SelectedItem is ComboBoxItem vat && vat.Tag is VatStatus status ? status : VatStatus.NotRegistered;
        _company.LogoWidth = (int)Math.Round(_logoWidth.Value); _company.LogoAlignment = SelectedLogoAlignment();
        await scope.ServiceProvider.GetRequiredService<IConfigurationService>().SaveCompanyProfileAsync(_company);
        Saved("Zapisano");
    }

    private async Task RemoveLogoAsync()
    {
        // Persisting goes through SaveCompanyAsync, which also writes any other pending edits from
        // the company fields along with the cleared logo path.
        _company.LogoPath=null; _logoPreview.Source=null; await SaveCompanyAsync();
    }

    private void LoadLogoPreview()
    {
        // With no logo path, the early return also skips ApplyLogoPreviewSettings.
        if (string.IsNullOrWhiteSpace(_company.LogoPath)) { _logoPreview.Source = null; return; }
        // LogoPath is combined with the QuadeRa folder under LocalApplicationData. If the file is
        // missing, the preview is left empty instead of throwing.
        string path = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuadeRa"), _company.LogoPath);
        _logoPreview.Source = File.Exists(path) ? new BitmapImage(new Uri(path)) : null;
        ApplyLogoPreviewSettings();
    }

    private void ApplyLogoPreviewSettings()
    {
        // The label and the width both come from the same percentage value. At 150, the label
        // reads "150%" and the preview is 180 × 1.5 = 270 px wide.
        _logoScaleText.Text = $"{Math.Round(_logoWidth.Value):0}%";
        _logoPreview.Width = 180 * (_logoWidth.Value / 100.0);
        _logoPreview.HorizontalAlignment = SelectedLogoAlignment() switch
        {
            LogoAlignment.Center => HorizontalAlignment.Center,
            LogoAlignment.Right => HorizontalAlignment.Right,
            _ => HorizontalAlignment.Left
        };
    }

    /// <summary>
    /// Falls back to Left when nothing is selected or the selected item's Tag is not a
    /// LogoAlignment.
    /// </summary>
    private LogoAlignment SelectedLogoAlignment() => _logoAlign.SelectedItem is ComboBoxItem x && x.Tag is LogoAlignment alignment ? alignment : LogoAlignment.Left;

    /// <summary>
    /// Rebuilds the panel from scratch. An editor appears only for sequences that are loaded, and
    /// the save button is always placed last.
    /// </summary>
    private void RefreshNumbering()
    {
        _numberingPanel.Children.Clear();
        if (_invoiceSeq is not null) _numberingPanel.Children.Add(SequenceEditor("Faktura", _invoiceSeq));
        if (_proformaSeq is not null) _numberingPanel.Children.Add(SequenceEditor("Proforma", _proformaSeq));
        _numberingPanel.Children.Add(AsyncButton("Zapisz numerację", SaveNumberingAsync));
    }

    /// <summary>
    /// Precondition: seq.Mode must be one of the three listed modes, or First throws. Each handler
    /// writes straight into seq and recomputes the next-number preview for today's date. A cleared
    /// NumberBox (NaN) is stored as 0. A selection without a mode tag leaves seq.Mode unchanged but
    /// still refreshes the preview.
    /// </summary>
    private UIElement SequenceEditor(string title, InvoiceSequence seq)
    {
        var mode = Combo("Tryb", ModeItem("Ciągła", InvoiceSequenceMode.Continuous), ModeItem("Roczna", InvoiceSequenceMode.YearAndNumber), ModeItem("Miesięczna", InvoiceSequenceMode.Monthly));
        mode.SelectedItem = mode.Items.Cast<ComboBoxItem>().First(x => Equals(x.Tag, seq.Mode));
        var prefix = Box("Prefix");
        prefix.Text = seq.Prefix;
        var last = new NumberBox { Header = "Ostatni numer", Value = seq.LastNumber, Minimum = 0 };
        var preview = new TextBlock { Text = InvoiceNumberFormatter.Preview(seq, DateOnly.FromDateTime(DateTime.Today)).NextNumber, FontWeight = FontWeights.SemiBold };
        prefix.TextChanged += (_, _) => { seq.Prefix = prefix.Text; preview.Text = InvoiceNumberFormatter.Preview(seq, DateOnly.FromDateTime(DateTime.Today)).NextNumber; };
        last.ValueChanged += (_, e) => { seq.LastNumber = (int)(double.IsNaN(e.NewValue) ? 0 : e.NewValue); preview.Text = InvoiceNumberFormatter.Preview(seq, DateOnly.FromDateTime(DateTime.Today)).NextNumber; };
        mode.SelectionChanged += (_, _) => { if (mode.SelectedItem is ComboBoxItem x && x.Tag is InvoiceSequenceMode m) seq.Mode = m; preview.Text = InvoiceNumberFormatter.Preview(seq, DateOnly.FromDateTime(DateTime.Today)).NextNumber; };
        return Form(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold }, mode, prefix, last, new TextBlock { Text = "Preview" }, preview);
    }

    /// <summary>
    /// The sequences already carry the edits made in SequenceEditor, so they are persisted as they
    /// are. Null sequences are skipped.
    /// </summary>
    private async Task SaveNumberingAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<IConfigurationService>();
        if (_invoiceSeq is not null) await settings.SaveInvoiceSequenceAsync(_invoiceSeq);
        if (_proformaSeq is not null) await settings.SaveInvoiceSequenceAsync(_proformaSeq);
        Saved("Zapisano");
    }

    /// <summary>
    /// Each checkbox keeps its PaymentMethod in Tag, which is how SaveMethodsAsync maps the checked
    /// state back to the right method.
    /// </summary>
    private void RefreshMethods()
    {
        _methodsPanel.Children.Clear();
        foreach (var method in _methods.OrderBy(x => x.SortOrder))
            _methodsPanel.Children.Add(new CheckBox { Content = PaymentMethodName(method.Type), IsChecked = method.IsActive, Tag = method });
    }

    private async Task SaveMethodsAsync()
    {
        // An indeterminate or null check state counts as inactive. The whole _methods list is then
        // saved, including methods without a checkbox.
        foreach (var box in _methodsPanel.Children.OfType<CheckBox>()) if (box.Tag is PaymentMethod method) method.IsActive = box.IsChecked == true;
        using var scope = _scopeFactory.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IConfigurationService>().SavePaymentMethodsAsync(_methods);
        Saved("Formy płatności zapisane");
    }

    /// <summary>
    /// Active accounts come first, because true sorts above false in descending order, then
    /// accounts are ordered by Type and Label. The first account is selected if nothing is
    /// selected, and an empty list shows the placeholder instead.
    /// </summary>
    private void RefreshAccounts()
    {
        _accountsList.Items.Clear();
        foreach (var account in _accounts.OrderByDescending(x => x.IsActive).ThenBy(x => x.Type).ThenBy(x => x.Label))
            _accountsList.Items.Add(CreateAccountItem(account));
        if (_accountsList.SelectedItem is null && _accountsList.Items.Count > 0) _accountsList.SelectedIndex = 0;
        if (_accountsList.Items.Count==0) ShowAccountPlaceholder("Wybierz rachunek z listy.");
    }
}
