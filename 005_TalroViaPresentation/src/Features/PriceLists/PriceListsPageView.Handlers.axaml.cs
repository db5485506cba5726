using Avalonia.Controls;
using Avalonia.Input;

using Avalonia.Interactivity;
using Avalonia.VisualTree;

using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.PriceLists;

/// <summary>The price-lists page over its two panels: the lists, customer then retail, or one list's prices
/// to set. It carries the pending-changes bar, the how-to and leave dialogs and the page's keys.</summary>
[EditionFeature(Feature.PriceLists)]
public sealed partial class PriceListsPageView : UserControl
{
    private readonly PriceListsPageViewModel model;
    private bool attached;

    public PriceListsPageView(PriceListsPageViewModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        InitializeComponent();
        this.model = model;
        DataContext = model;

        GroupsTable.ItemInvoked += OnGroupInvoked;

        GridHeader.BackRequested += (_, _) => model.RequestBack();
        MissingBackLink.Click += (_, _) => model.RequestBack();

        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Bubble);
        model.RowFocusRequested += OnRowFocusRequested;

        // The load runs only on the first attach; a later re-attach does not load again, but hooks
        // the focus handler dropped on detach.
        AttachedToVisualTree += (_, _) =>
        {
            if (attached)
            {
                model.RowFocusRequested += OnRowFocusRequested;
                return;
            }

            attached = true;
            Observe(model.LoadAsync());
        };
        // Detaching unhooks the focus handler; the model is disposed once the view leaves the tree
        // without a re-attach in the same pass, so the view owns the model's lifetime.
        DetachedFromVisualTree += (_, _) =>
        {
            model.RowFocusRequested -= OnRowFocusRequested;

            Avalonia.Threading.Dispatcher.UIThread.Post(() => { if (!this.IsAttachedToVisualTree()) model.Dispose(); });
        };
    }

    private void OnGroupInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (e.Item is PriceListGroupRow row)
        {
            Observe(model.OpenRowAsync(row));
        }
    }

    /// <summary>Opens a row's list; the retail list opens the products.</summary>
    private void OnRowAction(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { DataContext: PriceListGroupRow row })
        {
            return;
        }

        // The click is marked handled so it does not bubble on to ancestors.
        e.Handled = true;

        // The retail row opens the products directly; other rows load their list asynchronously.
        if (row.IsRetail)
        {
            model.OpenProducts();
        }
        else
        {
            Observe(model.OpenRowAsync(row));
        }
    }

    private void OnOpenHow(object? sender, RoutedEventArgs e) => model.OpenHow();

    private void OnOpenCustomerGroups(object? sender, RoutedEventArgs e) => model.OpenCustomerGroups();

    private void OnCloseDialog(object? sender, RoutedEventArgs e) => model.CloseDialog();

    private void OnDismissDialog(object? sender, RoutedEventArgs e) => model.CloseDialog();

    private void OnKeepEditing(object? sender, RoutedEventArgs e) => model.KeepEditing();

    private void OnDiscardAndLeave(object? sender, RoutedEventArgs e) => Observe(model.DiscardAndLeaveAsync());

    /// <summary>Runs the typed search over the current list.</summary>
    private void OnSearchCommitted(object? sender, RoutedEventArgs e) => Observe(model.SearchAsync());

    private void OnDiscard(object? sender, RoutedEventArgs e) => model.Discard();

    private void OnSave(object? sender, RoutedEventArgs e) => Observe(model.SaveAsync());

    /// <summary>Judges the row's price when its box loses focus.</summary>
    private void OnPriceLostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: PriceListProductRow row })
        {
            row.Judge();
        }
    }

    private void OnClearPrice(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: PriceListProductRow row })
        {
            // The click is marked handled before the price is cleared, so it stops here.
            e.Handled = true;

            row.ClearPrice();
        }
    }

    /// <summary>Focuses the requested product's row in the prices table, posted at background priority.</summary>
    private void OnRowFocusRequested(object? sender, Guid productUid)
    {
        // An unknown product uid focuses nothing.
        var row = model.Rows.FirstOrDefault(each => each.ProductUid == productUid);
        if (row is not null)
        {
            // The focus runs at background priority, after higher-priority dispatcher work such as
            // layout.
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => PricesTable.FocusItem(row),
                Avalonia.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>The page's search key focuses the search, its save key saves pending prices, and Esc discards or steps back.</summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Page keys are ignored once a child has handled the key, while any dialog is open, or
        // when the grid panel is not showing.
        if (e.Handled || model.IsAnyDialogOpen || !model.IsGrid)
        {
            return;
        }

        if (model.PageKeys.Matches(SalesCommand.PageFind, e))
        {
            e.Handled = true;
            Search.FocusInput();
        }
        else if (model.PageKeys.Matches(SalesCommand.PageSave, e) && model.HasPending)
        {
            e.Handled = true;
            Observe(model.SaveAsync());
        }
        else if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Escape)
        {
            e.Handled = true;
            // Esc first discards pending edits; only a further Esc with nothing pending steps
            // back.
            if (model.HasPending)
            {
                model.Discard();
            }
            else
            {
                model.RequestBack();
            }
        }
    }

    /// <summary>
    /// All fire-and-forget tasks from this view are passed to ViewTasks.
    /// </summary>
    internal static void Observe(Task running) =>

        ViewTasks.Observe(running);
}
