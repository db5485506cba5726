/*
 * Runs the suppliers page view: a supplier table, a find bar, a host for an opened supplier and an
 * editor panel, all driven by one SuppliersPageViewModel. The constructor subscribes to model
 * events and routed row and key events. The first attach to the visual tree starts loading and
 * focuses search; later attaches only resubscribe the model handlers that detaching removed. Model
 * property changes add or remove the owed column to match ShowsOwed. Async model operations are
 * handed to SupplierEditorPanel.Observe.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Suppliers;

public sealed partial class SuppliersPageView : UserControl, IPageViewLifecycle
{
    /// <summary>
    /// Insert position for the owed column, clamped to the current column count: with 2 columns,
    /// Math.Min(3, 2) appends it at index 2.
    /// </summary>
    private const int OwedColumnIndex = 3;

    private readonly SuppliersPageViewModel model;
    /// <summary>
    /// Kept from the markup so the same column can be put back after being removed from the table.
    /// </summary>
    private readonly BrarivanTableColumn owedColumn;
    /// <summary>
    /// Set on the first attach and never reset, so loading and initial search focus happen once.
    /// </summary>
    private bool attached;

    public SuppliersPageView(SuppliersPageViewModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        InitializeComponent();
        this.model = model;
        DataContext = model;
        owedColumn = OwedColumn;
        SyncOwedColumn();

        model.PropertyChanged += OnModelChanged;
        SuppliersTable.ItemInvoked += OnRowInvoked;
        // Rows raised by a nested SupplierTableView go through OpenRow, unlike table items, which
        // open by Uid asynchronously.
        AddHandler(SupplierTableView.RowInvokedEvent, OnTabRowInvoked, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Tunnel routing lets the page see keys before focused children such as the search box
        // handle them.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        model.FindFocusRequested += OnFindFocusRequested;
        model.SupplierShown += OnSupplierShown;

        AttachedToVisualTree += (_, _) =>
        {
            // Detaching removed these three handlers, so reattaching must add them back; the
            // column resync catches ShowsOwed changes made while detached.
            if (attached)
            {
                model.PropertyChanged += OnModelChanged;
                model.FindFocusRequested += OnFindFocusRequested;
                model.SupplierShown += OnSupplierShown;
                SyncOwedColumn();
                return;
            }

            attached = true;
            SupplierEditorPanel.Observe(model.LoadAsync());
            // Background priority defers focusing until queued higher-priority work has run.
            Dispatcher.UIThread.Post(() => FindBar.FocusSearch(), DispatcherPriority.Background);
        };

        DetachedFromVisualTree += (_, _) =>
        {
            model.PropertyChanged -= OnModelChanged;
            model.FindFocusRequested -= OnFindFocusRequested;
            model.SupplierShown -= OnSupplierShown;
        };
    }

    void IPageViewLifecycle.OnPageShown(bool firstTime)
    {
        // The first showing is skipped because the attach handler already focuses search; an open
        // editor or supplier keeps its own focus.
        if (firstTime || model.Editor.IsOpen || model.IsSupplierOpen)
        {
            return;
        }

        // Focus already inside this page is left where it is.
        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is Visual visual
            && this.IsVisualAncestorOf(visual))
        {
            return;
        }

        Dispatcher.UIThread.Post(() => FindBar.FocusSearch(), DispatcherPriority.Background);
    }

    void IPageViewLifecycle.OnPageHidden()
    {
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        SyncOwedColumn();
    }

    private void SyncOwedColumn()
    {
        var wantOwed = model.ShowsOwed;
        // Checking membership first means repeated property changes never insert the column twice.
        var hasOwed = SuppliersTable.Columns.Contains(owedColumn);
        if (wantOwed && !hasOwed)
        {
            SuppliersTable.Columns.Insert(Math.Min(OwedColumnIndex, SuppliersTable.Columns.Count), owedColumn);
        }
        else if (!wantOwed && hasOwed)
        {
            SuppliersTable.Columns.Remove(owedColumn);
        }
    }

    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (e.Item is SupplierListRow row)
        {
            SupplierEditorPanel.Observe(model.OpenSupplierAsync(row.Uid));
        }
    }

    private void OnTabRowInvoked(object? sender, SupplierRowInvokedEventArgs e)
    {
        model.OpenRow(e.Row);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // While the editor is open, every shortcut below is left to it.
        if (model.Editor.IsOpen)
        {
            return;
        }

        // Only an unmodified Escape returns from an open supplier; marking it handled stops it
        // reaching other handlers.
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None && model.IsSupplierOpen)
        {
            e.Handled = true;
            model.BackToList();
        }
        else if (model.PageKeys.Matches(SalesCommand.FocusSearch, e) && model.ShowsFindBar)
        {
            e.Handled = true;
            FindBar.FocusSearch();
        }
        else if (model.PageKeys.Matches(SalesCommand.NewItem, e) && model.CanAdd && !model.IsSupplierOpen)
        {
            e.Handled = true;
            model.BeginNew();
        }
    }

    private void OnDismissDialog(object? sender, RoutedEventArgs e)
    {
        model.Editor.RequestClose();
    }

    private void OnSearchCommitted(object? sender, RoutedEventArgs e)
    {
        SupplierEditorPanel.Observe(model.SearchAsync());
    }

    private void OnNew(object? sender, RoutedEventArgs e)
    {
        model.BeginNew();
    }

    private void OnBack(object? sender, RoutedEventArgs e)
    {
        model.BackToList();
    }

    private void OnEdit(object? sender, RoutedEventArgs e)
    {
        model.BeginEdit();
    }

    private void OnToggleArchive(object? sender, RoutedEventArgs e)
    {
        SupplierEditorPanel.Observe(model.ToggleArchiveAsync());
    }

    private void OnOrder(object? sender, RoutedEventArgs e)
    {
        model.Order();
    }

    private void OnPay(object? sender, RoutedEventArgs e)
    {
        model.Pay();
    }

    private void OnReceive(object? sender, RoutedEventArgs e)
    {
        model.Receive();
    }

    private void OnSupplierShown(object? sender, System.EventArgs e)
    {
        // Focus the selected tab of the opened supplier, or the tab strip itself when no tab container exists.
        Dispatcher.UIThread.Post(() =>
        {
            // Only the first TabControl found under the opened supplier is used; without one,
            // focus is not moved.
            var tabs = SupplierHost.Child?.GetVisualDescendants().OfType<TabControl>().FirstOrDefault();
            if (tabs is null)
            {
                return;
            }

            // A SelectedIndex of -1 is clamped to the first tab; if no container exists for that
            // index, the TabControl itself takes focus.
            var selected = tabs.ContainerFromIndex(Math.Max(0, tabs.SelectedIndex));
            if (selected is not null)
            {
                selected.Focus();
            }
            else
            {
                tabs.Focus();
            }
        }, DispatcherPriority.Background);
    }

    private void OnFindFocusRequested(object? sender, System.EventArgs e)
    {
        // Posting instead of focusing directly lets the current event finish before the search box
        // takes focus.
        Dispatcher.UIThread.Post(() => FindBar.FocusSearch(), DispatcherPriority.Loaded);
    }
}
