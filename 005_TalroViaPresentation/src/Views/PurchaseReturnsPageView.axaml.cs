namespace TalroVia.Presentation.Views;

using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Features;
using TalroVia.Presentation.Input;
using ViewModels;

/// <summary>Purchase returns page: the list of returns, the editor for a new return and the posted document.</summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.PurchaseReturns)]
public sealed partial class PurchaseReturnsPageView : UserControl
{
    /// <summary>The document table's columns that are taken out while cost is hidden, each with the index
    /// it is put back at when cost is shown again.</summary>
    readonly List<(int Index, BrarivanTableColumn Column)> documentCost;
    /// <summary>
    /// Holds the model the view is subscribed to, kept apart from DataContext so the old model can
    /// be unhooked when the context changes.
    /// </summary>
    PurchaseReturnsPageViewModel? watched;

    /// <summary>The bound model. Safe before and after binding.</summary>
    PurchaseReturnsPageViewModel? Model => DataContext as PurchaseReturnsPageViewModel;

    /// <summary>Surfaces a command task that faults after its own handler.</summary>
    static void Observe(Task running) => ViewTasks.Observe(running);

    /// <summary>
    /// Every property change on the model re-runs the sync, not only changes to ShowsCost.
    /// </summary>
    void OnModelChanged(object? sender, PropertyChangedEventArgs e) => SyncColumns();

    void OnScanUnresolved(object? sender, EventArgs e) =>
        ScanSound.ReportIfScanned(this, TalroVia.Application.Sales.ProductEntryOutcome.Unresolved);

    /// <summary>Keeps the document table's cost columns in step with whether the model shows cost.</summary>
    void SyncColumns()
    {
        var model = Model;
        if (model is null) return;
        foreach (var (index, column) in documentCost)
        {
            // Checking presence first makes the sync idempotent, so repeated property changes
            // never insert a column twice or remove one that is absent.
            var present = DocumentTable.Columns.Contains(column);
            // Math.Min guards the restore: columns are removed and put back one at a time, so an
            // earlier index can exceed the current count. For example, with stored indices 3 and 5
            // and only 3 columns present, the first column goes in at 3 and the second is clamped
            // to 4, the end.
            if (model.ShowsCost && !present) DocumentTable.Columns.Insert(Math.Min(index, DocumentTable.Columns.Count), column);
            else if (!model.ShowsCost && present) DocumentTable.Columns.Remove(column);
        }
    }

    void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        var model = Model;
        if (model is null) return;

        // Each shortcut also requires the page state it applies to. A shortcut pressed in the
        // wrong mode is left unhandled and goes on to other controls.
        if (model.PageKeys.Matches(Application.Sales.SalesCommand.PageSave, e) && model.IsEditor)
        {
            e.Handled = true;
            Observe(model.SaveAsync());
        }
        else if (model.PageKeys.Matches(Application.Sales.SalesCommand.PageNew, e) && model is { IsList: true, CanReturn: true })
        {
            e.Handled = true;
            BeginNew(model);
        }
        else if (model.PageKeys.Matches(Application.Sales.SalesCommand.PageFind, e) && model is { IsList: true, ShowsFilters: true })
        {
            e.Handled = true;
            ListBar.FocusSearch();
        }
    }

    /// <summary>
    /// Runs after the preview pass, so Escape reaches the model only when no inner control has
    /// already consumed it. The model's return value decides whether the key stays handled.
    /// </summary>
    void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        /* Escape that no inner control has handled dismisses at page level. */
        if (!e.Handled && e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None && Model is { } model)
            e.Handled = model.Escape();
    }

    void BeginNew(PurchaseReturnsPageViewModel model) => Observe(OpenNewAsync(model));

    void OnNew(object? sender, RoutedEventArgs e) { if (Model is { CanReturn: true } model) BeginNew(model); }

    void OnSearchCommitted(object? sender, RoutedEventArgs e) { if (Model is { } model) Observe(model.LoadListAsync()); }

    void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    { if (Model is { } model && e.Item is PurchaseReturnListRowViewModel row) Observe(model.OpenAsync(row)); }

    void OnLeaveEditor(object? sender, RoutedEventArgs e) { if (Model is { } model) Observe(model.LeaveEditorAsync()); }

    void OnBackToList(object? sender, RoutedEventArgs e) { if (Model is { } model) Observe(model.BackToListAsync()); }

    void OnSave(object? sender, RoutedEventArgs e) { if (Model is { } model) Observe(model.SaveAsync()); }

    void OnScanSubmitted(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            // Focus returns to the scan box after every scan, so the next product can be scanned
            // without a click.
            model.Scan();
            LineGrid.FocusScan();
        }
    }

    void OnDismiss(object? sender, RoutedEventArgs e) => Model?.Escape();

    void OnEditInBulk(object? sender, RoutedEventArgs e) => Model?.EditInBulk();

    void OnPrint(object? sender, RoutedEventArgs e) { if (Model is { } model) Observe(model.PrintAsync()); }

    void OnOpenSupplier(object? sender, RoutedEventArgs e) => Model?.OpenSupplier();

    void OnOpenBill(object? sender, RoutedEventArgs e) => Model?.OpenBill();
}
