/*
 * Code-behind for a price list page that turns clicks, focus changes and key presses into calls on
 * its view model, and never awaits them. Asynchronous results are passed to Observe so that
 * handlers return at once. Group rows open through OpenRowAsync, except retail rows, which open
 * the product list. Product rows validate their price when they lose focus. Keyboard shortcuts act
 * only in grid mode while no dialog is open.
 */
using System.Linq;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;
using TalroVia.Application.Sales;

namespace TalroVia.Presentation.Features.PriceLists;

[EditionFeature(Feature.SalesCustomerGroupPrice)]
public sealed partial class PriceListsPageView : UserControl
{
    private readonly PriceListsPageViewModel model;
    private bool attached;

    private void OnGroupInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (e.Item is PriceListGroupRow row)
        {
            Observe(model.OpenRowAsync(row));
        }
    }

    // ########### ACTIONS ##############

    private void OnRowAction(object? sender, RoutedEventArgs e)
    {
        if (sender is Control control && control.DataContext is PriceListGroupRow row)
        {
            // Marking the event handled before branching stops it from bubbling to parent handlers
            // on both the retail path and the normal path.
            e.Handled = true;
            // Retail rows skip the group view and go straight to the product list.
            if (row.IsRetail)
            {
                model.OpenProducts();
                return;
            }

            Observe(model.OpenRowAsync(row));
        }
    }

    private void OnOpenHow(object? sender, RoutedEventArgs e)
    {
        model.OpenHow();
    }

    private void OnOpenCustomerGroups(object? sender, RoutedEventArgs e)
    {
        model.OpenCustomerGroups();
    }

    private void OnCloseDialog(object? sender, RoutedEventArgs e)
    {
        model.CloseDialog();
    }

    private void OnDismissDialog(object? sender, RoutedEventArgs e)
    {
        model.CloseDialog();
    }

    private void OnKeepEditing(object? sender, RoutedEventArgs e)
    {
        model.KeepEditing();
    }

    private void OnDiscardAndLeave(object? sender, RoutedEventArgs e)
    {
        Observe(model.DiscardAndLeaveAsync());
    }

    private void OnSearchCommitted(object? sender, RoutedEventArgs e)
    {
        Observe(model.SearchAsync(CancellationToken.None));
    }

    private void OnDiscard(object? sender, RoutedEventArgs e)
    {
        model.Discard();
    }

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        // No token is passed, so the view cannot cancel a save once it has started.
        Observe(model.SaveAsync(CancellationToken.None));
    }

    // ########### ROW FIELDS ##############

    private void OnPriceLostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is Control control && control.DataContext is PriceListProductRow row)
        {
            // The entered price is checked only after focus leaves the field, not on each
            // keystroke.
            row.Judge();
        }
    }

    private void OnClearPrice(object? sender, RoutedEventArgs e)
    {
        if (sender is Control control && control.DataContext is PriceListProductRow row)
        {
            e.Handled = true;
            row.ClearPrice();
        }
    }

    private void OnRowFocusRequested(object? sender, System.Guid productUid)
    {
        // If no row has this uid, for example because a search filtered it out, the request is
        // dropped.
        PriceListProductRow? row = model.Rows.FirstOrDefault(each => each.ProductUid == productUid);
        if (row == null)
        {
            return;
        }

        // Posting at Background priority delays the focus until higher-priority dispatcher work
        // has run.
        Dispatcher.UIThread.Post(() => PricesTable.FocusItem(row), DispatcherPriority.Background);
    }

    // ########### KEYS ##############

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Ignores keys that a child control has already handled.
        if (e.Handled || model.IsAnyDialogOpen || !model.IsGrid)
        {
            return;
        }

        if (model.PageKeys.Matches(SalesCommand.PageFind, e))
        {
            e.Handled = true;
            Search.FocusInput();
            return;
        }

        // Without pending changes the save shortcut is left unhandled, so other handlers still see
        // it.
        if (model.PageKeys.Matches(SalesCommand.PageSave, e) && model.HasPending)
        {
            e.Handled = true;
            Observe(model.SaveAsync(CancellationToken.None));
            return;
        }

        // On a plain Escape, pending edits are discarded first; only a second press with nothing
        // pending asks to go back.
        if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Escape)
        {
            e.Handled = true;
            if (model.HasPending)
            {
                model.Discard();
                return;
            }

            model.RequestBack();
        }
    }

    /// <summary>
    /// Hands the task to ViewTasks.Observe rather than awaiting it, so callers stay synchronous
    /// event handlers.
    /// </summary>
    internal static void Observe(System.Threading.Tasks.Task running)
    {
        ViewTasks.Observe(running);
    }
}
