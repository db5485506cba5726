/*
 * Code-behind for a reorder page that turns keyboard shortcuts and button events into calls on the
 * view model it finds through DataContext. Every handler first checks that DataContext is a
 * ReorderPageViewModel and does nothing otherwise. Async work from the model is started without
 * being awaited and is handed to ViewTasks.Observe. Printing and exporting pass callbacks, so the
 * model produces the bytes while RecordFiles saves them using this view.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Application.Interchange;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.StockControl)]
public sealed partial class ReorderPageView : UserControl
{
    public ReorderPageView()
    {
        InitializeComponent();

        // Tunnel routing lets the page see a key press on its way down to the focused control, so
        // the shortcuts still fire while a child such as a text box has focus.
        AddHandler(KeyDownEvent, OnPageKeyDown, RoutingStrategies.Tunnel);
    }

    private ReorderPageViewModel? Model => DataContext as ReorderPageViewModel;

    private void OnPageKeyDown(object? sender, KeyEventArgs e)
    {
        if (Model is not { } model)
        {
            return;
        }
        // Find only moves focus to the search box when a list is shown and no dialog is open.
        // Otherwise the key is left unhandled and reaches the focused control.
        if (model.PageKeys.Matches(SalesCommand.PageFind, e) && !model.IsAnyDialogOpen && model.HasList)
        {
            e.Handled = true;
            Search.FocusInput();
            return;
        }
        // Marking the save shortcut handled keeps the key from also reaching the focused control.
        if (model.PageKeys.Matches(SalesCommand.PageSave, e) && model.ShowsLevels)
        {
            e.Handled = true;
            Observe(SaveLevelsAsync(model.Levels));
        }
    }

    private async Task SaveLevelsAsync(ReorderLevelsViewModel levels)
    {
        // The grid scrolls to the refused row only when the save fails and a refused row exists. A
        // failure with no refused row leaves the grid as it is.
        if (!await levels.SaveAsync() && levels.FirstRefusedRow is not null)
        {
            LevelsGrid.RevealRefused();
        }
    }

    private void OnDismiss(object? sender, RoutedEventArgs e) => Model?.Dismiss();

    private void OnLevelsClose(object? sender, RoutedEventArgs e) => Model?.Dismiss();

    private void OnLevelsSave(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(SaveLevelsAsync(model.Levels));
        }
    }

    private void OnAddCommitted(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.Levels.CommitAddAsync());
        }
    }

    private void OnAddFound(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model && (sender as Control)?.DataContext is ReorderFoundProduct found)
        {
            model.Levels.Add(found);
        }
    }

    private void OnSetLevels(object? sender, RoutedEventArgs e)
    {
        if (Model is not { } model)
        {
            return;
        }
        model.OpenLevels();
        // Posting at Loaded priority delays the focus call until the newly opened levels panel has
        // had a chance to load.
        Dispatcher.UIThread.Post(() => AddSearch.FocusInput(), DispatcherPriority.Loaded);
    }

    private void OnCreateOrders(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.CreateOrdersAsync());
        }
    }

    private void OnOpenPurchaseOrders(object? sender, RoutedEventArgs e) => Model?.OpenPurchaseOrders();

    private void OnDismissOrders(object? sender, RoutedEventArgs e) => Model?.DismissOrdersResult();

    private void OnOpenStockOnHand(object? sender, RoutedEventArgs e) => Model?.OpenStockOnHand();

    private void OnPrint(object? sender, RoutedEventArgs e)
    {
        if (Model is not { } model)
        {
            return;
        }
        Observe(model.PrintAsync(
            (bytes, token) => RecordFiles.SaveAndOpenPdfAsync(
                this,
                model.ExportFileStem,
                model.ExportFormatName(TableExportFormat.Pdf),
                bytes,
                token)));
    }

    private void OnExportRequested(object? sender, TableExportRequestedEventArgs e)
    {
        if (Model is not { } model)
        {
            return;
        }
        // The first attempt never overwrites. OnExportAnyway repeats the export with overwrite set
        // to true.
        Observe(model.ExportAsync(
            e.Format,
            (bytes, token) => SaveAsync(model, e.Format, bytes, token),
            overwrite: false));
    }

    private void OnExportAnyway(object? sender, RoutedEventArgs e)
    {
        if (Model is not { } model)
        {
            return;
        }
        // The pending format is read once into a local, so the save callback uses the same format
        // that the export was started with.
        var format = model.PendingExportFormat;
        Observe(model.ExportAsync(
            format,
            (bytes, token) => SaveAsync(model, format, bytes, token),
            overwrite: true));
    }

    private void OnExportCancel(object? sender, RoutedEventArgs e) => Model?.CancelExport();

    private Task<bool> SaveAsync(ReorderPageViewModel model, TableExportFormat format, byte[] bytes, CancellationToken cancellationToken) =>
        RecordFiles.SaveAsync(this, format, model.ExportFileStem, model.ExportFormatName(format), bytes, cancellationToken);

    /// <summary>
    /// Handlers start tasks without awaiting them and pass each one here instead of dropping it.
    /// </summary>
    private static void Observe(Task running) => ViewTasks.Observe(running);
}
