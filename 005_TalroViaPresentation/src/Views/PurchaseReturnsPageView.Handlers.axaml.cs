/*
 * Code-behind for the purchase returns page. It forwards button, table and keyboard events to the
 * PurchaseReturnsPageViewModel found in DataContext. It also adds or removes the table's cost
 * columns to match the model's ShowsCost flag. Whenever DataContext changes, it moves its
 * PropertyChanged and ScanUnresolved subscriptions to the new model. Async model calls are handed
 * to ViewTasks.Observe instead of being awaited.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Input;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.PurchasePal)]
public sealed partial class PurchaseReturnsPageView : UserControl
{
    /// <summary>
    /// Each cost-class column with its original position, captured once so a column can be put back
    /// after it has been removed from the table.
    /// </summary>
    private readonly List<(int Index, BrarivanTableColumn Column)> documentCost = [];
    /// <summary>
    /// The model currently subscribed to, kept so its handlers can be detached when DataContext
    /// changes.
    /// </summary>
    private PurchaseReturnsPageViewModel? watched;

    public PurchaseReturnsPageView()
    {
        InitializeComponent();
        // This runs after InitializeComponent, so the indices are positions in the full column set
        // defined in markup.
        for (var index = 0; index < DocumentTable.Columns.Count; index++)
        {
            if (DocumentTable.Columns[index].Classes.Contains("cost")) documentCost.Add((index, DocumentTable.Columns[index]));
        }
        // Tunnel routing lets page shortcuts run before focused child controls see the key. The
        // bubble handler only sees keys that no child handled.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, OnKeyDownBubbled, RoutingStrategies.Bubble);
    }

    private PurchaseReturnsPageViewModel? Model => DataContext as PurchaseReturnsPageViewModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detaching first stops a replaced model from still resyncing this view.
        if (watched is not null)
        {
            watched.PropertyChanged -= OnModelChanged;
            watched.ScanUnresolved -= OnScanUnresolved;
        }

        watched = Model;
        if (watched is not null)
        {
            watched.PropertyChanged += OnModelChanged;
            watched.ScanUnresolved += OnScanUnresolved;
        }

        SyncColumns();
    }

    private static void Observe(Task running) => ViewTasks.Observe(running);

    /// <summary>
    /// Any property change resyncs the columns. SyncColumns checks membership first, so repeated
    /// calls change nothing.
    /// </summary>
    private void OnModelChanged(object? sender, PropertyChangedEventArgs e) => SyncColumns();

    private void OnScanUnresolved(object? sender, EventArgs e)
        => TalroVia.Presentation.Input.ScanSound.ReportIfScanned(this, ProductEntryOutcome.Unresolved);

    private void SyncColumns()
    {
        var model = Model;
        if (model is null) return;
        foreach (var (index, column) in documentCost)
        {
            var included = DocumentTable.Columns.Contains(column);
            // Math.Min clamps the index to the current count. For example, with cost columns at 3
            // and 5 in six columns, removing both leaves four. Reinserting at 3 gives five
            // columns, and then 5 appends, restoring the order. This works because documentCost is
            // in ascending index order.
            if (model.ShowsCost && !included) DocumentTable.Columns.Insert(Math.Min(index, DocumentTable.Columns.Count), column);
            else if (!model.ShowsCost && included) DocumentTable.Columns.Remove(column);
        }
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        // Each shortcut applies only in its mode. Keys that match none stay unhandled and keep
        // routing.
        if (model.PageKeys.Matches(SalesCommand.PageSave, e) && model.IsEditor)
        {
            e.Handled = true;
            Observe(model.SaveAsync());
        }
        else if (model.PageKeys.Matches(SalesCommand.PageNew, e) && model is { IsList: true, CanReturn: true })
        {
            e.Handled = true;
            BeginNew(model);
        }
        else if (model.PageKeys.Matches(SalesCommand.PageFind, e) && model is { IsList: true, ShowsFilters: true })
        {
            e.Handled = true;
            ListBar.FocusSearch();
        }
    }

    private void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        // Only a plain, still-unhandled Escape is taken. The result of Escape decides whether the
        // key keeps bubbling.
        if (e.Handled || e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None) return;
        if (Model is not { } model) return;
        e.Handled = model.Escape();
    }

    private void BeginNew(PurchaseReturnsPageViewModel model) => Observe(OpenNewAsync(model));

    private async Task OpenNewAsync(PurchaseReturnsPageViewModel model)
    {
        await model.BeginNewAsync();
        // Focus is posted at Loaded priority after BeginNewAsync finishes, which defers it behind
        // higher-priority dispatcher work.
        Dispatcher.UIThread.Post(() => Supplier.Focus(), DispatcherPriority.Loaded);
    }

    private void OnNew(object? sender, RoutedEventArgs e) { if (Model is { CanReturn: true } model) BeginNew(model); }
    private void OnSearchCommitted(object? sender, RoutedEventArgs e) { if (Model is { } model) Observe(model.LoadListAsync()); }

    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (Model is { } model && e.Item is PurchaseReturnListRowViewModel row) Observe(model.OpenAsync(row));
    }

    private void OnLeaveEditor(object? sender, RoutedEventArgs e) { if (Model is { } model) Observe(model.LeaveEditorAsync()); }
    private void OnBackToList(object? sender, RoutedEventArgs e) { if (Model is { } model) Observe(model.BackToListAsync()); }
    private void OnSave(object? sender, RoutedEventArgs e) { if (Model is { } model) Observe(model.SaveAsync()); }
    private void OnScanSubmitted(object? sender, RoutedEventArgs e)
    {
        if (Model is not { } model) return;
        model.Scan();
        // Focus returns to the scan field so the next scan can follow at once.
        LineGrid.FocusScan();
    }

    /// <summary>
    /// The result of Escape is ignored here.
    /// </summary>
    private void OnDismiss(object? sender, RoutedEventArgs e) => Model?.Escape();

    private void OnEditInBulk(object? sender, RoutedEventArgs e) => Model?.EditInBulk();
    private void OnPrint(object? sender, RoutedEventArgs e) { if (Model is { } model) Observe(model.PrintAsync()); }
    private void OnOpenSupplier(object? sender, RoutedEventArgs e) => Model?.OpenSupplier();
    private void OnOpenBill(object? sender, RoutedEventArgs e) => Model?.OpenBill();
}
