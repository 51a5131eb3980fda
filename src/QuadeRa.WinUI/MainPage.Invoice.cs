/*
 * Code-behind for the invoice editor page that moves data between the current `_invoice` and its
 * form controls, and runs the draft workflows. `LoadInvoiceToUi` and `LoadCustomerSnapshotToUi`
 * fill the controls from the invoice, and `SyncUiToInvoice` and `ApplyCustomerSnapshotFromUi`
 * write the controls back to it. Save, validate, open and customer/product actions each create a
 * service scope, call an application service and then refresh the form. Save and validate first
 * sync the form, then ask `ConfirmMfCountryConsistencyAsync`, then run validation. `DialogGrid`
 * and `ApplyDialogGridLayout` build two-column dialog grids that fold into one column when narrow.
 */
using QuadeRa.Application.Configuration;
using QuadeRa.Application.Customers;
using QuadeRa.Application.Invoices;
using QuadeRa.Application.Payments;
using QuadeRa.Application.Products;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;
using QuadeRa.Infrastructure.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace RenveDex;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Moves the private-note toggle and panel to column 0, row 1, stacking them under the first
    /// tile; `RestoreAdditionalInfoTiles` puts them back at column 1, row 0.
    /// </summary>
    private void StackAdditionalInfoTiles()
    {
        Grid.SetColumn(PrivateNoteToggleButton, 0);
        Grid.SetRow(PrivateNoteToggleButton, 1);
        Grid.SetColumn(PrivateNotePanel, 0);
        Grid.SetRow(PrivateNotePanel, 1);
    }

    private void RestoreAdditionalInfoTiles()
    {
        Grid.SetColumn(PrivateNoteToggleButton, 1);
        Grid.SetRow(PrivateNoteToggleButton, 0);
        Grid.SetColumn(PrivateNotePanel, 1);
        Grid.SetRow(PrivateNotePanel, 0);
    }

    private void LoadInvoiceToUi()
    {
        // The flag stays true for the whole fill and is cleared only after the last control and
        // line row have been set.
        _loadingUi = true;
        _lastPdfPath = null;
        // The index mapping (Proforma 1, Correction 2, anything else 0) is the inverse of the one
        // in `SyncUiToInvoice`, so a round trip keeps the type.
        DocumentTypeBox.SelectedIndex = _invoice.DocumentType switch { InvoiceDocumentType.Proforma => 1, InvoiceDocumentType.Correction => 2, _ => 0 };
        // A currency missing from the common list is shown as PLN, so the next sync will store PLN
        // unless the user picks another.
        CurrencyBox.SelectedItem = CurrencyCatalog.Common.Contains(_invoice.CurrencyCode) ? _invoice.CurrencyCode : "PLN";
        InvoiceNumberBox.Text = DisplayInvoiceNumber(_invoice.InvoiceNumber);
        IssueDatePicker.Date = _invoice.IssueDate.ToDateTime(TimeOnly.MinValue);
        // A missing due date is shown as the issue date; both pickers get midnight of the stored
        // day.
        PaymentDueDatePicker.Date = (_invoice.PaymentDueDate ?? _invoice.IssueDate).ToDateTime(TimeOnly.MinValue);
        PrintedNotesBox.Text = _invoice.PrintedNotes ?? string.Empty;
        PrivateNoteBox.Text = _invoice.PrivateNote ?? string.Empty;
        CorrectionReasonBox.Text = _invoice.CorrectionReason ?? string.Empty;
        CorrectionPanel.Visibility = _invoice.DocumentType == InvoiceDocumentType.Correction
            ? Visibility.Visible
            : Visibility.Collapsed;
        CorrectionInfoText.Text = _invoice.DocumentType == InvoiceDocumentType.Correction
            ? $"KOREKTA do faktury {DisplayInvoiceNumber(_invoice.OriginalInvoiceNumber ?? string.Empty)} z dnia {_invoice.OriginalIssueDate:dd.MM.yyyy}"
            : string.Empty;
        // Both note editors start collapsed whatever their content, and the action labels are
        // refreshed to match.
        PrintedNotesBox.Visibility = Visibility.Collapsed;
        PrivateNoteBox.Visibility = Visibility.Collapsed;
        RefreshNotesActionLabels();

        LoadCustomerSnapshotToUi();
        SelectPaymentMethod(_invoice.PaymentMethodId);
        // Account choices are rebuilt after the payment method is selected and before the stored
        // account is selected from them.
        RefreshAccountChoices();
        SelectPaymentAccount(_invoice.PaymentAccountId);

        _lines.Clear();
        // Rows are added in `LineNumber` order, then every row gets the invoice currency.
        foreach (var item in _invoice.Items.OrderBy(x => x.LineNumber))
            AddLineRow(InvoiceLineRow.FromItem(item));
        foreach (var line in _lines) line.CurrencyCode = _invoice.CurrencyCode;
        RefreshPaymentSummaryAsync(null);
        _loadingUi = false;
    }


    /// <summary>
    /// Sets only `_invoice.InvoiceNumber` from the preview of the next number in the sequence for
    /// the current document type; the number box is not touched.
    /// </summary>
    private async Task ApplyNumberPreviewAsync(IServiceProvider provider)
    {
        var sequence = await provider.GetRequiredService<IConfigurationService>().GetInvoiceSequenceAsync(_invoice.DocumentType);
        // An unset issue date previews the number as if issued today.
        var date = _invoice.IssueDate == default ? DateOnly.FromDateTime(DateTime.Today) : _invoice.IssueDate;
        _invoice.InvoiceNumber = EnsureInternalInvoiceNumber(InvoiceNumberFormatter.Preview(sequence, date).NextNumber);
    }

    /// <summary>
    /// Fills the customer fields from the invoice snapshot and clears the lookup source and the
    /// `_mfCountryMismatchAccepted` flag, so a confirmation is asked again for the loaded customer.
    /// </summary>
    private void LoadCustomerSnapshotToUi()
    {
        var snapshot = _invoice.CustomerSnapshot;
        _customerLookupSource = CompanyLookupSource.None;
        _mfCountryMismatchAccepted = false;
        _selectedCustomerId = _invoice.CustomerId ?? snapshot?.CustomerId;
        // With no snapshot, the box shows the display name of the matching customer option, or
        // nothing.
        CustomerSuggestBox.Text = snapshot?.Name ?? _customerOptions.FirstOrDefault(x => x.Id == _selectedCustomerId)?.DisplayName ?? string.Empty;
        CustomerDetailsExpander.IsExpanded = snapshot is not null;
        CustomerNameBox.Text = snapshot?.Name ?? string.Empty;
        CustomerAddressBox.Text = snapshot?.Address ?? string.Empty;
        CustomerCityBox.Text = snapshot?.City ?? string.Empty;
        CustomerPostalBox.Text = snapshot?.PostalCode ?? string.Empty;
        CustomerTaxBox.Text = snapshot?.TaxIdentifier ?? string.Empty;
        CustomerRegonBox.Text = snapshot?.RegistrationNumber ?? string.Empty;
        // The country defaults to PL when the snapshot has none, and to the first catalog entry
        // when the code is not in the catalog.
        CustomerCountryBox.SelectedItem = CountryCatalog.All.FirstOrDefault(x => x.Code == (snapshot?.CountryCode ?? "PL")) ?? CountryCatalog.All[0];
        GusButton.Visibility = (CustomerCountryBox.SelectedItem as CountryOption)?.Code == "PL" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplyCustomerSnapshotFromUi()
    {
        // A blank name leaves the invoice's customer id and snapshot unchanged.
        if (string.IsNullOrWhiteSpace(CustomerNameBox.Text)) return;
        var country = CustomerCountryBox.SelectedItem as CountryOption ?? CountryCatalog.All[0];
        _invoice.CustomerId = _selectedCustomerId;
        // The snapshot is always built as a company, with a trimmed name.
        _invoice.CustomerSnapshot = new CustomerSnapshot
        {
            CustomerId = _selectedCustomerId,
            Type = CustomerType.Company,
            Name = CustomerNameBox.Text.Trim(),
            Address = EmptyNull(CustomerAddressBox.Text),
            City = EmptyNull(CustomerCityBox.Text),
            PostalCode = EmptyNull(CustomerPostalBox.Text),
            CountryCode = country.Code,
            TaxIdentifier = EmptyNull(CustomerTaxBox.Text),
            RegistrationNumber = EmptyNull(CustomerRegonBox.Text),
        };
    }

    private async Task AddCustomerAsync()
    {
        ClearInvoiceValidationState();
        // An issued invoice is not edited: a new draft is started and the customer is added to
        // that.
        if (_invoice.Status == InvoiceStatus.Issued)
        {
            await NewInvoiceAsync();
            ShowStatus("Rozpoczęto nową fakturę roboczą. Dodaj odbiorcę do nowego szkicu.");
        }
        var customer = await ShowCustomerDialogAsync();
        // A null result means the dialog gave no customer, and nothing is saved.
        if (customer is null) return;
        using var scope = Scope();
        var saved = await scope.ServiceProvider.GetRequiredService<ICustomerService>().SaveAsync(customer);
        // Lookups are reloaded before applying, so the customer options include the new customer.
        await LoadLookupsAsync(scope.ServiceProvider);
        await ApplyCustomerAsync(saved.Id);
        ShowStatus("Odbiorca zapisany i wybrany.");
    }

    private async Task ApplyCustomerAsync(Guid customerId)
    {
        using var scope = Scope();
        // The draft service writes the customer snapshot into `_invoice`; the customer is then
        // read only for phone and email, which the snapshot load does not fill.
        await scope.ServiceProvider.GetRequiredService<IInvoiceDraftService>().ApplyCustomerSnapshotAsync(_invoice, customerId);
        var customer = await scope.ServiceProvider.GetRequiredService<ICustomerService>().GetAsync(customerId);
        _selectedCustomerId = customerId;
        LoadCustomerSnapshotToUi();
        CustomerPhoneBox.Text = customer?.Phone ?? string.Empty;
        CustomerEmailBox.Text = customer?.Email ?? string.Empty;
        CustomerSuggestBox.ClearValue(Control.BorderBrushProperty);
        ClearEmailValidationError();
        ValidationBar.IsOpen = false;
    }

    private async Task AddProductAsync()
    {
        var product = await EditProductAsync();
        if (product is null) return;
        using var scope = Scope();
        // The product is saved first, and the line is built from the saved copy returned by the
        // catalog.
        var saved = await scope.ServiceProvider.GetRequiredService<IProductServiceCatalog>().SaveAsync(product);
        await AddProductLineAsync(saved);
        ShowStatus("Produkt zapisany i dodany do faktury.");
    }

    private async Task ChooseProductAsync()
    {
        using var scope = Scope();
        // The picker offers at most 200 products.
        var rows = await scope.ServiceProvider.GetRequiredService<IProductServiceCatalog>().SearchAsync(new ProductSearchOptions(Take: 200));
        if (rows.Count == 0)
        {
            await ShowMessageAsync("Produkty/usługi", "Brak produktów w bazie. Użyj przycisku Dodaj nowy produkt.");
            return;
        }
        var selected = await PickProductFromListAsync(rows.Select(ProductOption.From).ToList());
        if (selected is null) return;
        // The full product is reloaded by id; if it is gone by then, no line is added.
        var product = await scope.ServiceProvider.GetRequiredService<IProductServiceCatalog>().GetAsync(selected.Id);
        if (product is not null) await AddProductLineAsync(product);
    }

    private async Task SaveDraftAsync()
    {
        // Controls are synced before the check and validation so both see the current form.
        SyncUiToInvoice();
        if (!await ConfirmMfCountryConsistencyAsync()) return;
        var validationIssues = await GetSaveValidationIssuesAsync();
        if (validationIssues.Count > 0)
        {
            ShowValidationErrors(validationIssues);
            return;
        }
        using var scope = Scope();
        // `_invoice` is replaced by the instance the service returns, and the payment summary is
        // refreshed from it.
        _invoice = await scope.ServiceProvider.GetRequiredService<IInvoiceDraftService>().SaveDraftAsync(_invoice);
        await RefreshPaymentSummaryAsync(scope.ServiceProvider);
        // Shows local time as hours and minutes, for example 14:05.
        LastSaveText.Text = $"Ostatni zapis: dzisiaj, {DateTime.Now:HH:mm}";
        ValidationBar.IsOpen = false;
        ShowStatus("Draft zapisany.");
    }

    private async Task OpenDraftAsync()
    {
        using var scope = Scope();
        var rows = await scope.ServiceProvider.GetRequiredService<IInvoiceDraftService>().GetDraftsAsync();
        var selected = await PickDraftAsync(rows.Select(DraftOption.From).ToList());
        if (selected is null) return;
        var invoice = await scope.ServiceProvider.GetRequiredService<IInvoiceDraftService>().GetDraftAsync(selected.Id);
        if (invoice is null) return;
        _invoice = invoice;
        // Lookups are reloaded before the form is filled, so the option lists are current when the
        // draft's customer, method and account are selected.
        await LoadLookupsAsync(scope.ServiceProvider);
        LoadInvoiceToUi();
        UpdateDocumentState();
        LastSaveText.Text = "Wczytano draft";
        ShowStatus("Draft otwarty.");
    }

    /// <summary>
    /// Runs the same sync, confirmation and validation as saving, but persists nothing and shows a
    /// success bar when there are no issues.
    /// </summary>
    private async Task ValidateAsync()
    {
        SyncUiToInvoice();
        if (!await ConfirmMfCountryConsistencyAsync()) return;
        var issues = await GetSaveValidationIssuesAsync();
        if (issues.Count == 0)
        {
            ClearValidationErrors();
            ValidationBar.Title = "Dokument jest poprawny.";
            ValidationBar.Message = string.Empty;
            ValidationBar.Severity = InfoBarSeverity.Success;
            ValidationBar.IsOpen = true;
            ShowStatus("Dokument jest poprawny.");
        }
        else
        {
            ShowValidationErrors(issues);
        }
    }

    private void SyncUiToInvoice()
    {
        _invoice.DocumentType = DocumentTypeBox.SelectedIndex switch { 1 => InvoiceDocumentType.Proforma, 2 => InvoiceDocumentType.Correction, _ => InvoiceDocumentType.Invoice };
        // The current number is passed as a second argument alongside the box text.
        _invoice.InvoiceNumber = EnsureInternalInvoiceNumber(InvoiceNumberBox.Text, _invoice.InvoiceNumber);
        _invoice.IssueDate = DateOnly.FromDateTime(IssueDatePicker.Date?.DateTime ?? DateTime.Today);
        // The service date always follows the issue date.
        _invoice.ServiceDate = _invoice.IssueDate;
        _invoice.PaymentDueDate = DateOnly.FromDateTime(PaymentDueDatePicker.Date?.DateTime ?? DateTime.Today);
        // Blank notes and reasons are stored as null; other text is trimmed.
        _invoice.PrintedNotes = string.IsNullOrWhiteSpace(PrintedNotesBox.Text) ? null : PrintedNotesBox.Text.Trim();
        _invoice.PrivateNote = string.IsNullOrWhiteSpace(PrivateNoteBox.Text) ? null : PrivateNoteBox.Text.Trim();
        _invoice.CorrectionReason = string.IsNullOrWhiteSpace(CorrectionReasonBox.Text) ? null : CorrectionReasonBox.Text.Trim();
        // With no currency selected, the previous code is kept.
        _invoice.CurrencyCode = CurrencyBox.SelectedItem?.ToString() ?? _invoice.CurrencyCode;
        _invoice.PaymentMethodId = (PaymentMethodBox.SelectedItem as PaymentMethodOption)?.Id;
        _invoice.PaymentAccountId = (PaymentAccountBox.SelectedItem as PaymentAccountOption)?.Id;
        // Items are rebuilt from the rows, and rows with a blank name are dropped.
        _invoice.ClearItems();
        foreach (var row in _lines.Where(x => !string.IsNullOrWhiteSpace(x.Name))) _invoice.AddItem(row.ToItem());
        RefreshPaymentSummaryAsync(null);
    }

    private async Task<Customer?> ShowCustomerDialogAsync()
    {
        // Text typed in the suggest box is passed to the editor; blank text is passed as null.
        var window = new CustomerEditorWindow(_scopeFactory, string.IsNullOrWhiteSpace(CustomerSuggestBox.Text) ? null : CustomerSuggestBox.Text);
        return await window.ShowForResultAsync();
    }

    private static Grid CustomerEditorGrid() => DialogGrid(7, 760);
    private static Grid ProductEditorGrid() => DialogGrid(4, 640);

    /// <summary>
    /// Builds a grid with two equal star columns and `rows` auto-height rows, and re-runs the
    /// layout on every size change.
    /// </summary>
    private static Grid DialogGrid(int rows, double maxWidth)
    {
        var grid = new Grid
        {
            MaxWidth = maxWidth,
            RowSpacing = 12,
            ColumnSpacing = 14,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 0 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 0 });
        for (var i = 0; i < rows; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.SizeChanged += (_, _) => ApplyDialogGridLayout(grid);
        return grid;
    }

    private static void ApplyDialogGridLayout(Grid grid)
    {
        // Narrow means a measured width under 720; a width of 0 (not yet measured) keeps the wide
        // layout.
        var narrow = grid.ActualWidth > 0 && grid.ActualWidth < 720;
        var children = grid.Children.OfType<FrameworkElement>().ToList();
        // A child without a `DialogFieldLayout` tag gets one from its current attached values,
        // with a single-column position of row times 2 plus column, so row 1, column 1 becomes row
        // 3.
        var layouts = children.Select(x => x.Tag as DialogFieldLayout ?? new DialogFieldLayout(Grid.GetRow(x), Grid.GetColumn(x), Grid.GetColumnSpan(x), Grid.GetRow(x) * 2 + Grid.GetColumn(x))).ToList();
        // Rows are only added, never removed, until the highest target row fits.
        var rowCount = (narrow ? layouts.Max(x => x.NarrowRow) : layouts.Max(x => x.Row)) + 1;
        while (grid.RowDefinitions.Count < rowCount) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        foreach (var child in children)
        {
            var layout = child.Tag as DialogFieldLayout ?? new DialogFieldLayout(Grid.GetRow(child), Grid.GetColumn(child), Grid.GetColumnSpan(child), Grid.GetRow(child) * 2 + Grid.GetColumn(child));
            // In narrow mode every child spans both columns from column 0; otherwise each child
            // returns to its layout's column and span.
            if (narrow)
            {
                Grid.SetRow(child, layout.NarrowRow);
                Grid.SetColumn(child, 0);
                Grid.SetColumnSpan(child, 2);
            }
            else
            {
                Grid.SetRow(child, layout.Row);
                Grid.SetColumn(child, layout.Column);
                Grid.SetColumnSpan(child, layout.ColumnSpan);
            }
        }
    }
}
