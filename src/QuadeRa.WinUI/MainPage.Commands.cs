/*
 * Sets up the invoice editing page and routes its buttons to invoice work. The constructor fills
 * the currency and country pickers and re-runs the layout on load and on every resize. Navigation
 * supplies the service scope factory and then starts a new invoice. Each button handler passes a
 * label and a task to RunAsync. NewInvoiceAsync gets a draft from a scoped service, gives it a
 * number, reloads the customer and payment lists while _loadingUi is raised, and shows the invoice
 * on the page.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using QuadeRa.Application.Configuration;
using QuadeRa.Application.Customers;
using QuadeRa.Application.Invoices;
using QuadeRa.Application.Payments;
using QuadeRa.Domain.Entities;

namespace RenveDex;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Bound to LinesList in the constructor, so clearing or adding rows here updates the list on
    /// screen directly.
    /// </summary>
    private readonly ObservableCollection<InvoiceLineRow> _lines = new();
    private Invoice _invoice = new();
    /// <summary>
    /// Holds null until OnNavigatedTo assigns it, so nothing may create a scope before navigation
    /// has run.
    /// </summary>
    private IServiceScopeFactory _scopeFactory = null!;
    private ConfigurationWindowManager _configurationWindowManager = null!;
    private List<CustomerOption> _customerOptions = [];
    private List<PaymentMethodOption> _paymentMethodOptions = [];
    private List<PaymentAccountOption> _paymentAccountOptions = [];
    private Guid? _selectedCustomerId;
    /// <summary>
    /// Raised only while LoadLookupsAsync rebinds the pickers and sets their selections, and
    /// lowered at the end of that method.
    /// </summary>
    private bool _loadingUi;
    private string? _lastPdfPath;
    private string _lastCustomerCountryCode = "PL";
    private bool _contentDialogOpen;
    private bool _suppressCustomerCountryChange;
    private CompanyLookupSource _customerLookupSource;
    private bool _mfCountryMismatchAccepted;
    private bool _printInProgress;
    private InvoicePaymentSummary _paymentSummary;

    public MainPage()
    {
        // Must run first, because the lines that follow reach named controls that it creates.
        InitializeComponent();
        LinesList.ItemsSource = _lines;
        foreach (var currency in CurrencyCatalog.Common) CurrencyBox.Items.Add(currency);
        foreach (var country in CountryCatalog.All) CustomerCountryBox.Items.Add(country);
        // Loaded lays the page out with its first real width, and SizeChanged repeats that for
        // each later resize.
        Loaded += (_, _) => ApplyResponsiveLayout(ActualWidth);
        SizeChanged += (_, args) => ApplyResponsiveLayout(args.NewSize.Width);
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // The navigation parameter must be an IServiceScopeFactory, or this cast throws before any
        // invoice loads.
        _scopeFactory = (IServiceScopeFactory)e.Parameter;
        // Built only after the factory is assigned, because it is given that factory.
        _configurationWindowManager = new ConfigurationWindowManager(_scopeFactory);
        // The first invoice appears only after the services are available, so it is started here
        // and not in the constructor.
        await RunAsync("inicjalizacja", NewInvoiceAsync);
    }

    private async void New_Click(object sender, RoutedEventArgs e) => await RunAsync("nowa faktura", NewInvoiceAsync);
    private async void Save_Click(object sender, RoutedEventArgs e) => await RunAsync("zapis draftu", SaveDraftAsync);
    private async void Open_Click(object sender, RoutedEventArgs e) => await RunAsync("otwarcie draftu", OpenDraftAsync);
    private async void AddCustomer_Click(object sender, RoutedEventArgs e) => await RunAsync("dodanie odbiorcy", AddCustomerAsync);
    private async void AddProduct_Click(object sender, RoutedEventArgs e) => await RunAsync("dodanie produktu", AddProductAsync);
    private async void ChooseProduct_Click(object sender, RoutedEventArgs e) => await RunAsync("wybór produktu", ChooseProductAsync);
    private async void Validate_Click(object sender, RoutedEventArgs e) => await RunAsync("weryfikacja", ValidateAsync);
    private async void Issue_Click(object sender, RoutedEventArgs e) => await RunAsync("wystawienie", IssueDocumentAsync);
    private async void Correction_Click(object sender, RoutedEventArgs e) => await RunAsync("korekta", CreateCorrectionAsync);
    private async void Pdf_Click(object sender, RoutedEventArgs e) => await RunAsync("PDF", PdfAsync);
    private async void Print_Click(object sender, RoutedEventArgs e) => await RunAsync("druk", PrintAsync);
    private async void InvoiceRegister_Click(object sender, RoutedEventArgs e) => await RunAsync("lista faktur", ShowInvoiceRegisterAsync);
    private async void Configuration_Click(object sender, RoutedEventArgs e) => await RunAsync("konfiguracja", () => OpenConfigurationAsync(null));
    private async void AccountsConfiguration_Click(object sender, RoutedEventArgs e) => await RunAsync("konfiguracja rachunków", () => OpenConfigurationAsync("Rachunki"));

    private async Task NewInvoiceAsync()
    {
        ClearInvoiceValidationState();
        // The scope stays alive to the end of the method because LoadLookupsAsync uses its
        // provider as well.
        using var scope = Scope();
        var draftService = scope.ServiceProvider.GetRequiredService<IInvoiceDraftService>();
        _invoice = await draftService.CreateNewDraftAsync();
        // The quoted slashes in the format stay literal whatever the culture's date separator is,
        // so a blank number becomes FV followed by year, month and day joined by slashes.
        if (string.IsNullOrWhiteSpace(_invoice.InvoiceNumber)) _invoice.InvoiceNumber = $"FV/{DateTime.Today:yyyy'/'MM'/'dd}";
        _invoice.InvoiceNumber = EnsureInternalInvoiceNumber(_invoice.InvoiceNumber, null);
        // Rows from the previous invoice are removed before the new invoice is shown.
        _lines.Clear();
        await LoadLookupsAsync(scope.ServiceProvider);
        LoadInvoiceToUi();
        UpdateDocumentState();
        LastSaveText.Text = "Nie zapisano";
        ShowStatus("Nowa faktura gotowa.");
    }

    private async Task LoadLookupsAsync(IServiceProvider provider)
    {
        _loadingUi = true;
        var customerService = provider.GetRequiredService<ICustomerService>();
        var customers = await customerService.SearchAsync(new CustomerSearchOptions(null, false, 200));
        // Every customer returned becomes an option, and the same list feeds the suggestion box.
        _customerOptions = customers.Select(CustomerOption.From).ToList();
        CustomerSuggestBox.ItemsSource = _customerOptions;

        var config = provider.GetRequiredService<IConfigurationService>();
        var methods = await config.GetPaymentMethodsAsync();
        // Inactive payment methods are filtered out, so an invoice that stores an inactive
        // method's id finds no match when the selection is set below.
        _paymentMethodOptions = methods.Where(x => x.IsActive).Select(PaymentMethodOption.From).ToList();
        PaymentMethodBox.ItemsSource = _paymentMethodOptions;
        PaymentMethodBox.DisplayMemberPath = nameof(PaymentMethodOption.DisplayName);
        // One list instance backs both the combo box and the list control.
        PaymentMethodList.ItemsSource = _paymentMethodOptions;
        var accounts = await config.GetPaymentAccountsAsync();
        _paymentAccountOptions = accounts.Where(x => x.IsActive).Select(PaymentAccountOption.From).ToList();
        RefreshAccountChoices();
        PaymentAccountBox.DisplayMemberPath = nameof(PaymentAccountOption.DisplayName);
        // Selections are set only after both option lists are bound, so the invoice's stored ids
        // can be matched against the loaded options.
        SelectPaymentMethod(_invoice.PaymentMethodId);
        SelectPaymentAccount(_invoice.PaymentAccountId);
        _loadingUi = false;
    }


    private void ApplyResponsiveLayout(double width)
    {
        // The two thresholds give three bands: at width 1300 the page is wide, at 1100 it is
        // neither wide nor compact, and at 900 it is compact.
        var wide = width >= 1250;
        var compact = width < 1000;

        // Outside the wide band the summary column collapses to zero width, and the summary panel
        // moves below the lines into row 3.
        SummaryColumn.Width = wide ? new GridLength(340) : new GridLength(0);
        MainContentGrid.ColumnSpacing = wide ? 18 : 0;
        ValidationBar.SetValue(Grid.ColumnSpanProperty, wide ? 2 : 1);
        SummaryPanel.SetValue(Grid.ColumnProperty, wide ? 1 : 0);
        SummaryPanel.SetValue(Grid.RowProperty, wide ? 1 : 3);
        SummaryPanel.SetValue(Grid.RowSpanProperty, wide ? 3 : 1);
        // The lines and the additional info panel always stay in column 0, whatever the band.
        LinesContainer.SetValue(Grid.ColumnProperty, 0);
        LinesContainer.SetValue(Grid.RowProperty, 2);
        AdditionalInfoPanel.SetValue(Grid.ColumnProperty, 0);
        // In the wide band the summary spans rows 1 to 3, so the additional info panel can sit in
        // row 3 beside it. Otherwise it moves down to row 4, below the summary.
        AdditionalInfoPanel.SetValue(Grid.RowProperty, wide ? 3 : 4);

        if (compact)
        {
            DocumentInfoColumn.Width = new GridLength(1, GridUnitType.Star);
            // In the compact band the customer column has zero width, so the customer panel is
            // moved under the document panel in column 0, row 1.
            CustomerInfoColumn.Width = new GridLength(0);
            TopInfoGrid.ColumnSpacing = 0;
            TopInfoGrid.RowSpacing = 12;
            DocumentInfoPanel.SetValue(Grid.ColumnProperty, 0);
            DocumentInfoPanel.SetValue(Grid.RowProperty, 0);
            CustomerInfoPanel.SetValue(Grid.ColumnProperty, 0);
            CustomerInfoPanel.SetValue(Grid.RowProperty, 1);
            DocumentInfoPanel.CornerRadius = new CornerRadius(8);
            CustomerInfoPanel.CornerRadius = new CornerRadius(8);
            StackAdditionalInfoTiles();
        }
        else
        {
            DocumentInfoColumn.Width = new GridLength(1.55, GridUnitType.Star);
            CustomerInfoColumn.Width = new GridLength(1.05, GridUnitType.Star);
            TopInfoGrid.ColumnSpacing = 0;
            TopInfoGrid.RowSpacing = 0;
            DocumentInfoPanel.SetValue(Grid.ColumnProperty, 0);
            DocumentInfoPanel.SetValue(Grid.RowProperty, 0);
            CustomerInfoPanel.SetValue(Grid.ColumnProperty, 1);
            CustomerInfoPanel.SetValue(Grid.RowProperty, 0);
            // Only in the wide band do the inner corners go square, so the two panels join into
            // one card. In the middle band each panel keeps all four corners rounded.
            DocumentInfoPanel.CornerRadius = wide ? new CornerRadius(8, 0, 0, 8) : new CornerRadius(8);
            CustomerInfoPanel.CornerRadius = wide ? new CornerRadius(0, 8, 8, 0) : new CornerRadius(8);
            RestoreAdditionalInfoTiles();
        }
    }
}
