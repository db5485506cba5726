using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Application.Interchange;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The Low-Stock Reorder Assistant: the items to order to reach their reorder level, with a panel to set those levels,
/// a way to create purchase orders from the list, and print and export of the table.
/// </summary>
[EditionFeature(Feature.ReorderAssistant)]
public sealed partial class ReorderPageView : UserControl
{
    public ReorderPageView()
    {
        InitializeComponent();
    }

    private ReorderPageViewModel? Model => DataContext as ReorderPageViewModel;

    // The page's chords, fire-and-forget: Find focuses the table's search while no dialog is open and there is a
    // list; Confirm saves the reorder levels while their panel is shown, revealing a refused row.
    private void OnPageKeyDown(object? sender, KeyEventArgs e)
    {
        var model = Model;
        if (model is null)
            return;
        // Find is left unhandled while a dialog is open or there is no list, so the key can reach
        // other handlers.
        if (model.PageKeys.Matches(SalesCommand.PageFind, e) && !model.IsAnyDialogOpen && model.HasList)
        {
            e.Handled = true;
            Search.FocusInput();
            return;
        }
        // Confirm only acts while the levels panel is shown; otherwise the key passes through
        // unhandled.
        if (!model.PageKeys.Matches(SalesCommand.PageSave, e) || !model.ShowsLevels)
            return;
        e.Handled = true;
        // The handler cannot await, so the save is started and handed to Observe instead.
        Observe(SaveLevelsAsync(model.Levels));
    }

    /// <summary>The levels panel's own save: the save, then a refusal's affected row in view.</summary>
    private async System.Threading.Tasks.Task SaveLevelsAsync(ReorderLevelsViewModel levels)
    {
        // A successful save, or a refusal with no row to point at, leaves the grid as it is; only
        // a refused row is scrolled into view.
        if (await levels.SaveAsync() || levels.FirstRefusedRow is null)
            return;
        LevelsGrid.RevealRefused();
    }

    private void OnDismiss(object? sender, RoutedEventArgs e) => Model?.Dismiss();

    /// <summary>
    /// Closing the levels panel dismisses like any other dismiss, without saving.
    /// </summary>
    private void OnLevelsClose(object? sender, RoutedEventArgs e) => Model?.Dismiss();

    private void OnLevelsSave(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null)
            Observe(SaveLevelsAsync(model.Levels));
    }

    private void OnAddCommitted(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null)
            Observe(model.Levels.CommitAddAsync());
    }

    private void OnAddFound(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        // The found product comes from the clicked control's DataContext; a click from anything
        // else adds nothing.
        if (model is not null && (sender as Control)?.DataContext is ReorderFoundProduct found)
            model.Levels.Add(found);
    }

    private void OnSetLevels(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null)
            return;
        model.OpenLevels();
        // Focus the add search once the panel is in the tree.
        Dispatcher.UIThread.Post(() => AddSearch.FocusInput(), DispatcherPriority.Loaded);
    }

    private void OnCreateOrders(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null)
            Observe(model.CreateOrdersAsync());
    }

    private void OnOpenPurchaseOrders(object? sender, RoutedEventArgs e) => Model?.OpenPurchaseOrders();

    private void OnDismissOrders(object? sender, RoutedEventArgs e) => Model?.DismissOrdersResult();

    private void OnOpenStockOnHand(object? sender, RoutedEventArgs e) => Model?.OpenStockOnHand();

    private void OnPrint(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null)
            Observe(model.PrintAsync(
                (bytes, token) =>
                    RecordFiles.SaveAndOpenPdfAsync(this, model.ExportFileStem, model.ExportFormatName(TableExportFormat.Pdf), bytes, token)));
    }

    private void OnExportRequested(object? sender, TableExportRequestedEventArgs e)
    {
        var model = Model;
        if (model is not null)
            Observe(model.ExportAsync(e.Format, (bytes, token) => SaveAsync(model, e.Format, bytes, token)));
    }

    private void OnExportAnyway(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null)
            return;
        // The field is captured here because a successful save clears PendingExportFormat; reading
        // it inside the lambda would see the cleared value.
        var format = model.PendingExportFormat; // read before the save starts, so the save's success can clear it
        Observe(model.ExportAsync(format, (bytes, token) => SaveAsync(model, format, bytes, token),
            acceptUnrepresentable: true));
    }

    private void OnExportCancel(object? sender, RoutedEventArgs e) => Model?.CancelExport();

    private System.Threading.Tasks.Task<bool> SaveAsync(
        ReorderPageViewModel model,
        TableExportFormat format,
        byte[] bytes,
        System.Threading.CancellationToken cancellationToken) =>
        RecordFiles.SaveAsync(this, format, model.ExportFileStem, model.ExportFormatName(format), bytes, cancellationToken);

    /// <summary>
    /// Every fire-and-forget task from this page goes through here so its outcome is still
    /// observed.
    /// </summary>
    private static void Observe(System.Threading.Tasks.Task running) =>
        ViewTasks.Observe(running);
}
