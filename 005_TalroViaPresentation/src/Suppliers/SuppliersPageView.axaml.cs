using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Suppliers;

/// <summary>
/// The Suppliers page: the find bar, the summary tiles, the chip rail, the supplier list with its Owed column, the open
/// supplier's host and the supplier editor.
/// </summary>
/// <remarks>
/// The page stands on <see cref="SuppliersPageViewModel"/> alone. Esc backs out of a supplier already open; while the editor
/// is open the page's keys are left to it.
/// </remarks>
public sealed partial class SuppliersPageView : UserControl, IPageViewLifecycle
{
    /// <summary>The Owed column's index among the supplier list's columns.</summary>
    private const int OwedColumnIndex = 3;

    /// <summary>The page whose binding this is.</summary>
    private readonly SuppliersPageViewModel model;

    /// <summary>
    /// The Owed column, toggled in and out of the supplier list when the model asks for it.
    /// </summary>
    private readonly BrarivanTableColumn owedColumn;

    /// <summary>True once the page has loaded after being attached.</summary>
    private bool attached;

    /// <summary>
    /// The page subscribes to the model on attach and unsubscribes on detach, so one view owns
    /// one model for its whole life and a model must not be shared between views.
    /// </summary>
    public SuppliersPageView(SuppliersPageViewModel model)
    {
        InitializeComponent();

        this.model = model;
        DataContext = model;

        // The column is held in a field because SyncOwedColumn removes it from the table, after
        // which the generated field would be the only way back to it.
        owedColumn = OwedColumn;
        SyncOwedColumn();

        // Load once the page is in the tree, then focus the find box.
        AttachedToVisualTree += (_, _) =>
        {
            model.PropertyChanged += OnModelChanged;
            model.FindFocusRequested += OnFindFocusRequested;
            model.SupplierShown += OnSupplierShown;
            SyncOwedColumn();
            // Attaching can happen more than once; the flag keeps the load and first focus to the
            // first attach only.
            if (attached) return;
            attached = true;
            SupplierEditorPanel.Observe(model.LoadAsync());
            // Posting at Background priority lets layout finish first, since focusing the search
            // box before it is arranged may not take.
            Dispatcher.UIThread.Post(() => FindBar.FocusSearch(), DispatcherPriority.Background);
        };
        DetachedFromVisualTree += (_, _) =>
        {
            // Detaching only unsubscribes, so a view detached and attached again resubscribes.
            model.PropertyChanged -= OnModelChanged;
            model.FindFocusRequested -= OnFindFocusRequested;
            model.SupplierShown -= OnSupplierShown;
        };
    }

    /// <summary>The page being shown: focuses the find box unless focus already sits inside the page.</summary>
    void IPageViewLifecycle.OnPageShown(bool firstTime)
    {
        // A focus already inside the page, an open editor or an open supplier is left alone.
        if (firstTime || model.Editor.IsOpen || model.IsSupplierOpen) return;
        // Focus already on a control inside this page, such as the list, is kept rather than
        // pulled back to the find box.
        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is Visual described && this.IsVisualAncestorOf(described)) return;

        Dispatcher.UIThread.Post(() => FindBar.FocusSearch(), DispatcherPriority.Background);
    }

    /// <summary>The page being hidden; nothing to do.</summary>
    void IPageViewLifecycle.OnPageHidden()
    {
    }

    /// <summary>
    /// Any model change re-syncs the Owed column.
    /// </summary>
    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => SyncOwedColumn();

    /// <summary>
    /// Puts the Owed column into the list while the model shows it and takes it out otherwise.
    /// </summary>
    private void SyncOwedColumn()
    {
        bool want = model.ShowsOwed;
        bool has = SuppliersTable.Columns.Contains(owedColumn);
        // Clamping to the current count keeps Insert in range when fewer than three columns
        // precede it, e.g. with two columns the Owed column goes at index 2.
        if (want && !has) SuppliersTable.Columns.Insert(System.Math.Min(OwedColumnIndex, SuppliersTable.Columns.Count), owedColumn);
        else if (!want && has) SuppliersTable.Columns.Remove(owedColumn);
    }

    /// <summary>A row's invoke opens its supplier's page.</summary>
    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (e.Item is SupplierListRow row)
        {
            SupplierEditorPanel.Observe(model.OpenSupplierAsync(row.Uid));
        }
    }

    /// <summary>
    /// A supplier's record row's invoke opens that row.
    /// </summary>
    private void OnTabRowInvoked(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is SupplierTableRow row) model.OpenRow(row);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // The editor handles its own keys while it is open.
        if (model.Editor.IsOpen) return;

        // Escape only backs out with no modifiers held and only from an open supplier; on the list
        // it falls through to the checks below.
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None && model.IsSupplierOpen)
        {
            e.Handled = true;
            model.BackToList();
            return;
        }

        // Find is honoured only while the find bar is shown, so the shortcut cannot focus a hidden
        // box.
        if (model.PageKeys.Matches(SalesCommand.PageFind, e) && model.ShowsFindBar)
        {
            e.Handled = true;
            FindBar.FocusSearch();
            return;
        }

        // New is blocked while a supplier is open, so the shortcut acts only from the list even
        // when adding is permitted.
        if (model.PageKeys.Matches(SalesCommand.PageNew, e) && model.CanAdd && !model.IsSupplierOpen)
        {
            e.Handled = true;
            model.BeginNew();
        }
    }

    /// <summary>A click on the editor's backdrop, outside the panel, asks the editor to close.</summary>
    private void OnDismissDialog(object? sender, RoutedEventArgs e) => model.Editor.RequestClose();

    /// <summary>
    /// The find box's commit runs the search.
    /// </summary>
    private void OnSearchCommitted(object? sender, RoutedEventArgs e)
        => SupplierEditorPanel.Observe(model.SearchAsync());

    private void OnNew(object? sender, RoutedEventArgs e) => model.BeginNew();

    private void OnBack(object? sender, RoutedEventArgs e) => model.BackToList();

    private void OnEdit(object? sender, RoutedEventArgs e) => model.BeginEdit();

    private void OnToggleArchive(object? sender, RoutedEventArgs e)
        => SupplierEditorPanel.Observe(model.ToggleArchiveAsync());

    /// <summary>Put together an order with the opened supplier.</summary>
    private void OnOrder(object? sender, RoutedEventArgs e) => model.Order();

    /// <summary>Pay the opened supplier.</summary>
    private void OnPay(object? sender, RoutedEventArgs e) => model.Pay();

    /// <summary>Take a delivery from the opened supplier.</summary>
    private void OnReceive(object? sender, RoutedEventArgs e) => model.Receive();

    /// <summary>Returns focus to the find input when the model asks for it.</summary>
    private void OnFindFocusRequested(object? sender, EventArgs e)
        => Dispatcher.UIThread.Post(() => FindBar.FocusSearch(), DispatcherPriority.Loaded);

    /// <summary>
    /// A supplier was opened: once it is laid out, focus goes to its selected tab (the first when
    /// none is), so the keyboard lands inside the supplier rather than back on the list.
    /// </summary>
    private void OnSupplierShown(object? sender, EventArgs e)
        => Dispatcher.UIThread.Post(() =>
        {
            var tabs = SupplierHost.GetVisualDescendants().OfType<TabControl>().FirstOrDefault();
            if (tabs is null) return;
            (tabs.ContainerFromIndex(Math.Max(0, tabs.SelectedIndex)) ?? tabs).Focus();
        }, DispatcherPriority.Loaded);
}
