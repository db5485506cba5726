/*
 * Code-behind for a product list view that follows its ProductListViewModel data context and
 * listens to its property changes, rebuilding the table's columns when ShowsLastActivity flips.
 * Button, search, sort, row and export events go to the model, and the async model calls are
 * passed to ProductsPageView.Observe rather than awaited here. When a full refresh shows the model
 * offers never-stocked products, the tidy dialog is laid out unseen once so its first real opening
 * is already measured. Exports hand the model a callback that saves the bytes through RecordFiles
 * under the model's file stem and format name.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Application.Interchange;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// One grouped, flat list of every product and its variations, with search, filters, sorting,
/// export and a one-shot tidy of never-stocked products.
/// </summary>
public sealed partial class ProductListView : UserControl
{
    /// <summary>
    /// The model the handler is attached to, kept so it can be detached before a new data context
    /// is observed and no stale or doubled subscriptions remain.
    /// </summary>
    private ProductListViewModel? observed;
    /// <summary>
    /// Null until columns are first applied, so the first ApplyColumns always builds them;
    /// afterwards it holds the ShowsLastActivity value the current columns match.
    /// </summary>
    private bool? columnsFor;
    /// <summary>
    /// Set once scheduling happens, so later refreshes never schedule the warm-up again.
    /// </summary>
    private bool tidyPrepared;
    /// <summary>
    /// Set only after the layout call returns without throwing.
    /// </summary>
    private bool tidyWarmed;

    private readonly BrarivanTableColumn[] allColumns = ChromeBridge.Columns(ProductListViewModel.Columns);
    /// <summary>
    /// Index into allColumns of the column shown only while ShowsLastActivity is true.
    /// </summary>
    private const int LastActivityColumn = 7;
    private const double TidyWarmWidth = 720;
    private const double TidyWarmHeight = 640;

    public ProductListView() => InitializeComponent();

    private ProductListViewModel? Model => DataContext as ProductListViewModel;

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (observed is not null) observed.PropertyChanged -= OnModelChanged;
        observed = Model;
        if (observed is not null)
        {
            observed.PropertyChanged += OnModelChanged;
            ApplyColumns(observed);
        }
    }

    private void OnModelChanged(object? _, PropertyChangedEventArgs e)
    {
        // A null or empty property name signals that every property changed, so it is handled like
        // a change to ShowsLastActivity.
        if (e.PropertyName is nameof(ProductListViewModel.ShowsLastActivity) or null or "")
        {
            if (observed is { } model) ApplyColumns(model);
        }

        if (e.PropertyName is null or "") PrepareTidySoon();
    }

    // Warm only a page that holds a tidy-eligible product, and only once.
    private void PrepareTidySoon()
    {
        if (!tidyPrepared && observed is { OffersNeverStocked: true })
        {
            tidyPrepared = true;
            PopoverLayer.SchedulePrepare(WarmTidyQuestion);
        }
    }

    // Lays out the tidy question unseen once, so the first real open is already measured.
    public void WarmTidyQuestion()
    {
        if (tidyWarmed || Model is not { } model || this.FindControl<ModalLayer>("Layer") is not { } layer)
        {
            return;
        }

        // The model may refuse to start the warm-up; when it does, nothing is laid out and
        // tidyWarmed stays false.
        if (!model.BeginWarmTidy())
        {
            return;
        }

        try
        {
            layer.LayOutDialogUnseen(new Avalonia.Size(TidyWarmWidth, TidyWarmHeight));
            tidyWarmed = true;
        }
        finally
        {
            // Runs even if layout throws; tidyWarmed then stays false, so a later call can try
            // again.
            model.EndWarmTidy();
        }
    }

    private void ApplyColumns(ProductListViewModel model)
    {
        var activity = model.ShowsLastActivity;
        if (columnsFor == activity)
        {
            return;
        }

        columnsFor = activity;
        // With activity true all columns are kept; with false only the column at index 7 is
        // dropped.
        var columns = allColumns
            .Where((_, index) => index != LastActivityColumn || activity);
        ProductTable.Columns.Clear();
        ProductTable.Columns.AddRange(columns);
    }

    public void FocusSearch()
    {
        Search.FocusInput();
    }

    private async Task ToggleKeepingPlaceAsync(ProductListViewModel model, ProductListRowViewModel row)
    {
        await model.ToggleFamilyAsync(row);
        // The rows may be rebuilt by the toggle, so the product row is found again by ProductUid;
        // if none matches, the selection is left unchanged.
        var restored = model.Rows.FirstOrDefault(candidate => candidate.IsProductRow && candidate.ProductUid == row.ProductUid);
        if (restored is not null)
        {
            ProductTable.SelectedItem = restored;
        }
    }

    private void OnSearchCommitted(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) ProductsPageView.Observe(model.SearchAsync());
    }

    private void OnToggleFilters(object? sender, RoutedEventArgs e) => Model?.ToggleFilters();

    private void OnClearFilters(object? sender, RoutedEventArgs e) => Model?.ClearFilters();

    private void OnNew(object? sender, RoutedEventArgs e) => Model?.New();

    private void OnPrintLabels(object? sender, RoutedEventArgs e) => Model?.PrintLabels();

    private void OnEditInBulk(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) ProductsPageView.Observe(model.EditInBulkAsync());
    }

    private void OnRemoveImportFilter(object? sender, RoutedEventArgs e) => Model?.RemoveImportFilter();

    private void OnTidyOpen(object? sender, RoutedEventArgs e) => Model?.OpenTidy();

    private void OnDismissTidy(object? sender, RoutedEventArgs e) => Model?.CancelTidy();

    private void OnTidyCancel(object? sender, RoutedEventArgs e) => Model?.CancelTidy();

    private void OnTidyConfirm(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) ProductsPageView.Observe(model.ConfirmTidyAsync());
    }

    private void OnEmptyAction(object? sender, RoutedEventArgs e) => Model?.New();

    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (Model is { } model && e.Item is ProductListRowViewModel row) model.Open(row);
    }

    private void OnSearchChanged(object? sender, AvaloniaPropertyChangedEventArgs change)
    {
        if (change.Property == SearchField.TextProperty && Model is { } model)
        {
            // A null text becomes an empty string before the queued search runs; a committed
            // search calls SearchAsync instead.
            model.SearchText = change.GetNewValue<string?>() ?? string.Empty;
            ProductsPageView.Observe(model.QueueSearchAsync());
        }
    }

    private void OnSortRequested(object? sender, BrarivanTableSortRequestedEventArgs e)
    {
        Model?.SortBy(e.MemberPath, e.Direction);
        // Marks the request handled after passing the column and direction to the model.
        e.Handled = true;
    }

    private void OnExportRequested(object? sender, TableExportRequestedEventArgs e)
    {
        if (Model is not { } model)
        {
            return;
        }

        ProductsPageView.Observe(model.ExportAsync(
            e.Format,
            (bytes, token) => SaveAsync(model, e.Format, bytes, token)));
    }

    private void OnExportAnyway(object? sender, RoutedEventArgs e)
    {
        if (Model is not { } model)
        {
            return;
        }

        // Uses the format saved on the model from the earlier export request, and retries with
        // acceptUnrepresentable set.
        var format = model.PendingExportFormat;
        ProductsPageView.Observe(model.ExportAsync(
            format,
            (bytes, token) => SaveAsync(model, format, bytes, token),
            acceptUnrepresentable: true));
    }

    private void OnExportCancel(object? sender, RoutedEventArgs e) => Model?.CancelExport();

    /// <summary>
    /// The returned bool is passed back to ExportAsync through the callback.
    /// </summary>
    private Task<bool> SaveAsync(
        ProductListViewModel model,
        TableExportFormat format,
        byte[] bytes,
        CancellationToken cancellationToken)
        => RecordFiles.SaveAsync(this, format, model.ExportFileStem, model.ExportFormatName(format), bytes, cancellationToken);
}
