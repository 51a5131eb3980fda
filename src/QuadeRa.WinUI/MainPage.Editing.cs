/*
 * Builds the pieces of the invoice editor: labelled fields for dialog grids, cards for the draft
 * list, and the invoice lines with their running totals, customer lookup and payment method and
 * account choices. Line rows live in _lines, and each row's PropertyChanged feeds RefreshTotal,
 * which reads _lines, _paymentSummary and _invoice. RefreshPaymentSummaryAsync must update
 * _paymentSummary before the paid and due figures are right. Most handlers copy UI choices into
 * _invoice only while _loadingUi is false, so filling controls from a loaded invoice does not
 * write back into it.
 */
using QuadeRa.Application.Customers;
using QuadeRa.Application.Invoices;
using QuadeRa.Application.Payments;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace RenveDex;

public sealed partial class MainPage : Page
{
    private static ComboBox DialogCombo(params string[] items)
    {
        var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, SelectedIndex = 0 };
        foreach (string item in items) combo.Items.Add(item);
        return combo;
    }

    /// <summary>
    /// Multiline boxes accept Enter, wrap, and get a fixed 96 height. Single-line boxes get a NaN
    /// height, which lets XAML size them automatically.
    /// </summary>
    private static TextBox DialogTextBox(string placeholder, bool multiline = false) => new()
    {
        PlaceholderText = placeholder,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        AcceptsReturn = multiline,
        TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
        Height = multiline ? 96 : double.NaN,
    };

    /// <summary>
    /// The field spans both columns of the row. Its Tag uses the same fourth value, row * 2, as the
    /// left field of AddPair, so row 3 gives 6.
    /// </summary>
    private static void AddFull(Grid grid, int row, string label, FrameworkElement control)
    {
        StackPanel field = FieldBlock(label, control);
        field.Tag = new DialogFieldLayout(row, 0, 2, row * 2);
        Grid.SetRow(field, row);
        Grid.SetColumnSpan(field, 2);
        grid.Children.Add(field);
    }

    /// <summary>
    /// The left field gets column 0 and order row * 2, and the right field gets column 1 and row *
    /// 2 + 1. For row 2 that is 4 and 5, so fields across rows keep distinct ascending values.
    /// </summary>
    private static void AddPair(Grid grid, int row, string leftLabel, FrameworkElement left, string rightLabel, FrameworkElement right)
    {
        StackPanel leftField = FieldBlock(leftLabel, left);
        leftField.Tag = new DialogFieldLayout(row, 0, 1, row * 2);
        Grid.SetRow(leftField, row);
        Grid.SetColumn(leftField, 0);
        grid.Children.Add(leftField);
        StackPanel rightField = FieldBlock(rightLabel, right);
        rightField.Tag = new DialogFieldLayout(row, 1, 1, row * 2 + 1);
        Grid.SetRow(rightField, row);
        Grid.SetColumn(rightField, 1);
        grid.Children.Add(rightField);
    }

    /// <summary>
    /// MinWidth 0 and Stretch are forced on the control so it can shrink to its grid column rather
    /// than push it wider. The semibold label sits 6 above it.
    /// </summary>
    private static StackPanel FieldBlock(string label, FrameworkElement control)
    {
        control.MinWidth = 0;
        control.HorizontalAlignment = HorizontalAlignment.Stretch;
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock { Text = label, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        panel.Children.Add(control);
        return panel;
    }

    /// <summary>
    /// Lays out a card with number, customer and date stacked in the star column, and the total in
    /// the auto column on the date row, bottom-right. The draft itself is kept in Tag so a selected
    /// item can be mapped back to its DraftOption.
    /// </summary>
    private static ListViewItem CreateDraftListItem(DraftOption draft)
    {
        var grid = new Grid
        {
            ColumnSpacing = 16,
            Padding = new Thickness(2, 8, 2, 8)
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var number = new TextBlock
        {
            Text = DisplayInvoiceNumber(draft.InvoiceNumber),
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            FontSize = 16
        };
        // Long customer names are cut with an ellipsis so they cannot widen the card past the
        // total column.
        var customer = new TextBlock
        {
            Text = draft.CustomerName,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var date = new TextBlock
        {
            Text = draft.DateText,
            Foreground = Application.Current.Resources["TextFillColorSecondaryBrush"] as Brush
        };
        var total = new TextBlock
        {
            Text = draft.TotalText,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom
        };

        Grid.SetRow(number, 0);
        Grid.SetRow(customer, 1);
        Grid.SetRow(date, 2);
        Grid.SetRow(total, 2);
        Grid.SetColumn(total, 1);
        grid.Children.Add(number);
        grid.Children.Add(customer);
        grid.Children.Add(date);
        grid.Children.Add(total);

        return new ListViewItem
        {
            Content = grid,
            Tag = draft,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
    }

    /// <summary>
    /// Subscribing before adding means any later edit of the row recalculates totals. RemoveLine
    /// undoes this subscription.
    /// </summary>
    private void AddLineRow(InvoiceLineRow row)
    {
        row.PropertyChanged += LineRow_PropertyChanged;
        _lines.Add(row);
        ClearItemsValidationState();
    }

    private void LineRow_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only changes that affect the name or the money trigger work, so other property
        // notifications are ignored.
        if (e.PropertyName is nameof(InvoiceLineRow.Name) or nameof(InvoiceLineRow.LineTotal)
            or nameof(InvoiceLineRow.LineTotalText) or nameof(InvoiceLineRow.QuantityText)
            or nameof(InvoiceLineRow.UnitPriceText))
        {
            // Validation is cleared only once some line has a non-blank name, so adding empty rows
            // does not hide a missing-items error.
            if (_lines.Any(x => !string.IsNullOrWhiteSpace(x.Name)))
                ClearItemsValidationState();

            RefreshTotal();
        }
    }

    private bool HasLineCalculationMismatch()
        => _lines.Any(x => x.HasCalculationMismatch());

    /// <summary>
    /// Recomputes the grand total from line totals and derives paid and due from _paymentSummary
    /// when present.
    /// </summary>
    private void RefreshTotal()
    {
        var total = _lines.Sum(x => x.LineTotal);
        var paid = _paymentSummary?.PaidAmount ?? 0m;
        // The stored RemainingAmount is trusted only while the summary total equals the current
        // line sum. Otherwise due is total minus paid, floored at zero: total 100 and paid 120
        // give 0. With no summary, paid is 0 and the null comparison fails, so due equals total.
        var due = _paymentSummary?.TotalAmount == total
            ? _paymentSummary.RemainingAmount
            : Math.Max(0m, total - paid);

        TotalText.Text = $"{total:N2} {_invoice.CurrencyCode}";
        PaidText.Text = $"WPŁACONO WCZEŚNIEJ: {paid:N2} {_invoice.CurrencyCode}";
        PaidText.Visibility = paid > 0 ? Visibility.Visible : Visibility.Collapsed;
        DueText.Text = $"{due:N2} {_invoice.CurrencyCode}";

        // For a correction with a known original, the original total is looked up again on every
        // refresh. The difference is signed with two decimals: original 150 and new 120 show
        // -30.00, and equal values show 0.00.
        if (_invoice.DocumentType == InvoiceDocumentType.Correction && _invoice.OriginalInvoiceId is not null)
        {
            var originalTotal = GetOriginalTotal(_invoice.OriginalInvoiceId.Value);
            var difference = total - originalTotal;
            CorrectionSummaryText.Text = $"WARTOŚĆ PRZED KOREKTĄ: {originalTotal:N2} {_invoice.CurrencyCode}\nWARTOŚĆ PO KOREKCIE: {total:N2} {_invoice.CurrencyCode}\nRÓŻNICA: {difference:+0.00;-0.00;0.00} {_invoice.CurrencyCode}";
            CorrectionSummaryText.Visibility = Visibility.Visible;
        }
        else
        {
            CorrectionSummaryText.Text = string.Empty;
            CorrectionSummaryText.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Loads the paid and remaining amounts for the saved invoice and then refreshes totals.
    /// </summary>
    private async Task RefreshPaymentSummaryAsync(IServiceProvider? provider = null)
    {
        try
        {
            // An empty Id means the invoice has not been saved, so there is nothing to look up.
            // The summary is dropped and totals are shown from the lines alone.
            if (_invoice.Id == Guid.Empty)
            {
                _paymentSummary = null;
                RefreshTotal();
                return;
            }

            // A caller-supplied provider is reused. Otherwise a new scope is created and disposed
            // after the awaited call.
            if (provider is not null)
            {
                _paymentSummary = await provider
                    .GetRequiredService<ICustomerPaymentService>()
                    .GetInvoicePaymentSummaryAsync(_invoice.Id);
            }
            else
            {
                using var scope = Scope();
                _paymentSummary = await scope.ServiceProvider
                    .GetRequiredService<ICustomerPaymentService>()
                    .GetInvoicePaymentSummaryAsync(_invoice.Id);
            }
        }
        catch (InvalidOperationException)
        {
            // InvalidOperationException, which GetRequiredService throws for an unregistered
            // service, leaves no summary. Other exceptions propagate and skip the final refresh.
            _paymentSummary = null;
        }

        RefreshTotal();
    }

    /// <summary>
    /// Blocks the calling thread on a thread-pool run of the async lookup, so RefreshTotal can stay
    /// synchronous. A missing original counts as 0.
    /// </summary>
    private decimal GetOriginalTotal(Guid originalInvoiceId)
    {
        using var scope = Scope();
        var original = Task.Run(() => scope.ServiceProvider.GetRequiredService<IInvoiceRegisterService>().GetAsync(originalInvoiceId)).GetAwaiter().GetResult();
        return original?.Total ?? 0m;
    }

    /// <summary>
    /// Reacts only to typing, not to programmatic text changes.
    /// </summary>
    private async void CustomerSuggestBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
            return;
        if (!string.IsNullOrWhiteSpace(sender.Text))
            CustomerSuggestBox.ClearValue(Control.BorderBrushProperty);

        using var scope = Scope();
        var text = sender.Text;
        var options = (await scope.ServiceProvider.GetRequiredService<ICustomerService>()
                .SearchAsync(new CustomerSearchOptions(text, false, 20)))
            .Select(CustomerOption.From)
            .ToList();
        // The text may have changed while the search awaited. A stale result is dropped so that an
        // older, slower search cannot replace newer suggestions.
        if (sender.Text != text) return;

        if (!string.IsNullOrWhiteSpace(sender.Text) &&
            options.All(x => !string.Equals(x.DisplayName, sender.Text, StringComparison.OrdinalIgnoreCase)))
        {
            // When no result matches the typed text exactly, ignoring case, a create-new entry
            // with Guid.Empty and the typed name is put first.
            options.Insert(0, new CustomerOption(Guid.Empty, $"Utwórz nowego odbiorcę: {sender.Text}", sender.Text));
        }

        sender.ItemsSource = options;
    }

    private async void CustomerSuggestBox_SuggestionChosen(AutoSuggestBox sender, AutoSuggestBoxSuggestionChosenEventArgs args)
    {
        if (args.SelectedItem is not CustomerOption option)
            return;

        // The create-new entry only puts the typed name back into the box, replacing the prompt
        // text. Creating the customer happens on query submit.
        if (option.Id == Guid.Empty)
        {
            sender.Text = option.NewName ?? string.Empty;
            return;
        }

        sender.Text = option.DisplayName;
        await ApplyCustomerAsync(option.Id);
    }

    /// <summary>
    /// Does nothing while a content dialog is open.
    /// </summary>
    private async void CustomerSuggestBox_QuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        if (_contentDialogOpen) return;
        // Resolution order is a real chosen suggestion first, then an exact case-insensitive match
        // in _customerOptions, then creating a customer from non-blank text.
        if (args.ChosenSuggestion is CustomerOption chosen && chosen.Id != Guid.Empty)
        {
            await ApplyCustomerAsync(chosen.Id);
            return;
        }

        var match = _customerOptions.FirstOrDefault(x =>
            string.Equals(x.DisplayName, sender.Text, StringComparison.OrdinalIgnoreCase));

        if (match is not null)
            await ApplyCustomerAsync(match.Id);
        else if (!string.IsNullOrWhiteSpace(sender.Text))
            await AddCustomerAsync();
    }

    /// <summary>
    /// Filters payment accounts to the type that the selected payment method needs.
    /// </summary>
    private void RefreshAccountChoices()
    {
        var method = PaymentMethodBox.SelectedItem as PaymentMethodOption;
        // Methods without a matching account type, or no method at all, map to null, which hides
        // and disables the account box.
        var requiredType = method?.Type switch
        {
            PaymentMethodType.BankTransfer => PaymentAccountType.Bank,
            PaymentMethodType.Blik => PaymentAccountType.Blik,
            PaymentMethodType.PayPal => PaymentAccountType.PayPal,
            _ => (PaymentAccountType?)null
        };

        PaymentAccountLabel.Text = method?.Type switch
        {
            PaymentMethodType.BankTransfer => "Rachunek bankowy",
            PaymentMethodType.Blik => "BLIK / telefon",
            PaymentMethodType.PayPal => "Konto PayPal",
            _ => "Rachunek"
        };
        var shouldShow = requiredType is not null;
        PaymentAccountLabel.Visibility = shouldShow ? Visibility.Visible : Visibility.Collapsed;
        PaymentAccountBox.Visibility = shouldShow ? Visibility.Visible : Visibility.Collapsed;
        PaymentAccountBox.IsEnabled = shouldShow;

        var visible = requiredType is null
            ? new List<PaymentAccountOption>()
            : _paymentAccountOptions.Where(x => x.Type == requiredType).ToList();

        PaymentAccountBox.ItemsSource = visible;
        PaymentAccountBox.DisplayMemberPath = nameof(PaymentAccountOption.DisplayName);
        // A current selection that is still in the filtered list is kept. Otherwise the default
        // account is picked, then the first account, then none. Switching from bank transfer to
        // BLIK with a bank account selected moves to the default BLIK account.
        if (!shouldShow)
            PaymentAccountBox.SelectedItem = null;
        else if (PaymentAccountBox.SelectedItem is not PaymentAccountOption selected ||
                 visible.All(x => x.Id != selected.Id))
            PaymentAccountBox.SelectedItem = visible.FirstOrDefault(x => x.IsDefault) ?? visible.FirstOrDefault();

        RefreshPaymentAccountWarning();
    }

    private void RefreshPaymentAccountWarning()
    {
        // Warns only when the account has a non-blank currency that differs, ignoring case, from
        // the invoice currency. A blank account currency counts as no conflict.
        if (PaymentAccountBox.SelectedItem is PaymentAccountOption account &&
            !string.IsNullOrWhiteSpace(account.CurrencyCode) &&
            !string.Equals(account.CurrencyCode, _invoice.CurrencyCode, StringComparison.OrdinalIgnoreCase))
        {
            PaymentAccountWarningText.Text = $"Waluta rachunku: {account.CurrencyCode}, waluta faktury: {_invoice.CurrencyCode}.";
            PaymentAccountWarningText.Visibility = Visibility.Visible;
        }
        else
        {
            PaymentAccountWarningText.Text = string.Empty;
            PaymentAccountWarningText.Visibility = Visibility.Collapsed;
        }
    }

    private void CustomerSnapshot_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skipped during loading so filling the boxes does not rewrite the customer snapshot.
        if (_loadingUi) return;
        ApplyCustomerSnapshotFromUi();
        if (!string.IsNullOrWhiteSpace(CustomerNameBox.Text))
            CustomerSuggestBox.ClearValue(Control.BorderBrushProperty);
    }

    private async void CustomerSnapshot_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loadingUi)
            await OnCustomerCountryChangedAsync();
    }

    private void PaymentMethodBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The label, the flyout list and the account choices are synced even while loading. Only
        // the write to _invoice is suppressed.
        var option = PaymentMethodBox.SelectedItem as PaymentMethodOption;
        if (!_loadingUi) _invoice.PaymentMethodId = option?.Id;
        PaymentMethodSelectedText.Text = option?.DisplayName ?? "Wybierz";
        PaymentMethodList.SelectedItem = option;
        // Clearing BorderBrush removes a validation highlight once a method is chosen.
        PaymentMethodSelectorButton.ClearValue(Control.BorderBrushProperty);
        RefreshAccountChoices();
    }

    private void PaymentMethodSelector_Click(object sender, RoutedEventArgs e)
    {
        PaymentMethodList.SelectedItem = PaymentMethodBox.SelectedItem;
        // The flyout list is at least 180 wide and otherwise matches the button.
        PaymentMethodList.Width = Math.Max(180, PaymentMethodSelectorButton.ActualWidth);
        PaymentMethodFlyout.ShowAt(PaymentMethodSelectorButton);
    }

    private void PaymentMethodList_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not PaymentMethodOption option)
            return;
        // Setting the box selection raises PaymentMethodBox_SelectionChanged, which updates the
        // invoice, the label and the accounts.
        PaymentMethodBox.SelectedItem = option;
        PaymentMethodFlyout.Hide();
    }

    private void PaymentAccountBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loadingUi) _invoice.PaymentAccountId = (PaymentAccountBox.SelectedItem as PaymentAccountOption)?.Id;
        // Called on every selection change, so a currency mismatch warning appears or disappears
        // at once.
        RefreshPaymentAccountWarning();
        if (PaymentAccountBox.SelectedItem is not null)
            PaymentAccountBox.ClearValue(Control.BorderBrushProperty);
    }

    /// <summary>
    /// A cleared picker stores today's date.
    /// </summary>
    private void IssueDatePicker_DateChanged(CalendarDatePicker sender, CalendarDatePickerDateChangedEventArgs args)
        => _invoice.IssueDate = DateOnly.FromDateTime((args.NewDate ?? DateTime.Today).DateTime);

    private void PaymentDueDatePicker_DateChanged(CalendarDatePicker sender, CalendarDatePickerDateChangedEventArgs args)
        => _invoice.PaymentDueDate = DateOnly.FromDateTime((args.NewDate ?? DateTime.Today).DateTime);

    private void LineValue_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Same rule as for row property changes: validation is cleared only once some line is
        // named.
        if (_lines.Any(x => !string.IsNullOrWhiteSpace(x.Name)))
            ClearItemsValidationState();
        RefreshTotal();
    }

    private void RemoveLine_Click(object sender, RoutedEventArgs e)
    {
        // Removes the row currently selected in the list.
        if (LinesList.SelectedItem is InvoiceLineRow row)
            RemoveLine(row);
    }

    private void DeleteLine_Click(object sender, RoutedEventArgs e)
    {
        // Removes the row bound to the clicked element, so a button inside a row template deletes
        // its own line.
        if ((sender as FrameworkElement)?.DataContext is InvoiceLineRow row)
            RemoveLine(row);
    }

    private void RemoveLine(InvoiceLineRow row)
    {
        // Unsubscribing first means the detached row no longer triggers refreshes.
        row.PropertyChanged -= LineRow_PropertyChanged;
        _lines.Remove(row);
        // Validation is cleared only while lines remain, so removing the last line keeps any error
        // shown. The total then sums an empty list to 0.
        if (_lines.Count > 0)
            ClearItemsValidationState();
        RefreshTotal();
    }
}
