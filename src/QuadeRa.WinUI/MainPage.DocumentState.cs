/*
 * Holds the invoice editor's document-level logic: it validates the draft, locks or unlocks
 * editing by issue status, reacts to document type and currency changes, saves the entered
 * recipient as a customer, and opens the invoice register window. It also builds register list
 * rows and action buttons, and provides number and text helpers. All handlers share the current
 * `_invoice`, its editable `_lines` and the `_loadingUi` guard. Each service call gets a fresh
 * dependency-injection scope from `Scope()`, and that scope is disposed when the handler ends.
 */
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using QuadeRa.Application.Configuration;
using QuadeRa.Application.Customers;
using QuadeRa.Application.Invoices;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;
using Windows.Management.Deployment;

namespace RenveDex;

public sealed partial class MainPage
{
    /// <summary>
    /// Collects every problem as a user-facing message, and an empty result means the draft may be
    /// issued. `Distinct` merges identical messages, so two lines with the same name and the same
    /// fault give one entry. The correction checks call `HasCorrectionChanges`, which reads the
    /// original invoice from the database.
    /// </summary>
    private IReadOnlyList<string> GetValidationIssues()
    {
        var issues = new List<string>();
        // The recipient counts as present if it is either a stored customer id or an embedded
        // snapshot.
        if (!_invoice.CustomerId.HasValue && _invoice.CustomerSnapshot == null) issues.Add("Wybierz odbiorcę.");
        if (string.IsNullOrWhiteSpace(_invoice.CurrencyCode)) issues.Add("Waluta jest wymagana.");
        if (!_invoice.PaymentDueDate.HasValue) issues.Add("Termin płatności jest wymagany.");
        // The e-mail is checked from the text box as typed, not from the invoice model.
        if (!CustomerValidator.IsValidOptionalEmail(CustomerEmailBox.Text)) issues.Add("Podaj poprawny adres e-mail lub pozostaw pole puste.");
        if (_invoice.DocumentType == InvoiceDocumentType.Correction)
        {
            if (!_invoice.OriginalInvoiceId.HasValue) issues.Add("Korekta musi być powiązana z fakturą pierwotną.");
            if (string.IsNullOrWhiteSpace(_invoice.CorrectionReason)) issues.Add("Podaj powód korekty.");
            if (!HasCorrectionChanges()) issues.Add("Nie wprowadzono żadnej zmiany względem faktury pierwotnej.");
        }
        // The item count comes from `_invoice.Items`, while the checks that follow walk the
        // editable `_lines`.
        if (_invoice.Items.Count == 0) issues.Add("Faktura nie zawiera żadnej pozycji.");
        foreach (var line in _lines)
        {
            if (!TryParseDecimal(line.QuantityText, out _)) issues.Add($"Pozycja '{line.Name}': podaj poprawną ilość.");
            if (!TryParseDecimal(line.UnitPriceText, out _)) issues.Add($"Pozycja '{line.Name}': podaj poprawną cenę.");
            if (line.Quantity <= 0) issues.Add($"Pozycja '{line.Name}': ilość musi być większa od zera.");
            if (line.UnitPrice < 0) issues.Add($"Pozycja '{line.Name}': cena nie może być ujemna.");
            // The comparison ignores case, so "pln" on a line matches "PLN" on the invoice.
            if (!string.Equals(line.CurrencyCode, _invoice.CurrencyCode, StringComparison.OrdinalIgnoreCase)) issues.Add($"Pozycja '{line.Name}': waluta produktu nie pasuje do waluty faktury.");
        }
        if (HasLineCalculationMismatch()) issues.Add("Wartość pozycji jest niespójna z ilością i ceną.");
        // A payment account is required only when the calculator names an account type for the
        // chosen method. If the selection is not a `PaymentMethodOption`, this check is skipped.
        if (PaymentMethodBox.SelectedItem is PaymentMethodOption method && InvoiceDraftCalculator.RequiredPaymentAccountType(method.Type).HasValue && PaymentAccountBox.SelectedItem == null) issues.Add("Wybierz rachunek/dane płatnicze dla tej formy płatności.");
        return issues.Distinct().ToList();
    }

    /// <summary>
    /// Returns true for anything that is not a linked correction, so only real corrections can fail
    /// this check. It waits synchronously on the database read. Lines with a non-blank name are
    /// compared by position with the original items ordered by `LineNumber`. For example, original
    /// [A×2, B×1] and rows [A×2, B×1] give false, while rows [B×1, A×2] give true.
    /// </summary>
    private bool HasCorrectionChanges()
    {
        if (_invoice.DocumentType != InvoiceDocumentType.Correction || _invoice.OriginalInvoiceId == null) return true;
        using var scope = Scope();
        var original = scope.ServiceProvider.GetRequiredService<IInvoiceRegisterService>().GetAsync(_invoice.OriginalInvoiceId.Value).GetAwaiter().GetResult();
        // If the original invoice cannot be found, the result is "no changes", so validation
        // reports the correction as unchanged.
        if (original is null) return false;
        var rows = _lines.Where(x => !string.IsNullOrWhiteSpace(x.Name)).ToList();
        var items = original.Items.OrderBy(x => x.LineNumber).ToList();
        if (rows.Count != items.Count) return true;
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i]; var item = items[i];
            // Only the row side is trimmed. Names and units are compared ordinally and
            // case-sensitively, so a change in letter case counts as a change.
            if (!string.Equals(row.Name.Trim(), item.NameSnapshot, StringComparison.Ordinal) ||
                row.Quantity != item.Quantity ||
                !string.Equals(row.Unit.Trim(), item.UnitSnapshot, StringComparison.Ordinal) ||
                row.UnitPrice != item.UnitPrice) return true;
        }
        return false;
    }

    /// <summary>
    /// Derives the whole editor state from `Status` and `DocumentType`, so it must run after either
    /// of them changes. An issued document keeps PDF, print and correction available, while every
    /// input is disabled or made read-only.
    /// </summary>
    private void UpdateDocumentState()
    {
        var issued = _invoice.Status == InvoiceStatus.Issued;
        StatusText.Text = issued ? "Wystawiona" : "Robocza";
        DocumentStatusLine.Background = new SolidColorBrush(issued ? Colors.ForestGreen : ColorHelper.FromArgb(255, 37, 99, 235));
        StatusText.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 24, 34, 48));
        PdfButton.IsEnabled = issued;
        PrintButton.IsEnabled = issued;
        IssueButton.IsEnabled = !issued;
        CorrectionButton.Visibility = issued ? Visibility.Visible : Visibility.Collapsed;
        IssueButton.Content = _invoice.DocumentType == InvoiceDocumentType.Proforma ? "Wygeneruj proformę" : _invoice.DocumentType == InvoiceDocumentType.Correction ? "Wystaw korektę" : "Wystaw fakturę";
        LinesList.IsEnabled = !issued;
        CustomerSuggestBox.IsEnabled = !issued;
        DocumentTypeBox.IsEnabled = !issued;
        CurrencyBox.IsEnabled = !issued;
        PaymentMethodBox.IsEnabled = !issued;
        PaymentMethodSelectorButton.IsEnabled = !issued;
        PaymentAccountBox.IsEnabled = !issued;
        IssueDatePicker.IsEnabled = !issued;
        PaymentDueDatePicker.IsEnabled = !issued;
        CustomerNameBox.IsReadOnly = issued; CustomerAddressBox.IsReadOnly = issued; CustomerCityBox.IsReadOnly = issued; CustomerPostalBox.IsReadOnly = issued; CustomerTaxBox.IsReadOnly = issued; CustomerRegonBox.IsReadOnly = issued; CustomerPhoneBox.IsReadOnly = issued; CustomerEmailBox.IsReadOnly = issued; PrintedNotesBox.IsReadOnly = issued; PrivateNoteBox.IsReadOnly = issued; CorrectionReasonBox.IsReadOnly = issued;
    }

    private async void DocumentTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The guard stops programmatic selection changes, made while the UI is being filled, from
        // rewriting the invoice.
        if (_loadingUi) return;
        // Index 1 maps to proforma and 2 to correction. Any other index, including -1 when nothing
        // is selected, maps to a regular invoice.
        _invoice.DocumentType = DocumentTypeBox.SelectedIndex switch { 1 => InvoiceDocumentType.Proforma, 2 => InvoiceDocumentType.Correction, _ => InvoiceDocumentType.Invoice };
        using var scope = Scope();
        await ApplyNumberPreviewAsync(scope.ServiceProvider);
        // The regenerated number is shown without its internal time suffix.
        InvoiceNumberBox.Text = DisplayInvoiceNumber(_invoice.InvoiceNumber);
        UpdateDocumentState();
    }

    private void CurrencyBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection is ignored, which keeps the current currency.
        if (_loadingUi || CurrencyBox.SelectedItem == null) return;
        _invoice.CurrencyCode = CurrencyBox.SelectedItem.ToString() ?? "PLN";
        // Every line is forced to the invoice currency, so the per-line currency check in
        // validation passes after a change.
        foreach (var line in _lines) line.CurrencyCode = _invoice.CurrencyCode;
        RefreshTotal();
        RefreshAccountChoices();
    }

    /// <summary>
    /// Swaps the button content for a spinner while the lookup runs. Afterwards, if the content has
    /// been replaced by a panel whose first child is a `SymbolIcon`, restoring the original content
    /// is started without awaiting it. Otherwise the original content is put back at once.
    /// </summary>
    private async void GusLookup_Click(object sender, RoutedEventArgs e)
    {
        var originalContent = GusButton.Content;
        GusButton.IsEnabled = false;
        GusButton.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            Children = { new ProgressRing { Width = 16, Height = 16, IsActive = true }, new TextBlock { Text = "Pobieranie danych" } }
        };
        await RunAsync("pobieranie danych firmy", FetchGusCustomerDataAsync);
        GusButton.IsEnabled = true;
        if ((GusButton.Content as StackPanel)?.Children.FirstOrDefault() is SymbolIcon) _ = RestoreGusButtonContentAsync(originalContent);
        else GusButton.Content = originalContent;
    }

    private async void SaveCustomerSnapshotToBase_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("zapis danych odbiorcy", async () =>
        {
            // These exceptions are caught by `RunAsync`, which logs them and shows only its
            // generic error dialog, not this message text.
            if (string.IsNullOrWhiteSpace(CustomerNameBox.Text)) throw new InvalidOperationException("Nazwa odbiorcy jest wymagana.");
            if (!CustomerValidator.IsValidOptionalEmail(CustomerEmailBox.Text)) throw new InvalidOperationException("Podaj poprawny adres e-mail lub pozostaw pole puste.");
            using var scope = Scope();
            // When no country is selected, the first catalog entry is used.
            var country = CustomerCountryBox.SelectedItem as CountryOption ?? CountryCatalog.All[0];
            // If the selected id is not found, a new customer carrying that id is created instead.
            var customer = _selectedCustomerId is { } selectedId
                ? await scope.ServiceProvider.GetRequiredService<ICustomerService>().GetAsync(selectedId) ?? new Customer { Id = selectedId }
                : new Customer();
            customer.Type = CustomerType.Company;
            customer.Name = CustomerNameBox.Text.Trim();
            customer.Address = EmptyNull(CustomerAddressBox.Text);
            customer.City = EmptyNull(CustomerCityBox.Text);
            customer.PostalCode = EmptyNull(CustomerPostalBox.Text);
            customer.CountryCode = country.Code;
            customer.TaxIdentifier = EmptyNull(CustomerTaxBox.Text);
            customer.RegistrationNumber = EmptyNull(CustomerRegonBox.Text);
            customer.Phone = EmptyNull(CustomerPhoneBox.Text);
            customer.Email = EmptyNull(CustomerEmailBox.Text);
            customer.IsActive = true;
            var saved = await scope.ServiceProvider.GetRequiredService<ICustomerService>().SaveAsync(customer);
            // Lookups are reloaded before applying the saved id, so the saved customer is present
            // in the lists being selected from.
            await LoadLookupsAsync(scope.ServiceProvider);
            await ApplyCustomerAsync(saved.Id);
            ValidationBar.Title = "✓ Zapisano"; ValidationBar.Message = "Dane odbiorcy zapisane w bazie."; ValidationBar.Severity = InfoBarSeverity.Success; ValidationBar.IsOpen = true;
            ShowStatus("Dane odbiorcy zapisane w bazie.");
        });
    }

    /// <summary>
    /// Completes immediately after showing the window. Each event handler later replaces `_invoice`
    /// and refills the whole UI from it. Only the template path also recomputes a number preview,
    /// and it does so before lookups are reloaded.
    /// </summary>
    private Task ShowInvoiceRegisterAsync()
    {
        var window = new InvoiceRegisterWindow(_scopeFactory ?? throw new InvalidOperationException("Brak IServiceScopeFactory."));
        window.InvoiceOpened += async (_, invoice) =>
        {
            _invoice = invoice;
            using var scope = Scope();
            await LoadLookupsAsync(scope.ServiceProvider);
            LoadInvoiceToUi();
            UpdateDocumentState();
            ShowStatus("Faktura otwarta z listy.");
        };
        window.TemplateCreated += async (_, invoice) =>
        {
            _invoice = invoice;
            using var scope = Scope();
            await ApplyNumberPreviewAsync(scope.ServiceProvider);
            await LoadLookupsAsync(scope.ServiceProvider);
            LoadInvoiceToUi();
            UpdateDocumentState();
            ShowStatus("Utworzono szkic z szablonu.");
        };
        window.CorrectionCreated += async (_, invoice) =>
        {
            _invoice = invoice;
            using var scope = Scope();
            await LoadLookupsAsync(scope.ServiceProvider);
            LoadInvoiceToUi();
            UpdateDocumentState();
            ShowStatus("Utworzono draft korekty.");
        };
        window.Activate();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The nine star widths pair one-to-one with the nine values by index. The register entry is
    /// kept in `Tag`, so selection handlers can recover it.
    /// </summary>
    private static ListViewItem CreateInvoiceRegisterItem(InvoiceRegisterItem item)
    {
        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(4, 8, 4, 8) };
        foreach (var width in new[] { 1d, .65, 2.2, .85, .85, .9, .55, .8, .8 })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
        var values = new[]
        {
            DisplayInvoiceNumber(item.InvoiceNumber),
            item.DocumentType == InvoiceDocumentType.Correction ? "Korekta" : item.DocumentType == InvoiceDocumentType.Proforma ? "Proforma" : "Faktura",
            item.CustomerName ?? "bez odbiorcy",
            item.IssueDate.ToString("dd.MM.yyyy"),
            item.PaymentDueDate?.ToString("dd.MM.yyyy") ?? "",
            $"{item.Total:N2}",
            item.CurrencyCode,
            item.PaymentStatus == InvoicePaymentStatus.Paid ? "Zapłacona" : "Niezapłacona",
            item.Status == InvoiceStatus.Issued ? "Wystawiona" : "Robocza"
        };
        for (var i = 0; i < values.Length; i++)
        {
            var text = new TextBlock { Text = values[i], TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            // Column 2 holds the customer name, which is the most likely to be cut by the
            // ellipsis, so its full text is also given as a tooltip.
            if (i == 2) ToolTipService.SetToolTip(text, values[i]);
            // Column 5 is the total, formatted with `N2` in the current culture, and it is
            // right-aligned.
            if (i == 5) text.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(text, i);
            grid.Children.Add(text);
        }
        return new ListViewItem { Content = grid, Tag = item, HorizontalContentAlignment = HorizontalAlignment.Stretch };
    }

    private static StackPanel ButtonRow(params UIElement[] controls)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var control in controls) panel.Children.Add(control);
        return panel;
    }

    /// <summary>
    /// Disables the button while its action runs, so repeated clicks cannot start it twice.
    /// `finally` re-enables it even when the action throws, and the exception then continues out of
    /// the click handler. The action is also kept in `Tag`.
    /// </summary>
    private Button DialogActionButton(string text, Func<Task> action)
    {
        var button = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new SymbolIcon { Symbol = SymbolForAction(text) },
                    new TextBlock { Text = text }
                }
            },
            Tag = action
        };
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            try { await action(); }
            finally { button.IsEnabled = true; }
        };
        return button;
    }

    /// <summary>
    /// Matches exact, case-sensitive labels. Any label not listed here falls back to the document
    /// icon.
    /// </summary>
    private static Symbol SymbolForAction(string text) => text switch
    {
        "Nowa" or "Dodaj" or "Jako szablon" => Symbol.Add,
        "Otwórz" or "Szkice" => Symbol.OpenFile,
        "Szukaj" or "Zapisz" or "Zapisz PDF" => Symbol.Save,
        "Drukuj" => Symbol.Print,
        "Udostępnij PDF" => Symbol.Share,
        "Usuń" => Symbol.Delete,
        "Korekta" or "Korekta faktury" => Symbol.Edit,
        "Zapłacona" or "Zapłacone" => Symbol.Accept,
        "Niezapłacona" or "Nie zapłacone" => Symbol.Cancel,
        "Archiwizuj" or "Przenieś do archiwum" => Symbol.MoveToFolder,
        "Podsumowanie" or "Raport" => Symbol.Document,
        "PDF" => Symbol.Document,
        _ => Symbol.Document
    };

    /// <summary>
    /// Each call creates a new scope that the caller must dispose. It throws if no scope factory
    /// was provided.
    /// </summary>
    private IServiceScope Scope() => (_scopeFactory ?? throw new InvalidOperationException("Brak IServiceScopeFactory.")).CreateScope();

    /// <summary>
    /// Every exception is swallowed after it is logged. The `action` label goes only to the log,
    /// and the user sees a fixed message.
    /// </summary>
    private async Task RunAsync(string action, Func<Task> operation)
    {
        try { await operation(); }
        catch (Exception exception) { WinUiRuntimeErrorLogger.Log(exception, action); await ShowMessageAsync("Błąd", "Wystąpił błąd aplikacji. Szczegóły zapisano w logu WinUI-runtime-errors.log."); }
    }

    private void ShowStatus(string message)
    {
        StatusBar.Title = message;
        StatusBar.IsOpen = true;
    }

    /// <summary>
    /// Strips a trailing hyphen plus exactly six digits, which is the internal time suffix. For
    /// example, "FV/12-143052" becomes "FV/12", while "FV-12" stays as it is because its tail is
    /// too short. A hyphen at position 0 is never treated as a suffix. Both results are trimmed.
    /// </summary>
    private static string DisplayInvoiceNumber(string invoiceNumber)
    {
        var value = invoiceNumber.Trim();
        var marker = value.LastIndexOf('-');
        return marker > 0 && value.Length - marker == 7 && value[(marker + 1)..].All(char.IsDigit)
            ? value[..marker]
            : value;
    }

    /// <summary>
    /// Keeps the current internal number when its visible part still matches what the user entered.
    /// Otherwise it appends the local time: visible "FV/13" at 14:30:52 becomes "FV/13-143052".
    /// That value becomes "FV/13" again through `DisplayInvoiceNumber`, because the suffix is
    /// always six digits.
    /// </summary>
    private static string EnsureInternalInvoiceNumber(string visibleInvoiceNumber, string? currentInternalNumber = null)
    {
        var visible = visibleInvoiceNumber.Trim();
        if (!string.IsNullOrWhiteSpace(currentInternalNumber) && DisplayInvoiceNumber(currentInternalNumber) == visible)
            return currentInternalNumber;
        return $"{visible}-{DateTime.Now:HHmmss}";
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null, and anything else is stored trimmed.
    /// </summary>
    private static string? EmptyNull(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    /// <summary>
    /// Unparsable input becomes 0, so callers cannot tell it apart from a real zero.
    /// </summary>
    private static decimal ParseDecimal(string value) => TryParseDecimal(value, out var parsed) ? parsed : 0m;

    /// <summary>
    /// Tries three parses in order and returns the first that succeeds. Regular and non-breaking
    /// spaces are removed first, so "1 234,5" loses its spaces. The current culture is tried when
    /// the text has no group separator, or also has a decimal one. In en-US, "1,234.5" parses there
    /// as 1234.5. Next, commas become dots under the invariant culture. Last, dots become commas
    /// under pl-PL. `NumberStyles.Number` accepts a sign, so negative values parse and are left for
    /// validation to reject.
    /// </summary>
    internal static bool TryParseDecimal(string? value, out decimal parsed)
    {
        parsed = 0m;
        if (string.IsNullOrWhiteSpace(value)) return false;
        var text = value.Trim().Replace("\u00A0", string.Empty).Replace(" ", string.Empty);
        // Separator tysięcy tylko obok dziesiętnego: „1,5” w kulturze angielskiej to 1,5, a nie 15.
        var format = CultureInfo.CurrentCulture.NumberFormat;
        if ((!text.Contains(format.NumberGroupSeparator) || text.Contains(format.NumberDecimalSeparator)) && decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out parsed)) return true;
        if (decimal.TryParse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out parsed)) return true;
        if (decimal.TryParse(text.Replace('.', ','), NumberStyles.Number, new CultureInfo("pl-PL"), out parsed)) return true;
        return false;
    }

    /// <summary>
    /// The title is the label, or the type name when the label is blank. Bank accounts add the
    /// IBAN, BLIK adds the phone number and PayPal adds the e-mail, each after " · ". Other types,
    /// or blank details, show the title alone.
    /// </summary>
    private static string PaymentAccountDisplay(PaymentAccount item)
    {
        var title = string.IsNullOrWhiteSpace(item.Label) ? PaymentAccountName(item.Type) : item.Label.Trim();
        var details = item.Type switch { PaymentAccountType.Bank => item.Iban, PaymentAccountType.Blik => item.PhoneNumber, PaymentAccountType.PayPal => item.AccountEmail, _ => null };
        return string.IsNullOrWhiteSpace(details) ? title : title + " · " + details;
    }
}
