/*
 * Handles the invoice page's save validation and document actions. Save-time issues come from the
 * shared validator plus page-level checks, and are shown as a bullet list in the info bar, red
 * borders on the matching controls, and focus on one field. The page also toggles the note panels,
 * creates correction drafts, and turns the invoice into a PDF to open, share, reveal in Explorer
 * or print. Each service call resolves from its own DI scope, disposed when the method ends.
 * `_lastPdfPath` is shared by the PDF actions: share, folder and print generate a PDF only when it
 * is blank, while `PdfAsync` always regenerates and overwrites it.
 */
using System.Diagnostics;
using QuadeRa.Application.Customers;
using QuadeRa.Application.Configuration;
using QuadeRa.Application.Invoices;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace RenveDex;

public sealed partial class MainPage
{
    private void SelectPaymentMethod(Guid? id)
    {
        // Falls back in order: the option whose Id matches, then the default option, then the
        // first one, and null only when the list is empty.
        PaymentMethodBox.SelectedItem = _paymentMethodOptions.FirstOrDefault(x => x.Id == id)
            ?? _paymentMethodOptions.FirstOrDefault(x => x.IsDefault)
            ?? _paymentMethodOptions.FirstOrDefault();
    }

    private void SelectPaymentAccount(Guid? id)
    {
        // Unlike the method picker, there is no fallback here, so an id that matches nothing
        // clears the selection. `Cast` requires every item in the box to be a
        // `PaymentAccountOption`.
        PaymentAccountBox.SelectedItem = PaymentAccountBox.Items.Cast<PaymentAccountOption>().FirstOrDefault(x => x.Id == id);
    }

    private async Task<IReadOnlyList<InvoiceDraftValidationIssue>> GetSaveValidationIssuesAsync()
    {
        using var scope = Scope();
        var configurationService = scope.ServiceProvider.GetRequiredService<IConfigurationService>();
        var companyProfile = await configurationService.GetCompanyProfileAsync();
        // A null profile, or any of these five fields blank or whitespace, makes this false. Only
        // the flag reaches the validator, not the profile itself.
        var companyProfileConfigured = companyProfile is not null
            && !string.IsNullOrWhiteSpace(companyProfile.Name)
            && !string.IsNullOrWhiteSpace(companyProfile.Address)
            && !string.IsNullOrWhiteSpace(companyProfile.City)
            && !string.IsNullOrWhiteSpace(companyProfile.PostalCode)
            && !string.IsNullOrWhiteSpace(companyProfile.CountryCode);

        // `as` gives null when nothing is selected, so the validator receives a null type rather
        // than an exception being thrown.
        var paymentMethod = PaymentMethodBox.SelectedItem as PaymentMethodOption;
        var paymentAccount = PaymentAccountBox.SelectedItem as PaymentAccountOption;

        // `ToList` makes the validator's result mutable so the page-level checks below can append
        // to it.
        var issues = InvoiceSaveValidator.Validate(
            _invoice,
            companyProfileConfigured,
            paymentMethod?.Type,
            paymentAccount?.Type)
            .ToList();

        // The customer email is optional. The field key "CustomerEmail" is what
        // `ShowValidationErrors` and `FocusFirstInvalidField` match on, so keys must stay in sync
        // with those methods.
        if (!CustomerValidator.IsValidOptionalEmail(CustomerEmailBox.Text))
        {
            issues.Add(new InvoiceDraftValidationIssue(
                InvoiceDraftValidationSeverity.Error,
                "CustomerEmail",
                "Podaj poprawny adres e-mail lub pozostaw pole puste."));
        }

        // The key "LineTotal" falls into the items group, so this mismatch highlights the whole
        // lines container rather than one cell.
        if (HasLineCalculationMismatch())
        {
            issues.Add(new InvoiceDraftValidationIssue(
                InvoiceDraftValidationSeverity.Error,
                "LineTotal",
                "Wartość pozycji jest niespójna z ilością i ceną."));
        }

        // These checks run only for correction documents and are independent of each other, so one
        // correction can add up to three issues.
        if (_invoice.DocumentType == InvoiceDocumentType.Correction)
        {
            if (!_invoice.OriginalInvoiceId.HasValue)
            {
                issues.Add(new InvoiceDraftValidationIssue(
                    InvoiceDraftValidationSeverity.Error,
                    "Correction",
                    "Korekta musi być powiązana z fakturą pierwotną."));
            }

            if (string.IsNullOrWhiteSpace(_invoice.CorrectionReason))
            {
                issues.Add(new InvoiceDraftValidationIssue(
                    InvoiceDraftValidationSeverity.Error,
                    "CorrectionReason",
                    "Podaj powód korekty."));
            }

            if (!HasCorrectionChanges())
            {
                issues.Add(new InvoiceDraftValidationIssue(
                    InvoiceDraftValidationSeverity.Error,
                    "CorrectionChange",
                    "Nie wprowadzono żadnej zmiany względem faktury pierwotnej."));
            }
        }

        // The list is returned as-is. The severities the validator produces are not filtered here.
        return issues;
    }

    private void ShowValidationErrors(IReadOnlyList<InvoiceDraftValidationIssue> issues)
    {
        // Reset first, so highlights left over from an earlier save attempt do not survive when
        // those fields are now valid.
        ClearValidationErrors();
        ValidationBar.Title = "Dokument wymaga poprawy";
        // One bullet per issue, one per line. For example, two issues produce "• A" and "• B" on
        // separate lines.
        ValidationBar.Message = string.Join(Environment.NewLine, issues.Select(x => "• " + x.Message));
        ValidationBar.Severity = InfoBarSeverity.Error;
        ValidationBar.IsOpen = true;

        var red = new SolidColorBrush(Colors.Firebrick);
        // Field keys with no branch here still appear in the bar text but get no border. Duplicate
        // keys just set the same brush again.
        foreach (var issue in issues)
        {
            if (issue.Field == "Customer") CustomerSuggestBox.BorderBrush = red;
            if (issue.Field == "DocumentType") DocumentTypeBox.BorderBrush = red;
            if (issue.Field == "Currency") CurrencyBox.BorderBrush = red;
            if (issue.Field == "PaymentMethod")
            {
                PaymentMethodBox.BorderBrush = red;
                PaymentMethodSelectorButton.BorderBrush = red;
            }
            if (issue.Field == "PaymentAccount") PaymentAccountBox.BorderBrush = red;
            if (issue.Field == "CustomerEmail")
                ShowEmailValidationError(red);
            if (issue.Field == "PaymentDueDate") PaymentDueDatePicker.BorderBrush = red;
            if (issue.Field == "CorrectionReason") CorrectionReasonBox.BorderBrush = red;
            // All five item-related keys map to a single container-level highlight.
            if (issue.Field is "Items" or "ItemName" or "Quantity" or "UnitPrice" or "LineTotal")
                ShowItemsValidationState(red);
        }
        FocusFirstInvalidField(issues);
    }

    private void ClearValidationErrors()
    {
        // `ClearValue` drops the local value so the style or template border comes back, instead
        // of hard-coding a colour.
        CustomerSuggestBox.ClearValue(Control.BorderBrushProperty);
        DocumentTypeBox.ClearValue(Control.BorderBrushProperty);
        CurrencyBox.ClearValue(Control.BorderBrushProperty);
        PaymentMethodBox.ClearValue(Control.BorderBrushProperty);
        PaymentMethodSelectorButton.ClearValue(Control.BorderBrushProperty);
        PaymentAccountBox.ClearValue(Control.BorderBrushProperty);
        ClearEmailValidationError();
        PaymentDueDatePicker.ClearValue(Control.BorderBrushProperty);
        CorrectionReasonBox.ClearValue(Control.BorderBrushProperty);
        ClearItemsValidationState();
    }

    /// <summary>
    /// Goes further than `ClearValidationErrors` by also closing the info bar and emptying its
    /// text.
    /// </summary>
    private void ClearInvoiceValidationState()
    {
        ClearValidationErrors();
        ValidationBar.IsOpen = false;
        ValidationBar.Message = string.Empty;
    }

    private void ShowEmailValidationError(Brush red)
    {
        CustomerEmailBox.BorderBrush = red;
        // The thickness is set alongside the brush, and `ClearEmailValidationError` clears both,
        // so no leftover width remains after the error is fixed.
        CustomerEmailBox.BorderThickness = new Thickness(1);
        CustomerEmailErrorText.Visibility = Visibility.Visible;
        ToolTipService.SetToolTip(
            CustomerEmailBox,
            "Podaj poprawny adres e-mail lub pozostaw pole puste.");
    }

    private void ClearEmailValidationError()
    {
        CustomerEmailBox.ClearValue(Control.BorderBrushProperty);
        CustomerEmailBox.ClearValue(Control.BorderThicknessProperty);
        CustomerEmailErrorText.Visibility = Visibility.Collapsed;
        ToolTipService.SetToolTip(CustomerEmailBox, null);
    }

    private void CustomerEmailBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Typing can only clear the email error, never raise it. An invalid address is flagged
        // only by save validation.
        if (CustomerValidator.IsValidOptionalEmail(CustomerEmailBox.Text))
            ClearEmailValidationError();
    }

    private void ShowItemsValidationState(Brush red)
    {
        LinesContainer.BorderBrush = red;
        LinesValidationText.Visibility = Visibility.Visible;
    }

    private void ClearItemsValidationState()
    {
        // `LinesContainer` is a `Border`, hence `Border.BorderBrushProperty`. `LinesList` is also
        // reset, although `ShowItemsValidationState` never sets it.
        LinesContainer.ClearValue(Border.BorderBrushProperty);
        LinesValidationText.Visibility = Visibility.Collapsed;
        LinesList.ClearValue(Control.BorderBrushProperty);
    }

    /// <summary>
    /// Picks one target by fixed priority: customer, email, account, method, then items. For
    /// example, issues on PaymentMethod and CustomerEmail focus the email box. Issues only on
    /// Currency, DocumentType, PaymentDueDate or CorrectionReason give no target.
    /// </summary>
    private void FocusFirstInvalidField(IReadOnlyList<InvoiceDraftValidationIssue> issues)
    {
        FrameworkElement? target = null;
        if (issues.Any(x => x.Field == "Customer")) target = CustomerSuggestBox;
        else if (issues.Any(x => x.Field == "CustomerEmail")) target = CustomerEmailBox;
        else if (issues.Any(x => x.Field == "PaymentAccount")) target = PaymentAccountBox;
        else if (issues.Any(x => x.Field == "PaymentMethod")) target = PaymentMethodSelectorButton;
        else if (issues.Any(x => x.Field is "Items" or "ItemName" or "Quantity" or "UnitPrice" or "LineTotal")) target = LinesContainer;

        // Every target is scrolled into view, but only `Control`s take focus. The `Border` around
        // the lines is just scrolled.
        target?.StartBringIntoView();
        if (target is Control control) control.Focus(FocusState.Programmatic);
    }

    private void PrintedNotesToggle_Click(object sender, RoutedEventArgs e)
    {
        // Flips between Collapsed and Visible, then refreshes the label because the button text
        // reflects the notes' content.
        PrintedNotesBox.Visibility = PrintedNotesBox.Visibility == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;
        RefreshNotesActionLabels();
    }

    private void PrivateNoteToggle_Click(object sender, RoutedEventArgs e)
    {
        PrivateNoteBox.Visibility = PrivateNoteBox.Visibility == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;
        RefreshNotesActionLabels();
    }

    private void NotesBox_TextChanged(object sender, TextChangedEventArgs e)
        => RefreshNotesActionLabels();

    private void RefreshNotesActionLabels()
    {
        // The "· Dodano" suffix depends only on whether the text is non-blank, not on whether the
        // box is visible.
        PrintedNotesActionText.Text = string.IsNullOrWhiteSpace(PrintedNotesBox.Text) ? "Uwagi do faktury" : "Uwagi do faktury · Dodano";
        PrivateNoteActionText.Text = string.IsNullOrWhiteSpace(PrivateNoteBox.Text) ? "Notatka prywatna" : "Notatka prywatna · Dodano";
    }

    private async Task CreateCorrectionAsync()
    {
        // Only issued invoices can be corrected; any other status returns silently.
        if (_invoice.Status != InvoiceStatus.Issued) return;

        using var scope = Scope();
        var correctionService = scope.ServiceProvider.GetRequiredService<IInvoiceCorrectionService>();
        // `_invoice` is replaced by the new draft. Lookups reload through the same scope before
        // `LoadInvoiceToUi` so the pickers hold current options when the draft is shown.
        _invoice = await correctionService.CreateCorrectionDraftAsync(_invoice.Id);
        await LoadLookupsAsync(scope.ServiceProvider);
        LoadInvoiceToUi();
        UpdateDocumentState();
        LastSaveText.Text = "Utworzono draft korekty";
        ShowStatus("Utworzono draft korekty.");
    }

    private async Task PdfAsync()
    {
        using var scope = Scope();
        var pdfService = scope.ServiceProvider.GetRequiredService<IInvoicePdfService>();
        // Always regenerates, even when a path is cached, and overwrites `_lastPdfPath`. The file
        // then opens with the shell's default handler.
        var result = await pdfService.GenerateAsync(_invoice.Id);
        _lastPdfPath = result.FilePath;
        Process.Start(new ProcessStartInfo(result.FilePath) { UseShellExecute = true });
        ShowStatus("PDF zapisany: " + result.FilePath);
    }

    private async Task SharePdfAsync()
    {
        try
        {
            CloseTransientPopupsBeforeDocumentAction();

            // Reuses a cached PDF when one exists, so sharing after `PdfAsync` does not regenerate
            // the file.
            if (string.IsNullOrWhiteSpace(_lastPdfPath))
            {
                using var scope = Scope();
                var pdfService = scope.ServiceProvider.GetRequiredService<IInvoicePdfService>();
                var result = await pdfService.GenerateAsync(_invoice.Id);
                _lastPdfPath = result.FilePath;
            }

            using var shareScope = Scope();
            var shareService = shareScope.ServiceProvider.GetRequiredService<IInvoiceShareService>();

            // The main window's handle is passed so the share service can tie its system UI to
            // this window.
            await shareService.SharePdfAsync(
                _lastPdfPath,
                "Faktura " + DisplayInvoiceNumber(_invoice.InvoiceNumber),
                WindowNative.GetWindowHandle(App.MainWindow));
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException)
        {
            WinUiRuntimeErrorLogger.Log(ex, nameof(SharePdfAsync));
            await ShowPdfResultAsync("Nie udało się otworzyć systemowego udostępniania.\n\nPDF został zapisany i możesz go wysłać ręcznie.");
        }
    }

    private async Task OpenPdfFolderAsync()
    {
        if (string.IsNullOrWhiteSpace(_lastPdfPath))
        {
            using var scope = Scope();
            var pdfService = scope.ServiceProvider.GetRequiredService<IInvoicePdfService>();
            var result = await pdfService.GenerateAsync(_invoice.Id);
            _lastPdfPath = result.FilePath;
        }

        // `/select,` with the quoted path makes Explorer open the folder with the file
        // highlighted. Quoting keeps paths with spaces intact.
        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + _lastPdfPath + "\"") { UseShellExecute = true });
    }

    private async Task PrintAsync()
    {
        // Re-entry guard: a second call while printing does nothing. The button is also disabled
        // below.
        if (_printInProgress)
        {
            return;
        }

        _printInProgress = true;
        PrintButton.IsEnabled = false;

        try
        {
            CloseTransientPopupsBeforeDocumentAction();

            using var scope = Scope();
            // A PDF is made before printing, so the fallback messages below, which say the PDF was
            // saved, have a file behind them.
            if (string.IsNullOrWhiteSpace(_lastPdfPath))
            {
                var pdfService = scope.ServiceProvider.GetRequiredService<IInvoicePdfService>();
                var pdfResult = await pdfService.GenerateAsync(_invoice.Id);
                _lastPdfPath = pdfResult.FilePath;
            }

            var printService = scope.ServiceProvider.GetRequiredService<IInvoicePrintService>();
            // The print service is given the invoice id, not `_lastPdfPath`.
            var result = await printService.PrintAsync(_invoice.Id, WindowNative.GetWindowHandle(App.MainWindow));

            if (result.Status == PrintResultStatus.Printed)
            {
                ShowStatus("Dokument wysłany do drukarki.");
                return;
            }

            // A status other than Printed or Failed shows nothing. A null error message falls back
            // to the generic text.
            if (result.Status == PrintResultStatus.Failed)
            {
                await ShowPdfResultAsync(result.ErrorMessage ?? "Nie udało się otworzyć drukowania.\n\nPDF został zapisany i możesz go wydrukować ręcznie.");
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or System.Runtime.InteropServices.COMException or InvalidOperationException)
        {
            WinUiRuntimeErrorLogger.Log(ex, nameof(PrintAsync));
            await ShowPdfResultAsync("Nie udało się otworzyć systemowego drukowania.\n\nPDF został zapisany i możesz go wydrukować ręcznie.");
        }
        finally
        {
            // Runs on every exit, including the early return after Printed and the handled
            // exceptions, so the guard is never left set.
            _printInProgress = false;
            UpdateDocumentState();
        }
    }

    private void CloseTransientPopupsBeforeDocumentAction()
    {
        // Closes the customer suggestion dropdown.
        CustomerSuggestBox.IsSuggestionListOpen = false;
    }

    private async Task OpenConfigurationAsync(string section)
    {
        // The manager is created once and reused. A missing scope factory throws before any window
        // is shown.
        var window = (_configurationWindowManager ??= new ConfigurationWindowManager(
            _scopeFactory ?? throw new InvalidOperationException("Brak IServiceScopeFactory."))).Show(section);
        // Unsubscribing before subscribing keeps exactly one handler even when `Show` returns the
        // same window again.
        window.ConfigurationSaved -= ConfigurationWindow_Saved;
        window.ConfigurationSaved += ConfigurationWindow_Saved;
        // Lookups reload after a fixed 500 ms delay whether or not anything was saved. Later saves
        // are picked up by `ConfigurationWindow_Saved`.
        await Task.Delay(500);

        using var scope = Scope();
        await LoadLookupsAsync(scope.ServiceProvider);
    }

    private async void ConfigurationWindow_Saved(object? sender, EventArgs e)
    {
        // Each save from the configuration window reloads the lookups in a fresh scope.
        using var scope = Scope();
        await LoadLookupsAsync(scope.ServiceProvider);
    }
}
