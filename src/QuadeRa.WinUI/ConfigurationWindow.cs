/*
 * Builds a settings window whose left navigation pane switches between sections such as company
 * data, logo, numbering, payment methods, accounts, backups, invoice appearance and integrations.
 * Every input control is a field, so values survive switching sections. Each section's view is
 * built on first display and then cached in _sectionViews. LoadAsync is started at the end of the
 * constructor. Until _loaded becomes true, navigation changes only move the selection and do not
 * build or show any view. ShowSection is the single place where a view is built, cached and put
 * into _sectionHost.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using QuadeRa.Application.Abstractions;
using QuadeRa.Application.Configuration;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;

namespace RenveDex;
public sealed partial class ConfigurationWindow : Window
{
    private const string ProductName = "Kwitura";
    private const string CompanyName = "Sample Studio";
    private const string WebsiteDisplay = "sample-studio.example";
    private const string WebsiteUrl = "https://sample-studio.example";
    private const string SupportEmail = "kontakt@sample-studio.example";
    private const string HelpSection = "Pomoc i informacje";
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly NavigationView _nav;
    private readonly InfoBar _feedback = new() { IsOpen = false, Severity = InfoBarSeverity.Success };
    private readonly ContentControl _sectionHost = new();
    /// <summary>
    /// Keyed by the section name, which is also each item's Tag, so the Tag string read from a
    /// selection maps straight back to a key here.
    /// </summary>
    private readonly Dictionary<string, NavigationViewItem> _items = [];
    /// <summary>
    /// Holds views already built, so later visits reuse the same element tree instead of building
    /// new controls.
    /// </summary>
    private readonly Dictionary<string, UIElement> _sectionViews = [];
    /// <summary>
    /// Remembers the section last shown, so ShowSection can skip re-showing it.
    /// </summary>
    private string? _currentSection;

    // Ogólne
    private readonly ComboBox _settingsCurrency = Combo("Domyślna waluta", CurrencyCatalog.Common);
    /// <summary>
    /// A Minimum of 0 keeps the default payment term from going negative, and the initial value of
    /// 7 applies until other values are loaded.
    /// </summary>
    private readonly NumberBox _settingsDueDays = new() { Header = "Domyślny termin płatności", Minimum = 0, Value = 7 };
    private readonly CheckBox _settingsAskClose = new() { Content = "Pytaj o zapisanie przed zamknięciem" };

    // Dane firmy
    private readonly TextBox _name = Box("Nazwa firmy *"), _address = Box("Adres *"), _city = Box("Miejscowość *"), _postal = Box("Kod pocztowy *");
    private readonly TextBox _phone = Box("Telefon"), _email = Box("E-mail"), _www = Box("WWW"), _tax = Box("NIP / VAT"), _reg = Box("REGON");
    private readonly ComboBox _country = Combo("Kraj *", CountryCatalog.All);
    private readonly ComboBox _vat = Combo("Status VAT", VatItem("Niezarejestrowany do VAT", VatStatus.NotRegistered), VatItem("Zarejestrowany do VAT", VatStatus.Registered));

    // Logo
    private readonly Border _logoFrame = new() { Width = 260, Height = 140, BorderThickness = new(1), Padding = new(10), HorizontalAlignment = HorizontalAlignment.Left };
    private readonly Image _logoPreview = new() { Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Ranges from 20 to 200 in steps of 5, and its starting value of 100 matches the "100%" shown
    /// in _logoScaleText.
    /// </summary>
    private readonly Slider _logoWidth = new() { Header = "Skaluj", Minimum = 20, Maximum = 200, Value = 100, StepFrequency = 5 };
    private readonly TextBlock _logoScaleText = new() { Text = "100%", VerticalAlignment = VerticalAlignment.Center };
    private readonly ComboBox _logoAlign = Combo("Wyrównanie", AlignmentItem("Lewo", LogoAlignment.Left), AlignmentItem("Środek", LogoAlignment.Center), AlignmentItem("Prawo", LogoAlignment.Right));

    // Numeracja
    private readonly StackPanel _numberingPanel = new() { Spacing = 20 };

    // Formy płatności
    private readonly StackPanel _methodsPanel = new() { Spacing = 10 };

    // Rachunki
    private readonly ListView _accountsList = new() { MinHeight = 300, SelectionMode = ListViewSelectionMode.Single, HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly ContentControl _accountEditorHost = new();
    private Guid? _selectedAccountId;

    // Kopie
    private readonly TextBlock _backupLast = new() { Text = "Ostatnia kopia: brak" }, _backupLocation = new();
    private readonly CheckBox _backupAuto = new() { Content = "Automatyczne kopie bezpieczeństwa" };

    // Wygląd faktur
    private readonly CheckBox _appearanceFooter = new() { Content = "Pokaż stopkę na fakturze", IsChecked = true };
    private readonly TextBox _appearanceFooterText = Box("Treść stopki"), _appearanceAccent = Box("Kolor akcentu");
    private readonly ComboBox _appearanceLanguage = Combo("Język dokumentu", "Polski", "Angielski");
    private readonly Border _appearancePreview = new() { Width = 360, Height = 510, Background = new SolidColorBrush(Colors.White), Padding = new(8), BorderThickness = new(1) };
    private readonly Image _appearancePreviewImage = new() { Stretch = Stretch.Uniform };
    /// <summary>
    /// Stays null until something creates it, which is why it is declared nullable.
    /// </summary>
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _appearancePreviewTimer;

    // Integracje
    private readonly PasswordBox _gusKey = new() { Header = "Klucz GUS BIR" };
    private readonly TextBlock _gusStatus = new() { Text = "Status: Nie skonfigurowano" };

    /// <summary>
    /// Serves as a placeholder profile with only the country code set, used until loaded data
    /// replaces it.
    /// </summary>
    private CompanyProfile _company = new() { CountryCode = "PL" };
    private InvoiceSequence? _invoiceSeq, _proformaSeq; private List<PaymentMethod> _methods = []; private List<PaymentAccount> _accounts = [];
    /// <summary>
    /// Gates ShowSection in both the navigation handler and SelectSection, so no section view is
    /// built before loading sets this.
    /// </summary>
    private bool _loaded;

    public event EventHandler? ConfigurationSaved;

    public ConfigurationWindow(IServiceScopeFactory scopeFactory, string? section = null)
    {
        _scopeFactory = scopeFactory;
        Title = "Konfiguracja";
        AppWindow.SetIcon("Assets/Kwitura.ico");
        AppWindow.Resize(new Windows.Graphics.SizeInt32(940, 740));
        // Falls back to null through `as` if the theme resource is not a Brush, which leaves the
        // logo frame without a border colour.
        _logoFrame.BorderBrush = Application.Current.Resources["CardStrokeColorDefaultBrush"] as Brush;
        _logoFrame.Child = _logoPreview;
        // Two separate handlers are attached to the slider, and both run on each change: one
        // updates the logo preview and one schedules the appearance preview.
        _logoWidth.ValueChanged += (_, _) => ApplyLogoPreviewSettings();
        _logoWidth.ValueChanged += (_, _) => ScheduleAppearancePreview();
        _logoAlign.SelectionChanged += (_, _) => { ApplyLogoPreviewSettings(); ScheduleAppearancePreview(); };
        _appearanceAccent.TextChanged += (_, _) => ScheduleAppearancePreview();
        _appearanceFooterText.TextChanged += (_, _) => ScheduleAppearancePreview();
        _appearanceFooter.Checked += (_, _) => ScheduleAppearancePreview();
        _appearanceFooter.Unchecked += (_, _) => ScheduleAppearancePreview();
        _appearanceLanguage.SelectionChanged += (_, _) => ScheduleAppearancePreview();
        _country.SelectionChanged += (_, _) => UpdateCountryLabels();

        _nav = new NavigationView { PaneDisplayMode = NavigationViewPaneDisplayMode.Left, IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed, IsSettingsVisible = false };
        // Acts as the pane footer button, labelled with the version from AppVersion, and opens the
        // help section rather than a separate page.
        var help = new Button { Content = "Kwitura · v" + AppVersion(), Margin = new(12,10,12,14), Padding = new(8,5,8,5), FontSize = 12, Opacity = 0.72, HorizontalAlignment = HorizontalAlignment.Left, Background = new SolidColorBrush(Colors.Transparent), BorderBrush = new SolidColorBrush(Colors.Transparent) };
        help.Click += (_, _) => SelectSection(HelpSection);
        ToolTipService.SetToolTip(help, "Otwórz Pomoc i informacje");
        _nav.PaneFooter = help;

        // Each name is used as the item's text, its Tag and its _items key, so all three always
        // agree.
        foreach (var sectionName in new[] { "Ogólne", "Dane firmy", "Logo", "Numeracja", "Formy płatności", "Rachunki", "Kopie bezpieczeństwa", "Wygląd faktur", "Integracje", HelpSection })
        {
            var item = new NavigationViewItem { Content = sectionName, Tag = sectionName, Icon = new SymbolIcon(ConfigIcon(sectionName)) };
            _items[sectionName] = item; _nav.MenuItems.Add(item);
        }
        // Ignored while not yet loaded. If an item has no Tag, the general section "Ogólne" is
        // shown.
        _nav.SelectionChanged += (_, e) => { if (_loaded) ShowSection(((NavigationViewItem)e.SelectedItem).Tag?.ToString() ?? "Ogólne"); };
        Content = _nav;

        // The feedback bar sits above the section host inside one scroll area, so messages stay at
        // the top of whichever section is shown.
        _nav.Content = Scroll(Form([_feedback, _sectionHost]));
        var requestedSection = string.IsNullOrWhiteSpace(section) ? "Ogólne" : section;
        // An empty or unknown requested section selects the "Ogólne" item. Any selection event
        // raised here is dropped because _loaded is still false.
        _nav.SelectedItem = _items.TryGetValue(requestedSection, out var requestedItem) ? requestedItem : _items["Ogólne"];
        // Called without await, so the constructor returns before loading has finished.
        LoadAsync();
    }

    /// <summary>
    /// For an empty or whitespace name, "Ogólne" is both selected and shown. For a name not in
    /// _items, only the "Ogólne" item is selected, while ShowSection still gets the raw name. That
    /// name falls to the default branch of the switch and is cached under its own key.
    /// </summary>
    public void SelectSection(string section)
    {
        var target = string.IsNullOrWhiteSpace(section) ? "Ogólne" : section;
        _nav.SelectedItem = _items.TryGetValue(target, out var item) ? item : _items["Ogólne"];
        // Setting SelectedItem can already have shown the section through the navigation handler.
        // In that case this second call stops at the early return in ShowSection.
        if (_loaded) ShowSection(target);
    }

    private void ShowSection(string section)
    {
        // Returns only when the same section is already in the host. The null check still lets the
        // first display through after _currentSection has been set.
        if (section == _currentSection && _sectionHost.Content is not null) return;
        _currentSection = section;
        // Hides any message from the previous section, so it does not carry over.
        _feedback.IsOpen = false;
        if (!_sectionViews.TryGetValue(section, out var view))
        {
            // The default branch builds the general settings form. It covers "Ogólne" and any name
            // not listed here.
            view = section switch
            {
                "Dane firmy" => CompanyForm(),
                "Logo" => LogoForm(),
                "Numeracja" => _numberingPanel,
                "Formy płatności" => Form([_methodsPanel, AsyncButton("Zapisz formy płatności", SaveMethodsAsync)]),
                "Rachunki" => AccountsForm(),
                "Kopie bezpieczeństwa" => BackupForm(),
                "Wygląd faktur" => AppearanceForm(),
                "Integracje" => IntegrationsForm(),
                HelpSection => HelpForm(),
                _ => Form([_settingsCurrency, _settingsDueDays, _settingsAskClose], AsyncButton("Zapisz ustawienia", SaveSettingsAsync))
            };
            _sectionViews[section] = view;
        }
        // Clearing first makes the host let go of its old child before the cached view is set, so
        // a reused view is attached again even when it is the same object.
        _sectionHost.Content = null;
        _sectionHost.Content = view;
    }

    /// <summary>
    /// Lays out nine auto-height rows over two equal star columns, with the save button in the last
    /// row. The numbers passed to AddPair and AddLeft are per-field sizes given to those helpers.
    /// </summary>
    private UIElement CompanyForm()
    {
        var grid = new Grid { RowSpacing = 12, ColumnSpacing = 16, HorizontalAlignment = HorizontalAlignment.Stretch };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 0 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 0 });
        for (var row = 0; row < 9; row++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AddFull(grid, 0, _name); AddFull(grid, 1, _address); AddPair(grid, 2, _city, _postal, 320, 170); AddFull(grid, 3, _country);
        AddPair(grid, 4, _phone, _email, 280, 320); AddFull(grid, 5, _www); AddPair(grid, 6, _tax, _reg, 240, 320); AddLeft(grid, 7, _vat, 320);
        AddLeft(grid, 8, AsyncButton("Zapisz dane firmy", SaveCompanyAsync), 0);
        return grid;
    }

    /// <summary>
    /// Uses a compact layout only when the grid has a measured width below 700. A width of 0,
    /// meaning not yet measured, keeps the two-column layout.
    /// </summary>
    private static void ApplyCompanyGridLayout(Grid grid)
    {
        var compact = grid.ActualWidth > 0 && grid.ActualWidth < 700;
        foreach (var child in grid.Children.OfType<FrameworkElement>())
        {
            // Leaves alone any child that already spans both columns.
            if (Grid.GetColumnSpan(child) == 2) continue;
            // The first time a child is seen, its column is stored in Tag, and later calls read it
            // back from there. For example, a field in column 1 at width 600 moves to column 0
            // with a span of 2.
            var original = child.Tag is int i ? i : Grid.GetColumn(child);
            child.Tag ??= original;
            if (compact)
            {
                Grid.SetColumn(child, 0);
                Grid.SetColumnSpan(child, 2);
            }
            else
            {
                // The wide layout places each child it handles back in the column kept in Tag,
                // with a span of 1.
                Grid.SetColumn(child, original);
                Grid.SetColumnSpan(child, 1);
            }
        }
    }
    /// <summary>
    /// Reuses the company save handler for its save button instead of having a separate logo save.
    /// </summary>
    private UIElement LogoForm() => Form([
        ButtonRow(AsyncButton("Wybierz logo", PickLogoAsync), AsyncButton("Usuń logo", RemoveLogoAsync)),
        _logoFrame,
        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { _logoWidth, _logoScaleText } },
        _logoAlign,
        AsyncButton("Zapisz logo", SaveCompanyAsync)]);

    /// <summary>
    /// Removing the handler before adding it keeps exactly one subscription even if this form is
    /// built more than once.
    /// </summary>
    private UIElement AccountsForm()
    {
        _accountsList.SelectionChanged -= AccountsList_SelectionChanged;
        _accountsList.SelectionChanged += AccountsList_SelectionChanged;
        var add = AsyncButton("+ Dodaj rachunek", AddAccountAsync);
        var left = new StackPanel { Spacing = 10, Children = { add, _accountsList } };
        var grid = new Grid { ColumnSpacing = 18, MinHeight = 520 };
        // Splits the width 38/62 between the list and the editor. With the minimum widths and
        // spacing, the grid needs at least 280 + 18 + 420 = 718 pixels before the columns stop
        // shrinking.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.38, GridUnitType.Star), MinWidth = 280 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.62, GridUnitType.Star), MinWidth = 420 });
        grid.Children.Add(left);
        Grid.SetColumn(_accountEditorHost, 1);
        grid.Children.Add(_accountEditorHost);
        // Fills the account list as soon as this section's view is first built.
        RefreshAccounts();
        return grid;
    }

    /// <summary>
    /// Groups the three backup actions in one row, while saving the automatic-backup setting has
    /// its own button.
    /// </summary>
    private UIElement BackupForm() => Form([
        new TextBlock { Text = "Kopie bezpieczeństwa", FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold }, _backupLast, _backupLocation, _backupAuto,
        ButtonRow(AsyncButton("Utwórz kopię teraz", CreateBackupAsync), AsyncButton("Otwórz folder", OpenBackupFolderAsync), AsyncButton("Przywróć z pliku", RestoreBackupAsync)),
        AsyncButton("Zapisz ustawienia kopii", SaveBackupSettingsAsync)]);
}
