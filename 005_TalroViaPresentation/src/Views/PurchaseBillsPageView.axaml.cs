using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

// Purchase bills: the list, the receipts waiting for a bill, the bills to pay, a posted
// bill, and the entry of a supplier's bill against its receipts.
[EditionFeature(Feature.Procurement)]
public sealed partial class PurchaseBillsPageView : UserControl
{
    // Only the matching columns show: cost where the model shows it, and difference only
    // when there are differences (difference: 0.00 on every row is column noise).
    private readonly List<BrarivanTableColumn> allLineColumns;

    private PurchaseBillsPageViewModel? watched;

    // Which surface was open last, so the surface's own element takes the focus on
    // entry rather than the page button that was clicked to open it.
    private bool enterWasOpen;

    private bool waitingWasOpen;
    private bool toPayWasOpen;
    private bool billWasOpen;

    public PurchaseBillsPageView()
    {
        InitializeComponent();
        // Every line column the markup holds, in its order; SyncColumns shows the ones that apply.
        allLineColumns = [.. LinesTable.Columns];
        DataContextChanged += (_, _) => Watch();
        // Bubbling: an Escape a control inside has not used steps the page back.
        KeyDown += OnKeyDownBubbled;
    }

    private PurchaseBillsPageViewModel? Model => DataContext as PurchaseBillsPageViewModel;

    /// <summary>Follows the bound model's surfaces, so each surface's own element takes the focus on entry.</summary>
    private void Watch()
    {
        if (ReferenceEquals(watched, Model))
        {
            return;
        }

        if (watched is not null)
        {
            watched.PropertyChanged -= OnModelChanged;
        }

        watched = Model;
        if (watched is not null)
        {
            watched.PropertyChanged += OnModelChanged;
        }
    }

    /// <summary>
    /// Every task started by a handler goes through here rather than being dropped, along with this
    /// file's path.
    /// </summary>
    private static void Observe(Task running) =>
        ViewTasks.Observe(running, "/_/src/Presentation/Features/PurchaseDocuments/PurchaseBills/PurchaseBillsPageView.axaml.cs");

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var model = Model;
        // Before a model is set there is nothing to follow.
        if (model is null) return;
        SyncColumns();

        // The ViewModel answers which surface is open. When one opens, the focus
        // moves onto it.
        if (model.IsEnter && !enterWasOpen)
            Avalonia.Threading.Dispatcher.UIThread.Post(() => EnterSurface.Focus(), Avalonia.Threading.DispatcherPriority.Loaded);
        // The flag comparison keeps focus from jumping back to the surface while staff work in it.
        if (model.IsWaiting && !waitingWasOpen)
            Avalonia.Threading.Dispatcher.UIThread.Post(() => WaitingSurface.Focus(), Avalonia.Threading.DispatcherPriority.Loaded);

        // To pay opens to the box it searches with, ready for the name.
        if (model.IsToPay && !toPayWasOpen)
            Avalonia.Threading.Dispatcher.UIThread.Post(() => ToPayBar.FocusSearch(), Avalonia.Threading.DispatcherPriority.Loaded);
        // The same rule applies to the posted bill: focus moves only on the change from closed to
        // open.
        if (model.IsBill && !billWasOpen)
            Avalonia.Threading.Dispatcher.UIThread.Post(() => BillSurface.Focus(), Avalonia.Threading.DispatcherPriority.Loaded);

        // The flags are stored after the checks, so focus moves only when a surface goes from
        // closed to open. This handler runs on every property change, and without the check it
        // would pull focus back on each one.
        enterWasOpen = model.IsEnter;
        waitingWasOpen = model.IsWaiting;
        toPayWasOpen = model.IsToPay;
        billWasOpen = model.IsBill;
    }

    // The columns the bill calls for. Difference earns its space only while it has
    // something to say, because a column that is all 0.00 is noise.
    private void SyncColumns()
    {
        var model = Model;
        if (model is null) return;

        // A cost-marked column shows only while ShowsCost is true. The difference column needs
        // both ShowsCost and HasDifferences, so it never shows without cost. Any other column
        // always shows.
        var wanted = allLineColumns
            .Where(column => column.Classes.Contains("diff")
                ? model.ShowsCost && model.HasDifferences
                : !column.Classes.Contains("cost") || model.ShowsCost)
            .ToList();

        // The columns are set again only when the wanted set changes.
        if (LinesTable.Columns.SequenceEqual(wanted)) return;
        // The columns are rebuilt in the order of allLineColumns, so they keep a fixed order
        // whichever ones are hidden.
        LinesTable.Columns.Clear();
        foreach (BrarivanTableColumn column in wanted)
            LinesTable.Columns.Add(column);
    }

    // Find moves the focus to the list's search box.
    private void OnFindFocusRequested(object? sender, EventArgs e) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() => ListBar.FocusSearch(), Avalonia.Threading.DispatcherPriority.Loaded);

    // An Escape that nothing else handled steps the page back.
    private void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        // Only an unmodified Escape that no child control handled goes to the model. Handled takes
        // the model's answer, so an Escape the model did not use keeps bubbling.
        if (!e.Handled && e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None && Model is { } model)
            e.Handled = model.Escape();
    }

    private void OnDismiss(object? sender, RoutedEventArgs e) => Model?.Escape();
    private void OnSearchCommitted(object? sender, RoutedEventArgs e) { if (Model is { } model) Observe(model.SearchAsync()); }
    private void OnToPaySearchCommitted(object? sender, RoutedEventArgs e) { if (Model is { } model) Observe(model.SearchToPayAsync()); }

    private void OnToggleFilters(object? sender, RoutedEventArgs e) => Model?.ToggleFilters();
    private void OnClearFilters(object? sender, RoutedEventArgs e) { if (Model is { } model) Observe(model.ClearFiltersAsync()); }
    // Enter in the "at least" box lists the bills of that total or more.
    private void OnMinimumKey(object? sender, KeyEventArgs e) { if (e.Key == Key.Enter && Model is { } model) Observe(model.SearchAsync()); }

    private void OnToPay(object? sender, RoutedEventArgs e) { if (Model is { } model) Observe(model.OpenToPayAsync()); }
    private void OnWaiting(object? sender, RoutedEventArgs e) { if (Model is { } model) Observe(model.OpenWaitingAsync()); }
    /// <summary>
    /// The button does nothing while CanEnter is false. When it works, it opens the waiting
    /// receipts, since a supplier's bill is entered against a receipt.
    /// </summary>
    private void OnEnterButton(object? sender, RoutedEventArgs e) { if (Model is { CanEnter: true } model) Observe(model.OpenWaitingAsync()); }

    private void OnSortRequested(object? sender, BrarivanTableSortRequestedEventArgs e)
    {
        if (Model is not { } model)
            return;

        // The event is marked handled before the sort runs, so the table does not sort on its own.
        // Every header asks for the same date sort, and only its direction passes through.
        e.Handled = true;
        Observe(model.SortByDateAsync(e.Direction == System.ComponentModel.ListSortDirection.Descending));
    }

    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        // Items that are not bill rows are ignored.
        if (Model is not { } model || e.Item is not PurchaseBillListRowViewModel row) return;
        Observe(model.OpenAsync(row));
    }

    private void OnWaitingInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (Model is not { } model || e.Item is not WaitingReceiptRowViewModel row) return;
        Observe(model.EnterTheirBillAsync(row));
    }

    // Each waiting row carries its own receipt.
    private void OnEnterTheirBill(object? sender, RoutedEventArgs e)
    {
        // The button sits inside a row template, so its DataContext is the row it belongs to. A
        // click from anything else is ignored.
        if (Model is not { } model || (sender as Control)?.DataContext is not WaitingReceiptRowViewModel row) return;
        Observe(model.EnterTheirBillAsync(row));
    }

    // Each To pay row names its own supplier.
    private void OnPaySupplier(object? sender, RoutedEventArgs e)
    {
        if (Model is not { } model || (sender as Control)?.DataContext is not BillsToPayRowViewModel row) return;
        // PaySupplier returns no task, so there is nothing to pass to Observe.
        model.PaySupplier(row);
    }
    private void OnBackToList(object? sender, RoutedEventArgs e) { if (Model is { } model) Observe(model.BackToListAsync()); }
    private void OnLeaveEditor(object? sender, RoutedEventArgs e) { if (Model is { } model) Observe(model.LeaveEditorAsync()); }
    private void OnSave(object? sender, RoutedEventArgs e) { if (Model is { } model) Observe(model.SaveAsync()); }

    private void OnMatchAnother(object? sender, RoutedEventArgs e) { if (Model is { } model) Observe(model.ToggleMatchAsync()); }

    private void OnAddReceipt(object? sender, RoutedEventArgs e)
    {
        if (Model is not { } model || (sender as Control)?.DataContext is not MatchChoiceViewModel choice) return;
        // Only the receipt's Uid goes to the model; the choice row itself stays in the view.
        Observe(model.AddReceiptAsync(choice.Uid));
    }

    private void OnOpenSupplier(object? sender, RoutedEventArgs e) => Model?.OpenSupplier();
    /// <summary>
    /// Payment links show only when CanOpenPayments is true. Otherwise the template shows plain
    /// text, so this handler has no button to fire from.
    /// </summary>
    private void OnOpenReceipt(object? sender, RoutedEventArgs e) { if (Model is { } model && (sender as Control)?.DataContext is BillReceiptLinkViewModel receipt) model.OpenReceipt(receipt.Uid); }
    private void OnOpenPayment(object? sender, RoutedEventArgs e) { if (Model is { } model && (sender as Control)?.DataContext is BillPaymentRowViewModel row) model.OpenPayment(row.Uid); }
    private void OnOpenEarlier(object? sender, RoutedEventArgs e) { if (Model is { } model) Observe(model.OpenEarlierBillAsync()); }
    private void OnPay(object? sender, RoutedEventArgs e) => Model?.PayNow();
    private void OnReturn(object? sender, RoutedEventArgs e) => Model?.StartReturn();
    private void OnEditInBulk(object? sender, RoutedEventArgs e) => Model?.EditInBulk();
    private void OnBeginVoid(object? sender, RoutedEventArgs e) => Model?.BeginVoid();
    private void OnConfirmVoid(object? sender, RoutedEventArgs e) { if (Model is { } model && VoidChoices.SelectedItem is string reason) Observe(model.VoidAsync(reason)); }
    private void OnKeepBill(object? sender, RoutedEventArgs e) => Model?.CancelVoid();

    // A To pay row opens the payment to its supplier, as its Pay button does.
    private void OnToPayInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (Model is not { } model || e.Item is not BillsToPayRowViewModel row) return;
        model.PaySupplier(row);
    }
}
