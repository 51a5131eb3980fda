/*
 * Shows a customer entry form in its own window and hands the result to the caller as an awaited
 * task. ShowForResultAsync activates the window and returns a task that completes with the built
 * Customer after Save, or with null on cancel or close. Save checks the required fields, shows
 * errors next to the fields and in a footer, and only then builds the entity. For companies, an
 * optional lookup by tax number goes through a scoped ICompanyLookupService and can fill the form
 * once the user confirms. A size handler moves the two-column grid into a single column when the
 * window is narrow.
 */
using QuadeRa.Application.Customers;
using QuadeRa.Application.CompanyLookup;
using QuadeRa.Application.Configuration;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace RenveDex;


public sealed class CustomerEditorWindow : Window
{
    /// <summary>
    /// Completed by whichever of Save, Cancel or Closed runs first; TrySetResult ignores later
    /// calls, so the Closed handler that fires after Save's Close() cannot overwrite the saved
    /// customer with null.
    /// </summary>
    private readonly TaskCompletionSource<Customer?> _result = new();
    private readonly ComboBox _type = new() { Header = "Typ" };
    private readonly ComboBox _country = new() { Header = "Kraj" };
    private readonly TextBox _name = Box("Nazwa / imię i nazwisko");
    private readonly TextBox _address = Box("Adres");
    private readonly TextBox _postal = Box("Kod pocztowy");
    private readonly TextBox _city = Box("Miasto");
    private readonly TextBox _tax = Box("NIP / Tax ID");
    private readonly TextBox _regon = Box("REGON / Company number");
    private readonly TextBox _phone = Box("Telefon");
    private readonly TextBox _email = Box("E-mail");
    /// <summary>
    /// When null, the lookup button still appears but LookupByNipAsync returns without doing
    /// anything.
    /// </summary>
    private readonly IServiceScopeFactory? _scopeFactory;
    /// <summary>
    /// Filled by Field, keyed by the input control; Mark shows inline text only for controls
    /// registered here and otherwise only colours the border.
    /// </summary>
    private readonly Dictionary<Control, TextBlock> _inlineErrors = [];
    private Button? _nipLookupButton;
    private readonly TextBlock _error = new() { Foreground = new SolidColorBrush(Colors.Firebrick), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

    public CustomerEditorWindow(IServiceScopeFactory? scopeFactory = null, string? initialName = null)
    {
        _scopeFactory = scopeFactory;
        Title = "Nowy odbiorca";
        // Items are added and a default index is set before BuildContent, so ApplyCustomerType
        // sees a selected type during layout.
        AppWindow.Resize(new Windows.Graphics.SizeInt32(780, 620));
        _type.Items.Add("Firma");
        _type.Items.Add("Osoba prywatna");
        _type.SelectedIndex = 0;
        foreach (CountryOption option in CountryCatalog.All)
        {
            _country.Items.Add(option);
        }
        _country.SelectedIndex = 0;
        if (!string.IsNullOrWhiteSpace(initialName))
        {
            _name.Text = initialName;
        }
        Content = BuildContent();
        // Subscribed after BuildContent, which already applied the initial type once itself.
        _type.SelectionChanged += (_, _) => ApplyCustomerType();
        Closed += (_, _) => _result.TrySetResult(null);
    }

    public Task<Customer?> ShowForResultAsync()
    {
        Activate();
        return _result.Task;
    }

    private UIElement BuildContent()
    {
        Grid root = new()
        {
            Padding = new Thickness(22),
            RowSpacing = 14,
            RowDefinitions = { new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }, new RowDefinition { Height = GridLength.Auto } }
        };
        Grid grid = new()
        {
            RowSpacing = 12,
            ColumnSpacing = 16,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 0 }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 0 }
            }
        };
        // Seven auto-height rows, one for each AddPair/AddFull call at rows 0 to 6 below.
        for (int index = 0; index < 7; index++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        // Assigned before ApplyCustomerType runs at the end of this method, so the button is
        // hidden or shown together with the tax fields.
        _nipLookupButton = NipLookupButton();
        AddPair(grid, 0, Field(_type), Field(_country));
        AddFull(grid, 1, Field(_name));
        AddFull(grid, 2, Field(_address));
        AddPair(grid, 3, Field(_postal), Field(_city));
        AddPair(grid, 4, Field(_tax), Field(_regon));
        AddFull(grid, 5, _nipLookupButton);
        AddPair(grid, 6, Field(_phone), Field(_email));
        root.Children.Add(grid);
        StackPanel actions = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children =
            {
                SaveButton(),
                new Button { Content = "Anuluj", MinHeight = 34, Padding = new Thickness(12, 4, 12, 4) }
            }
        };
        ((Button)actions.Children[1]).Click += (_, _) =>
        {
            _result.TrySetResult(null);
            Close();
        };
        StackPanel footer = new() { Spacing = 8, Children = { _error, actions } };
        Grid.SetRow(footer, 1);
        root.Children.Add(footer);
        // The threshold uses the root's width including its padding; ApplyResponsive runs on each
        // resize and restores the saved positions when the width grows again.
        root.SizeChanged += (_, _) => ApplyResponsive(grid, root.ActualWidth < 720);
        ApplyCustomerType();
        return root;
    }

    private Button SaveButton()
    {
        Button button = new()
        {
            MinHeight = 34,
            Padding = new Thickness(12, 4, 14, 4),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Children = { new SymbolIcon(Symbol.Save), new TextBlock { Text = "Zapisz" } }
            }
        };
        button.Click += (_, _) => Save();
        return button;
    }

    private void Save()
    {
        // Errors from the previous attempt are reset first, so only the fields that fail this time
        // are highlighted.
        ClearErrors();
        List<string> validationErrors = [];
        if (string.IsNullOrWhiteSpace(_name.Text))
        {
            Mark(_name, "Nazwa jest wymagana.");
            validationErrors.Add("Nazwa jest wymagana.");
        }
        if (string.IsNullOrWhiteSpace(_address.Text))
        {
            Mark(_address, "Adres jest wymagany.");
            validationErrors.Add("Adres jest wymagany.");
        }
        if (string.IsNullOrWhiteSpace(_postal.Text))
        {
            Mark(_postal, "Kod pocztowy jest wymagany.");
            validationErrors.Add("Kod pocztowy jest wymagany.");
        }
        if (string.IsNullOrWhiteSpace(_city.Text))
        {
            Mark(_city, "Miasto jest wymagane.");
            validationErrors.Add("Miasto jest wymagane.");
        }
        // Email is the only optional field checked here; the result depends entirely on
        // CustomerValidator.
        if (!CustomerValidator.IsValidOptionalEmail(_email.Text))
        {
            Mark(_email, "Podaj poprawny adres e-mail lub pozostaw pole puste.");
            validationErrors.Add("Podaj poprawny adres e-mail lub pozostaw pole puste.");
        }
        if (validationErrors.Count > 0)
        {
            // Every failed check adds one line to the footer, so three empty fields give three
            // lines, each also shown under its field.
            _error.Text = string.Join("\n", validationErrors);
            _error.Visibility = Visibility.Visible;
            return;
        }
        // Falls back to the first catalog entry when nothing is selected or the item is not a
        // CountryOption.
        CountryOption country = _country.SelectedItem as CountryOption ?? CountryCatalog.All[0];
        Customer customer = new()
        {
            Type = _type.SelectedIndex == 1 ? CustomerType.PrivatePerson : CustomerType.Company,
            CountryCode = country.Code,
            Name = _name.Text.Trim(),
            Address = Empty(_address.Text),
            PostalCode = Empty(_postal.Text),
            City = Empty(_city.Text),
            TaxIdentifier = Empty(_tax.Text),
            RegistrationNumber = Empty(_regon.Text),
            Phone = Empty(_phone.Text),
            Email = Empty(_email.Text),
            IsActive = true
        };
        _result.TrySetResult(customer);
        Close();
    }

    private void ClearErrors()
    {
        foreach (TextBox input in new[] { _name, _address, _postal, _city, _tax, _regon, _phone, _email })
        {
            // ClearValue brings back the default border from the style instead of setting a fixed
            // colour.
            input.ClearValue(Control.BorderBrushProperty);
        }
        foreach (TextBlock feedback in _inlineErrors.Values)
        {
            feedback.Text = string.Empty;
            feedback.Visibility = Visibility.Collapsed;
        }
        _error.Visibility = Visibility.Collapsed;
    }

    private void Mark(Control control, string message)
    {
        control.BorderBrush = new SolidColorBrush(Colors.Firebrick);
        // Controls not wrapped by Field, such as the lookup button, get only the red border.
        if (_inlineErrors.TryGetValue(control, out TextBlock? feedback))
        {
            feedback.Text = message;
            feedback.Visibility = Visibility.Visible;
        }
    }

    private StackPanel Field(Control control)
    {
        TextBlock feedback = new() { Foreground = new SolidColorBrush(Colors.Firebrick), FontSize = 12, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        // The indexer replaces any earlier entry, so calling Field twice for one control keeps
        // only the newest feedback block.
        _inlineErrors[control] = feedback;
        return new StackPanel { Spacing = 4, Children = { control, feedback } };
    }

    private Button NipLookupButton()
    {
        Button button = new()
        {
            MinHeight = 34,
            Margin = new Thickness(0, 0, 0, 0),
            Foreground = Application.Current.Resources["AccentFillColorDefaultBrush"] as Brush,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Children = { new SymbolIcon(Symbol.Find), new TextBlock { Text = "Pobierz dane po NIP" } }
            }
        };
        button.Click += async (_, _) => await LookupByNipAsync();
        return button;
    }

    private async Task LookupByNipAsync()
    {
        if (_scopeFactory is null) return;
        ClearErrors();
        // Whitespace becomes null through Empty, so a blank tax box ends here with an inline
        // error.
        string? nip = Empty(_tax.Text);
        if (string.IsNullOrWhiteSpace(nip))
        {
            Mark(_tax, "Podaj NIP.");
            return;
        }
        CountryOption country = _country.SelectedItem as CountryOption ?? CountryCatalog.All[0];
        using IServiceScope scope = _scopeFactory.CreateScope();
        CompanyLookupResult result = await scope.ServiceProvider.GetRequiredService<ICompanyLookupService>().LookupAsync(new CompanyLookupRequest(
            country.Code,
            nip,
            Empty(_regon.Text)));
        if (result.Status != CompanyLookupStatus.Found)
        {
            // A status other than Found shows the service's message in the footer, or a default
            // text when the message is null.
            _error.Text = result.Message ?? "Nie znaleziono danych firmy.";
            _error.Visibility = Visibility.Visible;
            return;
        }
        // Null and blank entries are filtered out, so the dialog lists only the data actually
        // returned. The postal line is trimmed, so a postal code "12345" with no city shows as
        // "12345" alone.
        string details = string.Join(Environment.NewLine, new string?[] {
            result.Name,
            result.TaxIdentifier is null ? null : $"NIP: {result.TaxIdentifier}",
            result.RegistrationNumber is null ? null : $"REGON: {result.RegistrationNumber}",
            string.IsNullOrWhiteSpace(result.Address) ? null : $"Adres: {result.Address}",
            string.IsNullOrWhiteSpace(result.PostalCode) && string.IsNullOrWhiteSpace(result.City) ? null : $"{result.PostalCode} {result.City}".Trim()
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
        ContentDialog dialog = new()
        {
            Title = "Znalezione dane firmy",
            Content = details,
            PrimaryButtonText = "Zastosuj dane",
            CloseButtonText = "Anuluj",
            XamlRoot = Content.XamlRoot,
            MinWidth = 520
        };
        // Any result other than the primary button leaves the form unchanged.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Only non-blank values overwrite the form, so the user's existing entries stay where the
        // lookup returned nothing.
        if (!string.IsNullOrWhiteSpace(result.Name)) _name.Text = result.Name;
        if (!string.IsNullOrWhiteSpace(result.Address)) _address.Text = result.Address;
        if (!string.IsNullOrWhiteSpace(result.PostalCode)) _postal.Text = result.PostalCode;
        if (!string.IsNullOrWhiteSpace(result.City)) _city.Text = result.City;
        if (!string.IsNullOrWhiteSpace(result.TaxIdentifier)) _tax.Text = result.TaxIdentifier;
        if (!string.IsNullOrWhiteSpace(result.RegistrationNumber)) _regon.Text = result.RegistrationNumber;
    }

    private void ApplyCustomerType()
    {
        // Index 0 is the company entry added first in the constructor; any other index hides the
        // company-only inputs.
        bool company = _type.SelectedIndex == 0;
        _tax.Visibility = company ? Visibility.Visible : Visibility.Collapsed;
        _regon.Visibility = company ? Visibility.Visible : Visibility.Collapsed;
        if (_nipLookupButton is not null) _nipLookupButton.Visibility = company ? Visibility.Visible : Visibility.Collapsed;
    }

    private static TextBox Box(string header) => new() { Header = header, HorizontalAlignment = HorizontalAlignment.Stretch };

    /// <summary>
    /// Maps null, empty or whitespace-only text to null and trims the rest, so "  abc " becomes
    /// "abc".
    /// </summary>
    private static string? Empty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static void AddFull(Grid grid, int row, FrameworkElement element)
    {
        Grid.SetRow(element, row);
        // Spans both columns, so a full-width field fills the row.
        Grid.SetColumnSpan(element, 2);
        grid.Children.Add(element);
    }

    private static void AddPair(Grid grid, int row, FrameworkElement left, FrameworkElement right)
    {
        Grid.SetRow(left, row);
        Grid.SetRow(right, row);
        // The left element keeps the default column 0.
        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
    }

    private static void AddRight(Grid grid, int row, FrameworkElement element)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, 1);
        grid.Children.Add(element);
    }

    private static void ApplyResponsive(Grid grid, bool narrow)
    {
        // W wąskim oknie każde pole dostaje własny wiersz, w kolejności dodania, aby pary się nie nakładały.
        int narrowRow = 0;
        foreach (FrameworkElement child in grid.Children.OfType<FrameworkElement>())
        {
            // The original row, column and span are saved in Tag on the first call only (??=), so
            // later calls can go back to the wide layout. With the eleven children placed above,
            // narrow mode gives them rows 0 to 10.
            child.Tag ??= (Grid.GetRow(child), Grid.GetColumn(child), Grid.GetColumnSpan(child));
            var (row, column, span) = ((int, int, int))child.Tag;
            Grid.SetRow(child, narrow ? narrowRow++ : row);
            Grid.SetColumn(child, narrow ? 0 : column);
            Grid.SetColumnSpan(child, narrow ? 2 : span);
        }
        while (grid.RowDefinitions.Count < narrowRow) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    }
}
