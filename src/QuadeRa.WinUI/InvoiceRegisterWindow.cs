/*
 * Shows a filterable, sortable register of invoices in its own window and runs per-document
 * actions against application services. Every service call opens a fresh DI scope from the
 * injected factory. RefreshAsync is the hub: it reads all filter controls, queries the register
 * service, sorts the result locally into _rows and rebuilds the ListView items, the header and the
 * button states. Each list item carries its InvoiceRegisterItem in Tag, and the action buttons,
 * the row context menu and double-tap all act on the currently selected item. Opening, duplicating
 * or correcting a document raises the matching event with an Invoice and then closes the window,
 * leaving the editing to the subscriber. Column widths live in shared arrays that the header,
 * every row grid and the resize grips read and write.
 */
using QuadeRa.Application.Customers;
using QuadeRa.Application.Invoices;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RenveDex;

public sealed class InvoiceRegisterWindow : Window
{
    /// <summary>
    /// Each operation creates and disposes its own scope from this factory, so no resolved service
    /// outlives a single call.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Each item is a ListViewItem whose Tag holds its InvoiceRegisterItem and whose Content is a
    /// grid from Row; the selection is read back through that Tag.
    /// </summary>
    private readonly ListView _list=new(){SelectionMode=ListViewSelectionMode.Single,HorizontalContentAlignment=HorizontalAlignment.Stretch};
    private readonly TextBox _search=new(){Header="Szukaj",PlaceholderText="Numer lub fragment nazwy",MinWidth=260};
    /// <summary>
    /// Items are added in the constructor, and RefreshAsync and SelectedDateRange read them by
    /// index, so the order of those lists is part of the filter logic.
    /// </summary>
    private readonly ComboBox _period=new(){Header="Okres",MinWidth=190},
        _type=new(){Header="Typ",MinWidth=170};
    private readonly Button _customerFilterButton;
    private readonly TextBlock _customerFilterText=new(){Text="Wszyscy odbiorcy",TextTrimming=TextTrimming.CharacterEllipsis,TextWrapping=TextWrapping.NoWrap};
    private readonly Flyout _customerFilterFlyout=new(){Placement=FlyoutPlacementMode.BottomEdgeAlignedLeft};
    private readonly ListView _customerList=new(){SelectionMode=ListViewSelectionMode.Single,MaxHeight=340,Width=300};
    /// <summary>
    /// Current customer filter; a null Id means no customer restriction and is passed to the
    /// register search as it is.
    /// </summary>
    private CustomerFilterOption? _selectedCustomerFilter;
    /// <summary>
    /// Collapsed until the period combo is on index 5, the custom range; their dates only count in
    /// that case.
    /// </summary>
    private readonly CalendarDatePicker _from=new(){Header="Od daty",MinWidth=145,Visibility=Visibility.Collapsed},
        _to=new(){Header="Do daty",MinWidth=145,Visibility=Visibility.Collapsed};
    /// <summary>
    /// When checked, _paid restricts results to paid documents; when unchecked there is no payment
    /// filter at all, not an unpaid-only filter. The value of _archive is passed twice into the
    /// search request.
    /// </summary>
    private readonly CheckBox _archive=new(){Content="Pokaż archiwum",VerticalAlignment=VerticalAlignment.Bottom},
        _paid=new(){Content="Zapłacono",VerticalAlignment=VerticalAlignment.Bottom};
    /// <summary>
    /// Assigned once in the constructor through ActionButton; ApplySelectionState sets their
    /// enabled state from the selected row.
    /// </summary>
    private readonly Button _openButton,_templateButton,_correctionButton,_pdfButton,_printButton,_shareButton,_paidButton,_unpaidButton,_deleteButton,_archiveButton,_summaryButton;
    /// <summary>
    /// Current rows, already sorted by ApplySort; SummaryAsync and MarkAsync work on this list
    /// rather than on the ListView items.
    /// </summary>
    private List<InvoiceRegisterItem> _rows=[];
    /// <summary>
    /// One width per data column, in the same order as the header labels, SortColumn and
    /// SortFromIndex. Grid column i+1 uses entry i because column 0 is the status stripe.
    /// ResizeColumn changes these values and the header is rebuilt from them, so widths survive
    /// refreshes.
    /// </summary>
    private readonly double[] _columnWidths={100,75,180,105,105,90,60,80,120};
    /// <summary>
    /// Lower bounds used both as the grid MinWidth and as the clamp in ResizeColumn; only the
    /// customer column can shrink below its starting width, from 180 down to 140.
    /// </summary>
    private readonly double[] _columnMinWidths={100,75,140,105,105,90,60,80,120};
    /// <summary>
    /// Member order matches the column order, though the mapping from position to column is done by
    /// SortFromIndex, not by the numeric values.
    /// </summary>
    private enum SortColumn { Number, Type, Customer, IssueDate, DueDate, Amount, Currency, Paid, Status }
    private enum SortDirection { Ascending, Descending }
    /// <summary>
    /// Every data-row grid built by Row. ResizeColumn walks this list to keep rows aligned with the
    /// header, and RefreshAsync clears it before rebuilding the items.
    /// </summary>
    private readonly List<Grid> _visibleRowGrids=new();
    /// <summary>
    /// _headerGrid is replaced on every refresh so that its arrows and its active column reflect
    /// the current sort state.
    /// </summary>
    private Grid? _tableGrid,_headerGrid;
    /// <summary>
    /// The list starts ordered by issue date, newest first.
    /// </summary>
    private SortColumn _sortColumn=SortColumn.IssueDate;
    private SortDirection _sortDirection=SortDirection.Descending;
    /// <summary>
    /// Set for the whole of PrintAsync; it blocks re-entry from the button or the context menu and
    /// keeps the print button disabled.
    /// </summary>
    private bool _printInProgress;
    /// <summary>
    /// Debounces typing in the search box: each keystroke restarts the timer, and the Tick handler
    /// stops it before refreshing, so it fires once per pause.
    /// </summary>
    private readonly DispatcherQueueTimer _searchDebounceTimer;
    /// <summary>
    /// Subscribers receive a fully loaded Invoice, and the window closes right after raising any of
    /// these three events.
    /// </summary>
    public event EventHandler<Invoice>? InvoiceOpened;
    public event EventHandler<Invoice>? TemplateCreated;
    public event EventHandler<Invoice>? CorrectionCreated;

    public InvoiceRegisterWindow(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory=scopeFactory;
        Title="Lista faktur";
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1280,760));
        AppWindow.SetPresenter(OverlappedPresenter.Create());
        // Index 5 must stay the custom range, because SelectedDateRange, SelectedPeriodText and
        // ApplyPeriodVisibility test for it by number.
        foreach(var value in new[]{"Wszystkie","Dzisiaj","Ostatnie 7 dni","Ten miesiąc","Poprzedni miesiąc","Własny zakres"})_period.Items.Add(value);
        // In RefreshAsync, indexes 1 to 3 map to Invoice, Proforma and Correction, and index 0
        // means no type filter.
        foreach(var value in new[]{"Wszystkie","Faktura","Proforma","Korekta"})_type.Items.Add(value);
        // These indexes are set before BuildContent attaches the SelectionChanged handlers, so
        // they trigger no refresh.
        _period.SelectedIndex=0; _type.SelectedIndex=0;
        _customerFilterButton=BuildCustomerFilterButton();
        _customerFilterFlyout.Content=new Border{Width=300,MinWidth=280,MaxWidth=340,MaxHeight=340,Child=_customerList};
        // The timer is created on this window's dispatcher queue, so Tick runs on the UI thread,
        // where the controls may be touched.
        _searchDebounceTimer=DispatcherQueue.CreateTimer();
        _searchDebounceTimer.Interval=TimeSpan.FromMilliseconds(280);
        // Stopping the timer first makes this repeating timer act as a one-shot; the next
        // keystroke starts it again.
        _searchDebounceTimer.Tick+=async(_,_)=>{_searchDebounceTimer.Stop();await RefreshAsync();};
        _openButton=ActionButton("Otwórz",Symbol.OpenFile,OpenAsync);
        _templateButton=ActionButton("Duplikuj (szkic)",Symbol.Copy,CreateTemplateAsync);
        ToolTipService.SetToolTip(_templateButton,"Utwórz nowy szkic faktury na podstawie zaznaczonego dokumentu.");
        _correctionButton=ActionButton("Korekta faktury",Symbol.Edit,CreateCorrectionAsync);
        _pdfButton=ActionButton("PDF",Symbol.Document,PdfAsync);
        _printButton=ActionButton("Drukuj",Symbol.Print,PrintAsync);
        _shareButton=ActionButton("Udostępnij",Symbol.Share,ShareAsync);
        // Both payment buttons share MarkAsync and differ only in the target status.
        _paidButton=ActionButton("Zapłacone",Symbol.Accept,()=>MarkAsync(InvoicePaymentStatus.Paid));
        _unpaidButton=ActionButton("Nie zapłacone",Symbol.Cancel,()=>MarkAsync(InvoicePaymentStatus.Unpaid));
        _deleteButton=ActionButton("Usuń",Symbol.Delete,DeleteAsync);
        _archiveButton=ActionButton("Przenieś do archiwum",Symbol.MoveToFolder,ArchiveAsync);
        _summaryButton=ActionButton("Podsumowanie listy",Symbol.Calculator,SummaryAsync);
        // InitializeAsync is started without being awaited, so the constructor returns before any
        // customers or invoices arrive.
        Content=BuildContent(); _=InitializeAsync();
    }

    /// <summary>
    /// Lays out three rows (filters, the table, and a bottom bar with the summary button, the
    /// scrollable action strip and Close), then subscribes the filter controls so that they lead to
    /// RefreshAsync.
    /// </summary>
    private UIElement BuildContent()
    {
        var p=new Grid{Padding=new Thickness(18),RowSpacing=12,HorizontalAlignment=HorizontalAlignment.Stretch,VerticalAlignment=VerticalAlignment.Stretch};
        p.RowDefinitions.Add(new(){Height=GridLength.Auto}); p.RowDefinitions.Add(new());p.RowDefinitions.Add(new(){Height=GridLength.Auto});
        var filters=BuildFilters(); p.Children.Add(filters);
        // The MinWidth keeps the columns from being squeezed; when the window is narrower, the
        // outer ScrollViewer scrolls the whole table horizontally, header included.
        var tableGrid=new Grid{MinWidth=1080,RowSpacing=0};_tableGrid=tableGrid;
        tableGrid.RowDefinitions.Add(new() {Height=GridLength.Auto}); tableGrid.RowDefinitions.Add(new());
        // Built here with header set to true; RefreshHeader later replaces it with a fresh copy
        // after each load.
        _headerGrid=Row(new(){"Numer","Typ","Odbiorca","Data wystawienia","Termin płatności","Kwota","Waluta","Zapłacono","Status"},true);
        tableGrid.Children.Add(_headerGrid);
        _list.HorizontalAlignment=HorizontalAlignment.Stretch;
        _list.VerticalAlignment=VerticalAlignment.Stretch;
        Grid.SetRow(_list,1);
        tableGrid.Children.Add(_list);
        // Vertical scrolling is disabled on this viewer so the ListView gets a bounded height from
        // the star row and scrolls its own items.
        var tableScroll=new ScrollViewer{HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollMode=ScrollMode.Enabled,VerticalScrollBarVisibility=ScrollBarVisibility.Disabled,VerticalScrollMode=ScrollMode.Disabled,Content=tableGrid};
        Grid.SetRow(tableScroll,1);p.Children.Add(tableScroll);
        var bottom=new Grid{ColumnSpacing=12}; bottom.ColumnDefinitions.Add(new() {Width=GridLength.Auto});
        bottom.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)}); bottom.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
        bottom.Children.Add(_summaryButton);
        // Separators split the actions into groups: open and copy, output, payment, and archive or
        // delete.
        var actions=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8,Children={_openButton,_templateButton,_correctionButton,Separator(),_pdfButton,_printButton,_shareButton,Separator(),_paidButton,_unpaidButton,Separator(),_archiveButton,_deleteButton}};
        var actionScroll=new ScrollViewer{HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollMode=ScrollMode.Enabled,VerticalScrollBarVisibility=ScrollBarVisibility.Disabled,VerticalScrollMode=ScrollMode.Disabled,Content=actions}; Grid.SetColumn(actionScroll,1); bottom.Children.Add(actionScroll);
        var close=new Button{Content="Zamknij",MinHeight=34,Padding=new Thickness(12,4,12,4)}; close.Click+=(_,_)=>Close(); Grid.SetColumn(close,2); bottom.Children.Add(close);
        Grid.SetRow(bottom,2);p.Children.Add(bottom);
        // TextChanged only restarts the debounce timer, while Enter cancels any pending tick and
        // refreshes at once.
        _search.TextChanged += (_,_)=>{_searchDebounceTimer.Stop();_searchDebounceTimer.Start();};
        _search.KeyDown += async (_,e)=>{if(e.Key==Windows.System.VirtualKey.Enter){_searchDebounceTimer.Stop();await RefreshAsync();}};
        // Visibility is updated before the refresh so the date pickers appear as soon as the
        // custom range is chosen; while they are empty, that range is open at both ends.
        _period.SelectionChanged += async (_,_)=>{ApplyPeriodVisibility();await RefreshAsync();};
        // Both a click and Enter in the customer list apply the choice, and applying it also
        // closes the flyout.
        _customerList.SelectionChanged += async (_,_)=>{await ApplyCustomerFilterSelectionAsync();};
        _customerList.KeyDown += async (_,e)=>{if(e.Key==Windows.System.VirtualKey.Enter){e.Handled=true;await ApplyCustomerFilterSelectionAsync();}};
        _from.DateChanged += async (_,_)=>await RefreshAsync(); _to.DateChanged += async (_,_)=>await RefreshAsync();
        _archive.Checked+=async(_,_)=>await RefreshAsync(); _archive.Unchecked+=async(_,_)=>await RefreshAsync();
        _paid.Checked+=async(_,_)=>await RefreshAsync(); _paid.Unchecked+=async(_,_)=>await RefreshAsync();
        _type.SelectionChanged+=async(_,_)=>await RefreshAsync();
        // Selection changes only update button states; double-tap opens the selected document,
        // like the Open button.
        _list.SelectionChanged+=(_,_)=>ApplySelectionState(); _list.DoubleTapped+=async(_,_)=>await OpenAsync();
        // Called once here, before any rows exist, so all selection-dependent buttons start
        // disabled.
        ApplySelectionState(); return p;
    }
    /// <summary>
    /// Customers are loaded first so that the customer filter exists before the first register
    /// query.
    /// </summary>
    private async Task InitializeAsync() { await LoadCustomersAsync(); await RefreshAsync(); }
    /// <summary>
    /// Fills the customer flyout with an entry for all customers at index 0, followed by the
    /// customers sorted by name.
    /// </summary>
    private async Task LoadCustomersAsync()
    {
        using var scope=_scopeFactory.CreateScope();
        // The request arguments are positional, and the customer service and its request record
        // decide what they mean.
        var customers=await scope.ServiceProvider.GetRequiredService<ICustomerService>().SearchAsync(new(null,false,500));
        _customerList.Items.Clear();
        _customerList.Items.Add(CustomerFilterItem(new CustomerFilterOption(null,"Wszyscy odbiorcy")));
        foreach(var customer in customers.OrderBy(x=>x.Name))_customerList.Items.Add(CustomerFilterItem(new CustomerFilterOption(customer.Id,customer.Name)));
        _selectedCustomerFilter=new CustomerFilterOption(null,"Wszyscy odbiorcy");
        // Setting SelectedIndex also raises SelectionChanged, which runs
        // ApplyCustomerFilterSelectionAsync with the same all-customers option.
        _customerList.SelectedIndex=0;
        UpdateCustomerFilterButton();
    }
    /// <summary>
    /// Reads every filter control, queries the register service in a new scope, sorts the rows
    /// locally and rebuilds the visible list; actions that change data end by calling it.
    /// </summary>
    private async Task RefreshAsync()
    {
        using var scope=_scopeFactory.CreateScope();
        var service=scope.ServiceProvider.GetRequiredService<IInvoiceRegisterService>();
        var query=_search.Text;
        // Either bound may be null, which leaves that end of the date range open.
        var (from,to)=SelectedDateRange();
        // Any index outside 1 to 3 yields null, so there is no document-type restriction.
        var docType=_type.SelectedIndex switch{1=>InvoiceDocumentType.Invoice,2=>InvoiceDocumentType.Proforma,3=>InvoiceDocumentType.Correction,_=>(InvoiceDocumentType?)null};
        var paymentStatus=_paid.IsChecked==true?InvoicePaymentStatus.Paid:(InvoicePaymentStatus?)null;
        // Search text made only of whitespace is sent as null. The archive checkbox value is
        // passed twice, and the customer filter contributes only its Id, which is null for all
        // customers.
        var rows=await service.SearchAsync(new(string.IsNullOrWhiteSpace(query)?null:query,from,to,docType,paymentStatus,null,_archive.IsChecked==true,_archive.IsChecked==true,500,_selectedCustomerFilter?.Id));
        // Sorting happens on the client over the returned rows; a change of sort column or
        // direction re-queries through this method and then reorders the rows here.
        _rows=ApplySort(rows.ToList()).ToList();
        // _visibleRowGrids is cleared before the new items are built because Row registers each
        // new data grid there; without clearing, resizing would keep updating the grids of
        // discarded items. Clearing the items also drops the current selection.
        _list.Items.Clear(); _visibleRowGrids.Clear(); foreach(var row in _rows)_list.Items.Add(Item(row,this));
        // The header is rebuilt after sorting so that its arrows show the new column and
        // direction.
        RefreshHeader();
        ApplySelectionState();
    }
    /// <summary>
    /// Returns null when nothing is selected or when the selected item has no register row in its
    /// Tag.
    /// </summary>
    private InvoiceRegisterItem? SelectedRow() =>(_list.SelectedItem as ListViewItem)?.Tag as InvoiceRegisterItem;

    /// <summary>
    /// Builds a text summary of the rows in _rows, one block per currency, and shows it in a dialog
    /// with a toggle for the per-document source lines.
    /// </summary>
    private async Task SummaryAsync()
    {
        // The opening lines describe the active filters, and the document count covers every
        // listed row, drafts and archived documents included.
        var lines=new List<string>{"Zakres: "+SelectedPeriodText(),"Status płatności: "+((_paid.IsChecked==true)?"Zapłacone":"Wszystkie"),"Typ: "+(_type.SelectedItem?.ToString()??"Wszystkie"),"Odbiorca: "+(_selectedCustomerFilter?.Name??"Wszyscy odbiorcy"),string.Empty,$"Dokumentów: {_rows.Count}",string.Empty};
        var sourceLines=new List<string>();
        // One block per currency code, in code order, so amounts in different currencies are never
        // added together.
        foreach(var group in _rows.GroupBy(x=>x.CurrencyCode).OrderBy(x=>x.Key))
        {
            // Only issued, non-archived documents count toward the money totals. Example: in one
            // currency, an issued paid document with impact 50, an issued unpaid one with 100 and
            // a draft give a total of 150.00, a paid amount of 50.00, an unpaid amount of 100.00
            // and one draft line.
            var currencyRows=group.Where(x=>x.Status==InvoiceStatus.Issued&&!x.IsArchived).ToList();
            var paidRows=currencyRows.Where(x=>x.PaymentStatus==InvoicePaymentStatus.Paid).OrderByDescending(x=>x.IssueDate).ThenByDescending(x=>x.InvoiceNumber).ToList();
            // Any payment status other than Paid counts as unpaid here.
            var unpaidRows=currencyRows.Where(x=>x.PaymentStatus!=InvoicePaymentStatus.Paid).OrderByDescending(x=>x.IssueDate).ThenByDescending(x=>x.InvoiceNumber).ToList();
            // Drafts are counted, archived ones included, but they add nothing to the sums.
            var drafts=group.Where(x=>x.Status!=InvoiceStatus.Issued).ToList();
            // The sums use FinancialImpact, while the list column shows Total, so the two can
            // differ for the same document.
            var paid=paidRows.Sum(x=>x.FinancialImpact);
            var unpaid=unpaidRows.Sum(x=>x.FinancialImpact);
            lines.Add(group.Key);
            lines.Add($"Łącznie: {paid+unpaid:N2} {group.Key}");
            lines.Add($"Zapłacone: {paid:N2} {group.Key}");
            lines.Add($"Niezapłacone: {unpaid:N2} {group.Key}");
            // The overdue amount is a subset of the unpaid rows, picked by IsOverdue against
            // today's date.
            lines.Add($"Po terminie: {unpaidRows.Where(IsOverdue).Sum(x=>x.FinancialImpact):N2} {group.Key}");
            if(drafts.Count>0)lines.Add($"Roboczych dokumentów bez wpływu finansowego: {drafts.Count}");
            lines.Add(string.Empty);
            // The source listing repeats the paid and unpaid partitions used for the sums, in the
            // same newest-first order.
            sourceLines.Add(group.Key);sourceLines.Add("Zapłacone:");AppendSummaryRows(sourceLines,paidRows);sourceLines.Add("Niezapłacone:");AppendSummaryRows(sourceLines,unpaidRows);sourceLines.Add(string.Empty);
        }
        // The type counts cover all listed rows, not only the issued ones in the totals.
        lines.Add($"Faktur: {_rows.Count(x=>x.DocumentType==InvoiceDocumentType.Invoice)}");
        lines.Add($"Korekt: {_rows.Count(x=>x.DocumentType==InvoiceDocumentType.Correction)}");
        lines.Add($"Proform: {_rows.Count(x=>x.DocumentType==InvoiceDocumentType.Proforma)}");
        var source=new TextBlock{Text=string.Join("\n",sourceLines),TextWrapping=TextWrapping.Wrap,Visibility=Visibility.Collapsed};
        var toggle=new Button{Content="Pokaż dokumenty źródłowe",HorizontalAlignment=HorizontalAlignment.Left};
        // The flag is computed from the current visibility, so each click flips both the panel and
        // the button label.
        toggle.Click+=(_,_)=>{var hidden=source.Visibility!=Visibility.Visible;source.Visibility=hidden?Visibility.Visible:Visibility.Collapsed;toggle.Content=hidden?"Ukryj dokumenty źródłowe":"Pokaż dokumenty źródłowe";};
        var panel=new StackPanel{Spacing=12};panel.Children.Add(new TextBlock{Text=string.Join("\n",lines),TextWrapping=TextWrapping.Wrap});panel.Children.Add(toggle);panel.Children.Add(source);
        // XamlRoot is taken from the window content, because a ContentDialog needs it to know
        // where to appear.
        await new ContentDialog{Title="Podsumowanie listy",Content=new ScrollViewer{Content=panel,MaxHeight=560,VerticalScrollBarVisibility=ScrollBarVisibility.Auto},CloseButtonText="Zamknij",XamlRoot=Content.XamlRoot}.ShowAsync();
    }
    /// <summary>
    /// Writes one bullet per document with its id, display number, impact, currency, payment status
    /// and status text, or a single placeholder line when the partition is empty.
    /// </summary>
    private static void AppendSummaryRows(List<string> lines,IReadOnlyList<InvoiceRegisterItem> rows)
    {
        if(rows.Count==0){lines.Add("Brak dokumentów");return;}
        foreach(var row in rows)lines.Add($"• {row.Id} | {Display(row.InvoiceNumber)} | {row.FinancialImpact:N2} {row.CurrencyCode} | {row.PaymentStatus} | {StatusText(row)}");
    }
    /// <summary>
    /// Describes the period for the summary; for the custom range it shows both dates as
    /// dd.MM.yyyy, with a placeholder for a missing end.
    /// </summary>
    private string SelectedPeriodText()
    {
        if(_period.SelectedIndex!=5)return _period.SelectedItem?.ToString()??"Wszystkie";
        var from=_from.Date.HasValue?DateOnly.FromDateTime(_from.Date.Value.DateTime).ToString("dd.MM.yyyy"):"bez początku";
        var to=_to.Date.HasValue?DateOnly.FromDateTime(_to.Date.Value.DateTime).ToString("dd.MM.yyyy"):"bez końca";
        return "Własny zakres: "+from+" - "+to;
    }
    /// <summary>
    /// Maps the period combo index to inclusive date bounds based on the local current date.
    /// </summary>
    private (DateOnly? From,DateOnly? To) SelectedDateRange()
    {
        // Example: if today is the 15th, index 2 gives the 9th through the 15th, which is seven
        // days counting today. For index 4, the start takes both year and month from
        // AddMonths(-1), so in January it lands on the first of December of the previous year; the
        // end is the day before the first of the current month.
        var today=DateOnly.FromDateTime(DateTime.Today);
        return _period.SelectedIndex switch
        {
            1=>(today,today),
            2=>(today.AddDays(-6),today),
            3=>(new DateOnly(today.Year,today.Month,1),today),
            4=>(new DateOnly(today.AddMonths(-1).Year,today.AddMonths(-1).Month,1),new DateOnly(today.Year,today.Month,1).AddDays(-1)),
            5=>(_from.Date.HasValue?DateOnly.FromDateTime(_from.Date.Value.DateTime):null,_to.Date.HasValue?DateOnly.FromDateTime(_to.Date.Value.DateTime):null),
            _=>(null,null)
        };
    }
    /// <summary>
    /// Shows the date pickers only for index 5; their values stay set while hidden, but
    /// SelectedDateRange ignores them then.
    /// </summary>
    private void ApplyPeriodVisibility(){var customRange=_period.SelectedIndex==5;_from.Visibility=customRange?Visibility.Visible:Visibility.Collapsed;_to.Visibility=customRange?Visibility.Visible:Visibility.Collapsed;}
    /// <summary>
    /// Loads the full invoice for the selected row; if the service returns null, nothing happens
    /// and the window stays open.
    /// </summary>
    private async Task OpenAsync()
    {
        if((_list.SelectedItem as ListViewItem)?.Tag is not InvoiceRegisterItem row)return;
        using var scope=_scopeFactory.CreateScope();
        var invoice=await scope.ServiceProvider.GetRequiredService<IInvoiceRegisterService>().GetAsync(row.Id);
        if(invoice is null)return;
        // The event is raised before Close, so subscribers get the invoice while the window still
        // exists.
        InvoiceOpened?.Invoke(this,invoice); Close();
    }
    /// <summary>
    /// Builds an unsaved draft copy of the selected document and hands it to TemplateCreated
    /// subscribers; nothing is persisted here.
    /// </summary>
    private async Task CreateTemplateAsync()
    {
        if((_list.SelectedItem as ListViewItem)?.Tag is not InvoiceRegisterItem row)return;
        using var scope=_scopeFactory.CreateScope();
        var source=await scope.ServiceProvider.GetRequiredService<IInvoiceRegisterService>().GetAsync(row.Id);
        if(source is null)return;
        var today=DateOnly.FromDateTime(DateTime.Today);
        // A correction is copied as a plain invoice. The copy gets today's issue, service and due
        // dates, Draft status and Unpaid, and takes no number from the source; customer and
        // payment snapshots are carried over unchanged.
        var copy=new Invoice{DocumentType=source.DocumentType==InvoiceDocumentType.Correction?InvoiceDocumentType.Invoice:source.DocumentType,CurrencyCode=source.CurrencyCode,CustomerId=source.CustomerId,CustomerSnapshot=source.CustomerSnapshot,PaymentMethodId=source.PaymentMethodId,PaymentAccountId=source.PaymentAccountId,PaymentMethodSnapshot=source.PaymentMethodSnapshot,PaymentAccountSnapshot=source.PaymentAccountSnapshot,PrintedNotes=source.PrintedNotes,PrivateNote=source.PrivateNote,PrintFooter=source.PrintFooter,Language=source.Language,IssueDate=today,ServiceDate=today,PaymentDueDate=today,Status=InvoiceStatus.Draft,PaymentStatus=InvoicePaymentStatus.Unpaid};
        // Items are added through AddItem in the source's line order, copying only the product,
        // the snapshots, the quantity and the unit price.
        foreach(var item in source.Items.OrderBy(x=>x.LineNumber))copy.AddItem(new InvoiceItem{ProductServiceId=item.ProductServiceId,NameSnapshot=item.NameSnapshot,DescriptionSnapshot=item.DescriptionSnapshot,UnitSnapshot=item.UnitSnapshot,Quantity=item.Quantity,UnitPrice=item.UnitPrice});
        TemplateCreated?.Invoke(this,copy); Close();
    }
    /// <summary>
    /// Only issued documents can be corrected; the correction service builds the draft, and the
    /// window closes after raising CorrectionCreated.
    /// </summary>
    private async Task CreateCorrectionAsync()
    {
        if((_list.SelectedItem as ListViewItem)?.Tag is not InvoiceRegisterItem row||row.Status!=InvoiceStatus.Issued)return;
        using var scope=_scopeFactory.CreateScope();
        var draft=await scope.ServiceProvider.GetRequiredService<IInvoiceCorrectionService>().CreateCorrectionDraftAsync(row.Id);
        CorrectionCreated?.Invoke(this,draft); Close();
    }
    /// <summary>
    /// Updates one row's payment status in place instead of reloading the list, so the selection
    /// stays where it was.
    /// </summary>
    private async Task MarkAsync(InvoicePaymentStatus status)
    {
        // Returns early when the row already has the requested status, so no service call is made.
        if(_list.SelectedItem is not ListViewItem item||item.Tag is not InvoiceRegisterItem row||row.PaymentStatus==status)return;
        using var scope=_scopeFactory.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IInvoiceRegisterService>().MarkPaymentStatusAsync(row.Id,status);
        // A copy with the new status replaces the row in _rows and in the item's Tag; the list is
        // not re-sorted until the next refresh, even under the Paid or Status sort.
        var updated=row with { PaymentStatus=status };
        var index=_rows.FindIndex(x=>x.Id==row.Id);if(index>=0)_rows[index]=updated;
        item.Tag=updated;
        // Rebuilds the cells, the stripe colour and the context menu from the same column values
        // as Item, because the status text and colour depend on the payment status.
        item.Content=Row(new(){Display(updated.InvoiceNumber),DocumentTypeText(updated.DocumentType),updated.CustomerName??"bez odbiorcy",updated.IssueDate.ToString("dd.MM.yyyy"),updated.PaymentDueDate?.ToString("dd.MM.yyyy")??"",updated.Total.ToString("N2"),updated.CurrencyCode,updated.PaymentStatus==InvoicePaymentStatus.Paid?"Tak":"Nie",StatusText(updated)},false,updated);
        item.ContextFlyout=RowMenu(updated);
        // Reassigning the selection and reapplying the state flips which of the Paid and Unpaid
        // buttons is enabled.
        _list.SelectedItem=item;
        ApplySelectionState();
    }
    /// <summary>
    /// Generates the PDF for an issued document and opens the resulting file through the shell,
    /// which hands it to the system's default handler.
    /// </summary>
    private async Task PdfAsync()
    {
        var row=SelectedRow();
        if(row is null||row.Status!=InvoiceStatus.Issued)return;
        using var scope=_scopeFactory.CreateScope();
        var result=await scope.ServiceProvider.GetRequiredService<IInvoicePdfService>().GenerateAsync(row.Id);
        Process.Start(new ProcessStartInfo(result.FilePath){UseShellExecute=true});
    }
    /// <summary>
    /// Prints an issued document through the print service, passing this window's native handle for
    /// the system print UI.
    /// </summary>
    private async Task PrintAsync()
    {
        if(SelectedRow() is not {Status:InvoiceStatus.Issued}row)return;
        // This check also covers the context-menu path, which does not go through the disabled
        // button.
        if(_printInProgress)return;
        // The flag is cleared in finally, and ApplySelectionState then re-enables the print button
        // if the selection still allows it.
        _printInProgress=true;
        _printButton.IsEnabled=false;
        try
        {
            using var scope=_scopeFactory.CreateScope();
            var result=await scope.ServiceProvider.GetRequiredService<IInvoicePrintService>().PrintAsync(row.Id,WinRT.Interop.WindowNative.GetWindowHandle(this));
            // A Failed status is reported to the user, using the service's own message when there
            // is one.
            if(result.Status==PrintResultStatus.Failed)await Message("Drukuj",result.ErrorMessage??"Nie udało się otworzyć drukowania.\n\nPDF został zapisany.");
        }
        catch(Exception exception) when(exception is Win32Exception or COMException or InvalidOperationException)
        {
            // Only the filtered exception types are handled here; any other exception propagates
            // to the caller, such as the handler in ActionButton.
            WinUiRuntimeErrorLogger.Log(exception,"InvoiceRegister.PrintAsync");
            await Message("Drukuj","Nie udało się otworzyć systemowego drukowania.\n\nPDF został zapisany.");
        }
        finally{_printInProgress=false;ApplySelectionState();}
    }
    /// <summary>
    /// Generates a fresh PDF, then passes its path, a title built from the display number, and the
    /// window handle to the share service; both calls use one scope.
    /// </summary>
    private async Task ShareAsync()
    {
        if(SelectedRow() is not {Status:InvoiceStatus.Issued}row)return;
        try
        {
            using var scope=_scopeFactory.CreateScope();
            var pdf=await scope.ServiceProvider.GetRequiredService<IInvoicePdfService>().GenerateAsync(row.Id);
            await scope.ServiceProvider.GetRequiredService<IInvoiceShareService>().SharePdfAsync(pdf.FilePath,"Faktura "+Display(row.InvoiceNumber),WinRT.Interop.WindowNative.GetWindowHandle(this));
        }
        catch(Exception exception) when(exception is COMException or InvalidOperationException)
        {
            // Follows the same handling pattern as PrintAsync, except that Win32Exception is not
            // in the filter here.
            WinUiRuntimeErrorLogger.Log(exception,"InvoiceRegister.ShareAsync");
            await Message("Udostępnij PDF","Nie udało się otworzyć systemowego udostępniania.\n\nPDF został zapisany.");
        }
    }
    /// <summary>
    /// Deletes drafts only; for an issued document it offers archiving instead and then returns,
    /// whatever the choice.
    /// </summary>
    private async Task DeleteAsync()
    {
        if((_list.SelectedItem as ListViewItem)?.Tag is not InvoiceRegisterItem row)return;
        var isIssued=row.Status==InvoiceStatus.Issued;
        if(isIssued)
        {
            var choice=await new ContentDialog{Title="Nie można usunąć faktury",Content="Wystawionego dokumentu nie można usunąć.\nMożesz przenieść go do archiwum.",PrimaryButtonText="Przenieś do archiwum",CloseButtonText="Anuluj",DefaultButton=ContentDialogButton.Primary,XamlRoot=Content.XamlRoot}.ShowAsync();
            // The return sits outside the if, so an issued document never reaches
            // DeleteDraftAsync, even when the dialog is cancelled.
            if(choice==ContentDialogResult.Primary)await ArchiveAsync();return;
        }
        // The list is reloaded after deletion so the removed row disappears.
        using var scope=_scopeFactory.CreateScope();await scope.ServiceProvider.GetRequiredService<IInvoiceRegisterService>().DeleteDraftAsync(row.Id);await RefreshAsync();
    }
    /// <summary>
    /// Archives the selected row and reloads; whether archived rows stay visible depends on the
    /// archive checkbox.
    /// </summary>
    private async Task ArchiveAsync()
    {
        if((_list.SelectedItem as ListViewItem)?.Tag is not InvoiceRegisterItem row)return;
        using var scope=_scopeFactory.CreateScope();await scope.ServiceProvider.GetRequiredService<IInvoiceRegisterService>().ArchiveAsync(row.Id);await RefreshAsync();
    }
    /// <summary>
    /// One-button dialog used for error and failure messages.
    /// </summary>
    private async Task Message(string title,string text)
    {
        await new ContentDialog{Title=title,Content=text,CloseButtonText="Zamknij",XamlRoot=Content.XamlRoot}.ShowAsync();
    }
    /// <summary>
    /// Derives every action button's enabled state from the selected row; it runs after selection
    /// changes, refreshes, payment marking and each action button press.
    /// </summary>
    private void ApplySelectionState()
    {
        var row=(_list.SelectedItem as ListViewItem)?.Tag as InvoiceRegisterItem;
        var selected=row is not null;
        _openButton.IsEnabled=selected;_templateButton.IsEnabled=selected;_deleteButton.IsEnabled=selected;
        // Archive needs a row that is not archived yet. Delete stays enabled for issued rows
        // because DeleteAsync turns the request into an archive offer.
        _archiveButton.IsEnabled=selected&&row?.IsArchived==false;
        // Correction, PDF, print and share each need an issued document.
        _correctionButton.IsEnabled=selected&&row?.Status==InvoiceStatus.Issued;
        _pdfButton.IsEnabled=selected&&row?.Status==InvoiceStatus.Issued;
        _printButton.IsEnabled=selected&&row?.Status==InvoiceStatus.Issued;_shareButton.IsEnabled=selected&&row?.Status==InvoiceStatus.Issued;
        // Applied after the issued check so that an ongoing print takes precedence.
        if(_printInProgress)_printButton.IsEnabled=false;
        // Each payment button is disabled when the row already has that status; a status that is
        // neither Paid nor Unpaid leaves both enabled.
        _paidButton.IsEnabled=selected&&row?.PaymentStatus!=InvoicePaymentStatus.Paid;
        _unpaidButton.IsEnabled=selected&&row?.PaymentStatus!=InvoicePaymentStatus.Unpaid;
    }
    /// <summary>
    /// Static, so it takes the window as owner to reach the instance builders Row and RowMenu; the
    /// Tag keeps the row for later lookup.
    /// </summary>
    private static ListViewItem Item(InvoiceRegisterItem row,InvoiceRegisterWindow owner)
    {
        // The visible row intentionally uses exactly the same column collection as
        // the header.
        var item=new ListViewItem{Content=owner.Row(new(){Display(row.InvoiceNumber),DocumentTypeText(row.DocumentType),row.CustomerName??"bez odbiorcy",row.IssueDate.ToString("dd.MM.yyyy"),row.PaymentDueDate?.ToString("dd.MM.yyyy")??"",row.Total.ToString("N2"),row.CurrencyCode,row.PaymentStatus==InvoicePaymentStatus.Paid?"Tak":"Nie",StatusText(row)},false,row),Tag=row,HorizontalContentAlignment=HorizontalAlignment.Stretch};
        item.ContextFlyout=owner.RowMenu(row);
        return item;
    }

    /// <summary>
    /// Builds a per-row context menu whose enabled items follow the row's state at build time;
    /// MarkAsync rebuilds the menu after a status change.
    /// </summary>
    private MenuFlyout RowMenu(InvoiceRegisterItem row)
    {
        var flyout=new MenuFlyout{Items={MenuItem("Otwórz",OpenAsync),MenuItem("Duplikuj jako szkic",CreateTemplateAsync)}};
        var correction=MenuItem("Korekta faktury",CreateCorrectionAsync);correction.IsEnabled=row.Status==InvoiceStatus.Issued;flyout.Items.Add(correction);
        flyout.Items.Add(new MenuFlyoutSeparator());
        var pdf=MenuItem("PDF",PdfAsync);var print=MenuItem("Drukuj",PrintAsync);var share=MenuItem("Udostępnij PDF",ShareAsync);pdf.IsEnabled=print.IsEnabled=share.IsEnabled=row.Status==InvoiceStatus.Issued;
        flyout.Items.Add(pdf);flyout.Items.Add(print);flyout.Items.Add(share);
        flyout.Items.Add(new MenuFlyoutSeparator());
        var paid=MenuItem("Oznacz jako zapłaconą",()=>MarkAsync(InvoicePaymentStatus.Paid));var unpaid=MenuItem("Oznacz jako niezapłaconą",()=>MarkAsync(InvoicePaymentStatus.Unpaid));
        paid.IsEnabled=row.PaymentStatus!=InvoicePaymentStatus.Paid;unpaid.IsEnabled=row.PaymentStatus!=InvoicePaymentStatus.Unpaid;
        flyout.Items.Add(paid);flyout.Items.Add(unpaid);flyout.Items.Add(new MenuFlyoutSeparator());
        // In this menu, Delete is disabled for issued rows, while the archive item is always
        // enabled.
        flyout.Items.Add(MenuItem("Przenieś do archiwum",ArchiveAsync));var delete=MenuItem("Usuń",DeleteAsync);delete.IsEnabled=row.Status!=InvoiceStatus.Issued;flyout.Items.Add(delete);
        return flyout;

        // Local helper that captures row. Before running the action it selects the matching list
        // item by Id, because every action reads _list.SelectedItem rather than the row the menu
        // was built for.
        MenuFlyoutItem MenuItem(string text,Func<Task> action)
        {
            var item=new MenuFlyoutItem{Text=text};item.Click+=async(_,_)=>{foreach(var listItem in _list.Items.OfType<ListViewItem>()){if(listItem.Tag is InvoiceRegisterItem itemRow&&itemRow.Id==row.Id){_list.SelectedItem=listItem;break;}}await action();};return item;
        }
    }
    /// <summary>
    /// Builds one table row grid: a 4-pixel stripe column followed by one fixed-width column per
    /// value, taken from the shared width arrays. Header and data rows differ in padding,
    /// background, cell type and resize grips.
    /// </summary>
    private Grid Row(List<string> values,bool header,InvoiceRegisterItem? row=null)
    {
        // Must reserve the same first column width as visible status-stripe rows.
        var g=new Grid{ColumnSpacing=12,Padding=new Thickness(6,header?8:6,6,header?8:6),Background=header?new SolidColorBrush(Colors.Gainsboro):null,HorizontalAlignment=HorizontalAlignment.Stretch};
        g.ColumnDefinitions.Add(new(){Width=new GridLength(4),MinWidth=0});
        // Header and every visible row must use the same column footprint so that
        // resizing a divider moves content between neighbouring columns only.
        for(var i=0;i<_columnWidths.Length;i++)g.ColumnDefinitions.Add(new(){Width=new GridLength(_columnWidths[i]),MinWidth=_columnMinWidths[i]});
        // Data rows get a stripe coloured by StatusBrush and are registered in _visibleRowGrids
        // for later width updates; the header grid is not registered.
        if(!header&&row is not null){var marker=new Border{Width=4,CornerRadius=new CornerRadius(2),Background=StatusBrush(row),HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Stretch};Grid.SetColumn(marker,0);g.Children.Add(marker);_visibleRowGrids.Add(g);}
        for(var i=0;i<values.Count;i++)
        {
            // SortFromIndex covers indexes 0 to 8, so each of the nine header labels becomes a
            // sortable HeaderCell.
            if(header&&SortFromIndex(i) is {} sortColumn)
            {
                var headerButton=HeaderCell(values[i],sortColumn,i==5);
                Grid.SetColumn(headerButton,i+1);g.Children.Add(headerButton);continue;
            }
            // Index 5 is the amount and is right-aligned; index 2, the customer, also gets a
            // tooltip with its full text because the cell may be trimmed.
            var t=new TextBlock{Text=values[i],TextTrimming=TextTrimming.CharacterEllipsis,HorizontalAlignment=i==5?HorizontalAlignment.Right:HorizontalAlignment.Stretch,FontWeight=FontWeights.Normal};
            if(i==2)ToolTipService.SetToolTip(t,values[i]);Grid.SetColumn(t,i+1);g.Children.Add(t);
        }
        // Add one resize grip per logical divider on the header row only. Dragging
        // a grip moves the divider between that column and its right neighbour.
        if(header)for(var dividerIndex=0;dividerIndex<_columnWidths.Length-1;dividerIndex++)
        {
            // Copies the loop variable so each DragDelta handler keeps its own divider index;
            // eight dividers serve nine columns, so the last column has no grip.
            var columnIndex=dividerIndex;
            // A nearly transparent brush, rather than none, keeps the grip hit-testable while
            // staying invisible; it sits at the right edge of its column.
            var resizeHandle=new Thumb{Width=8,HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Stretch,Background=new SolidColorBrush(ColorHelper.FromArgb(1,0,0,0))};
            var line=new Border{Width=1,HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Stretch,Background=new SolidColorBrush(ColorHelper.FromArgb(120,145,158,171)),Margin=new Thickness(0,4,0,4),IsHitTestVisible=false};
            // The visible divider line darkens on hover and returns to its resting colour on exit.
            resizeHandle.PointerEntered+=(_,_)=>line.Background=new SolidColorBrush(ColorHelper.FromArgb(210,102,112,133));
            resizeHandle.PointerExited+=(_,_)=>line.Background=new SolidColorBrush(ColorHelper.FromArgb(120,145,158,171));
            // DragDelta reports the horizontal movement since the previous event, and ResizeColumn
            // adds it to the width.
            resizeHandle.DragDelta+=(_,e)=>ResizeColumn(columnIndex,e.HorizontalChange);
            Grid.SetColumn(resizeHandle,dividerIndex+1);
            Grid.SetColumn(line,dividerIndex+1);
            g.Children.Add(line);
            g.Children.Add(resizeHandle);
        }
        return g;
    }
    /// <summary>
    /// Clicking the active column flips its direction, and clicking another column switches to it
    /// with that column's default direction; the list is then re-queried and re-sorted.
    /// </summary>
    private async Task SortByAsync(SortColumn column)
    {
        var before=_sortDirection;
        if(_sortColumn==column)_sortDirection=_sortDirection==SortDirection.Ascending?SortDirection.Descending:SortDirection.Ascending;
        else{_sortColumn=column;_sortDirection=DefaultDirection(column);}
        // Writes an info log entry with the column, the direction before and after the click, and
        // the resulting glyph.
        WinUiRuntimeErrorLogger.LogInfo("SORT CLICK",$"column: {column}{Environment.NewLine}before direction: {before}{Environment.NewLine}after direction: {_sortDirection}{Environment.NewLine}generated glyph: {GlyphFor(column)}");
        await RefreshAsync();
    }
    /// <summary>
    /// Replaces the header grid so it reflects the current sort state and column widths; it does
    /// nothing before BuildContent has created the table.
    /// </summary>
    private void RefreshHeader()
    {
        if(_tableGrid is null)return;
        if(_headerGrid is not null)_tableGrid.Children.Remove(_headerGrid);
        _headerGrid=Row(new(){"Numer","Typ","Odbiorca","Data wystawienia","Termin płatności","Kwota","Waluta","Zapłacono","Status"},true);
        // Inserting at index 0 and setting row 0 puts the header back above the list.
        Grid.SetRow(_headerGrid,0);_tableGrid.Children.Insert(0,_headerGrid);
    }
    /// <summary>
    /// The primary key follows the current direction, and secondary keys break ties, mostly by
    /// newest issue date.
    /// </summary>
    private IEnumerable<InvoiceRegisterItem> ApplySort(IEnumerable<InvoiceRegisterItem> source) => _sortColumn switch
    {
        SortColumn.Number=>Order(source,x=>InvoiceNumberSortKey(x.InvoiceNumber)).ThenBy(x=>Display(x.InvoiceNumber)),
        SortColumn.Type=>Order(source,x=>DocumentTypeText(x.DocumentType)).ThenByDescending(x=>x.IssueDate),
        SortColumn.Customer=>Order(source,x=>x.CustomerName??string.Empty).ThenByDescending(x=>x.IssueDate),
        SortColumn.IssueDate=>Order(source,x=>x.IssueDate).ThenByDirectional(x=>InvoiceNumberSortKey(x.InvoiceNumber),_sortDirection==SortDirection.Descending),
        SortColumn.DueDate=>Order(source,x=>x.PaymentDueDate??DateOnly.MinValue).ThenByDirectional(x=>InvoiceNumberSortKey(x.InvoiceNumber),_sortDirection==SortDirection.Descending),
        SortColumn.Amount=>Order(source,x=>x.Total).ThenBy(x=>x.CurrencyCode),
        SortColumn.Currency=>Order(source,x=>x.CurrencyCode).ThenByDescending(x=>x.IssueDate),
        SortColumn.Paid=>Order(source,x=>x.PaymentStatus==InvoicePaymentStatus.Paid?1:0).ThenByDescending(x=>x.IssueDate),
        SortColumn.Status=>Order(source,StatusRank).ThenByDescending(x=>x.IssueDate),
        _=>source
    };
    /// <summary>
    /// Starts the ordering with OrderBy or OrderByDescending, depending on _sortDirection.
    /// </summary>
    private IOrderedEnumerable<InvoiceRegisterItem> Order<TKey>(IEnumerable<InvoiceRegisterItem> source,Func<InvoiceRegisterItem,TKey> key)
        => _sortDirection==SortDirection.Ascending?source.OrderBy(key):source.OrderByDescending(key);
    /// <summary>
    /// Builds a tappable header label with a direction arrow. The active column shows its real
    /// direction at full opacity, while the others show their default direction faintly and
    /// brighten on hover.
    /// </summary>
    private StackPanel HeaderCell(string text,SortColumn column,bool alignRight)
    {
        // Captured once; this stays correct because the header is rebuilt after each sort.
        var active=column==_sortColumn;
        var arrow=new TextBlock{Text=active?GlyphFor(column):GlyphFor(DefaultDirection(column)),Opacity=active?1:.2,FontWeight=FontWeights.SemiBold,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,4,0)};
        var label=new TextBlock{Text=text,TextTrimming=TextTrimming.CharacterEllipsis,FontWeight=FontWeights.SemiBold,VerticalAlignment=VerticalAlignment.Center};
        var button=new StackPanel{Orientation=Orientation.Horizontal,Spacing=0,Margin=new Thickness(0,0,20,0),HorizontalAlignment=alignRight?HorizontalAlignment.Right:HorizontalAlignment.Stretch,Children={arrow,label}};
        button.Tapped+=async(_,_)=>await SortByAsync(column);
        button.PointerEntered+=(_,_)=>{if(!active)arrow.Opacity=.45;};
        button.PointerExited+=(_,_)=>{if(!active)arrow.Opacity=.2;};
        return button;
    }
    /// <summary>
    /// Maps a header position to its column; any position past 8 returns null and is rendered as
    /// plain text.
    /// </summary>
    private static SortColumn? SortFromIndex(int index)=>index switch{0=>SortColumn.Number,1=>SortColumn.Type,2=>SortColumn.Customer,3=>SortColumn.IssueDate,4=>SortColumn.DueDate,5=>SortColumn.Amount,6=>SortColumn.Currency,7=>SortColumn.Paid,8=>SortColumn.Status,_=>null};
    /// <summary>
    /// Direction used when a column is first chosen: descending for number, issue date, amount and
    /// paid, so the highest numbers, newest dates, largest amounts and paid rows come first.
    /// </summary>
    private static SortDirection DefaultDirection(SortColumn column)=>column switch
    {
        SortColumn.Number=>SortDirection.Descending,
        SortColumn.Type=>SortDirection.Ascending,
        SortColumn.Customer=>SortDirection.Ascending,
        SortColumn.IssueDate=>SortDirection.Descending,
        SortColumn.DueDate=>SortDirection.Ascending,
        SortColumn.Amount=>SortDirection.Descending,
        SortColumn.Currency=>SortDirection.Ascending,
        SortColumn.Paid=>SortDirection.Descending,
        SortColumn.Status=>SortDirection.Ascending,
        _=>SortDirection.Ascending
    };
    /// <summary>
    /// Returns the arrow for a column: its current direction when it is active, otherwise its
    /// default direction.
    /// </summary>
    private string GlyphFor(SortColumn column)
        => GlyphFor(column==_sortColumn?_sortDirection:DefaultDirection(column));
    private static string GlyphFor(SortDirection direction)
        => direction==SortDirection.Ascending?"▲":"▼";
    /// <summary>
    /// Builds a numeric key from the trailing digits of the displayed number. Example:
    /// "FV/12-000123" displays as "FV/12", which gives 12; a number with no trailing digits, or
    /// with too many to fit in a long, gives 0.
    /// </summary>
    private static long InvoiceNumberSortKey(string number)
        => long.TryParse(new string(Display(number).Reverse().TakeWhile(char.IsDigit).Reverse().ToArray()),out var value)?value:0;
    /// <summary>
    /// Ranks rows by StatusText, so the Status column in ascending order lists overdue, awaiting
    /// payment, paid, draft, then archived; any other text ranks last.
    /// </summary>
    private static int StatusRank(InvoiceRegisterItem row) => StatusText(row) switch{"Po terminie"=>0,"Oczekuje na płatność"=>1,"Zapłacona"=>2,"Robocza"=>3,"Archiwum"=>4,_=>5};

    /// <summary>
    /// Changes only the column to the left of the divider and clamps it at its minimum. Example:
    /// the customer column at 180 with a minimum of 140, dragged by -60, ends at 140. The header
    /// and every registered row then get the new widths.
    /// </summary>
    private void ResizeColumn(int index,double delta)
    {
        _columnWidths[index]=Math.Max(_columnMinWidths[index],_columnWidths[index]+delta);
        ApplyColumnWidths(_headerGrid);
        foreach(var grid in _visibleRowGrids)ApplyColumnWidths(grid);
    }
    private void ApplyColumnWidths(Grid? grid)
    {
        // Skips grids that do not have the stripe column plus all nine data columns.
        if(grid is null||grid.ColumnDefinitions.Count<_columnWidths.Length+1)return;
        for(var i=0;i<_columnWidths.Length;i++)grid.ColumnDefinitions[i+1].Width=new GridLength(_columnWidths[i]);
    }
    /// <summary>
    /// Two-row filter layout: search, period, type and customer on the top row, and the date
    /// pickers with the two checkboxes below, spanning all columns.
    /// </summary>
    private Grid BuildFilters()
    {
        var grid=new Grid{RowSpacing=8,ColumnSpacing=8,HorizontalAlignment=HorizontalAlignment.Stretch};
        grid.RowDefinitions.Add(new(){Height=GridLength.Auto});
        grid.RowDefinitions.Add(new(){Height=GridLength.Auto});
        grid.ColumnDefinitions.Add(new(){Width=new GridLength(1.4,GridUnitType.Star),MinWidth=160});
        grid.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
        grid.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
        grid.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star),MinWidth=180});
        AddFilter(grid,_search,0,0);AddFilter(grid,_period,0,1);AddFilter(grid,_type,0,2);AddFilter(grid,CustomerFilterField(),0,3);
        var dates=new StackPanel{Orientation=Orientation.Horizontal,Spacing=10,HorizontalAlignment=HorizontalAlignment.Left};
        dates.Children.Add(_from);dates.Children.Add(_to);dates.Children.Add(_archive);dates.Children.Add(_paid);
        Grid.SetRow(dates,1);Grid.SetColumnSpan(dates,4);grid.Children.Add(dates);
        return grid;
    }
    private static void AddFilter(Grid grid,FrameworkElement child,int row,int column)
    {Grid.SetRow(child,row);Grid.SetColumn(child,column);grid.Children.Add(child);}
    /// <summary>
    /// Creates an icon-and-label button that disables itself while its action runs, logs any
    /// exception and shows its message, and finally re-enables.
    /// </summary>
    private Button ActionButton(string text,Symbol symbol,Func<Task> action)
    {
        var b=new Button{MinHeight=34,Padding=new Thickness(10,4,12,4)};
        b.Content=new StackPanel{Orientation=Orientation.Horizontal,Spacing=7,Children={new SymbolIcon{Symbol=symbol},new TextBlock{Text=text}}};
        // Setting IsEnabled back to true in finally ignores the selection, so ApplySelectionState
        // runs right after to restore the correct state.
        b.Click+=async(_,_)=>{b.IsEnabled=false;try{await action();}catch(Exception exception){WinUiRuntimeErrorLogger.Log(exception,text);await Message(text,exception.Message);}finally{b.IsEnabled=true;ApplySelectionState();}};
        return b;
    }
    private static Border Separator()=>new(){Width=1,Height=28,Margin=new Thickness(4,3,4,3),Background=new SolidColorBrush(Colors.LightGray)};
    /// <summary>
    /// Any type other than Proforma or Correction is shown as an invoice.
    /// </summary>
    private static string DocumentTypeText(InvoiceDocumentType type)=>type==InvoiceDocumentType.Proforma?"Proforma":type==InvoiceDocumentType.Correction?"Korekta":"Faktura";
    /// <summary>
    /// Status precedence: archived first, then anything not issued as a draft, then paid, then
    /// overdue when the due date is before today; a missing due date means awaiting payment.
    /// </summary>
    private static string StatusText(InvoiceRegisterItem row)
    {
        if(row.IsArchived)return "Archiwum";
        if(row.Status!=InvoiceStatus.Issued)return "Robocza";
        if(row.PaymentStatus==InvoicePaymentStatus.Paid)return "Zapłacona";
        return row.PaymentDueDate is {} due && due<DateOnly.FromDateTime(DateTime.Today)?"Po terminie":"Oczekuje na płatność";
    }
    /// <summary>
    /// Uses the same overdue test as StatusText but without the archived check; SummaryAsync
    /// applies it only to non-archived rows.
    /// </summary>
    private static bool IsOverdue(InvoiceRegisterItem row)=>row.Status==InvoiceStatus.Issued&&row.PaymentStatus!=InvoicePaymentStatus.Paid&&row.PaymentDueDate is {} due&&due<DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// The stripe colour is keyed on StatusText, and drafts or any other text fall back to gray.
    /// </summary>
    private static Brush StatusBrush(InvoiceRegisterItem row)
    {
        var color=StatusText(row) switch
        {
            "Zapłacona"=>Colors.ForestGreen,
            "Oczekuje na płatność"=>Colors.DarkGoldenrod,
            "Po terminie"=>Colors.Firebrick,
            "Archiwum"=>Colors.DarkGray,
            _=>Colors.Gray
        };
        return new SolidColorBrush(color);
    }
    /// <summary>
    /// Strips a trailing dash followed by exactly six digits. Example: "FV/12-000123" becomes
    /// "FV/12", while "A-12" or "-123456" (dash at position 0) stay unchanged.
    /// </summary>
    private static string Display(string number)
        => number.LastIndexOf('-') is > 0 and var dash && number.Length-dash==7 && number[(dash+1)..].All(char.IsDigit)
            ? number[..dash]
            : number;
    /// <summary>
    /// Places the label above the flyout button, matching the headered controls beside it.
    /// </summary>
    private StackPanel CustomerFilterField()
    {
        var field=new StackPanel{Spacing=4};
        field.Children.Add(new TextBlock{Text="Odbiorca"});
        field.Children.Add(_customerFilterButton);
        return field;
    }
    /// <summary>
    /// The button shows the current customer name, trimmed with an ellipsis, next to a chevron;
    /// clicking it opens the customer list flyout.
    /// </summary>
    private Button BuildCustomerFilterButton()
    {
        var content=new Grid{ColumnSpacing=8,Width=276};
        content.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star),MinWidth=0});
        content.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
        Grid.SetColumn(_customerFilterText,0);
        var chevron=new FontIcon{Glyph="\uE70D",FontSize=12,VerticalAlignment=VerticalAlignment.Center};
        Grid.SetColumn(chevron,1);
        content.Children.Add(_customerFilterText);content.Children.Add(chevron);
        return new Button{Width=300,MinWidth=280,MaxWidth=340,HorizontalAlignment=HorizontalAlignment.Stretch,HorizontalContentAlignment=HorizontalAlignment.Stretch,Content=content,Flyout=_customerFilterFlyout};
    }
    /// <summary>
    /// Applies the chosen customer: stores it, updates the button text and tooltip, closes the
    /// flyout and reloads the list.
    /// </summary>
    private async Task ApplyCustomerFilterSelectionAsync()
    {
        // Ignores selection changes that leave no customer option in the Tag, such as when the
        // list is cleared.
        if((_customerList.SelectedItem as ListViewItem)?.Tag is not CustomerFilterOption option)return;
        _selectedCustomerFilter=option;
        UpdateCustomerFilterButton();
        _customerFilterFlyout.Hide();
        await RefreshAsync();
    }
    /// <summary>
    /// Falls back to the all-customers text when no filter is set.
    /// </summary>
    private void UpdateCustomerFilterButton()
    {
        var text=_selectedCustomerFilter?.Name??"Wszyscy odbiorcy";
        _customerFilterText.Text=text;
        ToolTipService.SetToolTip(_customerFilterButton,text);
    }
    /// <summary>
    /// Fixed widths keep long names trimmed inside the 300-pixel flyout, and the tooltip shows the
    /// full name.
    /// </summary>
    private static ListViewItem CustomerFilterItem(CustomerFilterOption option)
    {
        var text=new TextBlock{Text=option.Name,Width=264,MaxWidth=264,TextTrimming=TextTrimming.CharacterEllipsis,TextWrapping=TextWrapping.NoWrap};
        ToolTipService.SetToolTip(text,option.Name);
        return new ListViewItem{Tag=option,Content=text,Width=300,MinWidth=300,MaxWidth=300,HorizontalContentAlignment=HorizontalAlignment.Stretch};
    }
    /// <summary>
    /// Record equality compares Id and Name, so a freshly built all-customers option equals the one
    /// in the list.
    /// </summary>
    private sealed record CustomerFilterOption(Guid? Id,string Name)
    {
        /// <summary>
        /// Makes the option render as its name wherever it is turned into text.
        /// </summary>
        public override string ToString()=>Name;
    }
}
/// <summary>
/// Lets ApplySort pick ThenBy or ThenByDescending with a flag instead of branching at each call.
/// </summary>
internal static class InvoiceRegisterSortExtensions
{
    public static IOrderedEnumerable<T> ThenByDirectional<T,TKey>(this IOrderedEnumerable<T> source,Func<T,TKey> key,bool descending)
        => descending?source.ThenByDescending(key):source.ThenBy(key);
}
