/*
 * Code-behind for the batch list and its trace view. It subscribes to the current model's layout
 * and property notices and rebuilds the table's columns from the model's visibility flags. Key
 * presses, row invocations and button clicks are forwarded to model methods. Async model calls are
 * passed to `Observe` and are not awaited. `wasTracing` keeps the last trace state seen, so only a
 * switch into or out of the trace moves scroll or focus.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The batch list and the single-batch trace that opens over it. The table columns follow the
/// model's layout through `ApplyColumns`, which picks the named column resources by key.
/// </summary>
[EditionFeature(Feature.BatchRules)]
public sealed partial class BatchesPageView : UserControl
{
    /// <summary>
    /// The model whose events are subscribed. It is kept apart from `DataContext` because, once the
    /// context has changed, this is the only way to reach the old model and unsubscribe from it.
    /// </summary>
    private BatchesPageViewModel? attached;

    /// <summary>Whether the trace was open at the last notice, so only its edge acts.</summary>
    private bool wasTracing;

    /// <summary>
    /// The columns are resources under `Layer`, so they are looked up from there.
    /// </summary>
    private BrarivanTableColumn Column(string key) => (BrarivanTableColumn)Layer.FindResource(key)!;

    private BatchesPageViewModel? Model => DataContext as BatchesPageViewModel;

    public BatchesPageView()
    {
        InitializeComponent();
        // Runs on every context change, including a change to null, so subscriptions always follow
        // the current model.
        DataContextChanged += (_, _) => Attach();
    }

    // -----------------------------------------------------------------------
    // Model wiring
    // -----------------------------------------------------------------------

    private void Attach()
    {
        // The handlers are removed before `attached` is replaced. Otherwise the old model would
        // still call into this view, and attaching the same model again would run each handler
        // twice.
        if (attached is not null)
        {
            attached.LayoutChanged -= OnLayoutChanged;
            attached.PropertyChanged -= OnModelChanged;
        }

        attached = Model;
        if (attached is not null)
        {
            attached.LayoutChanged += OnLayoutChanged;
            attached.PropertyChanged += OnModelChanged;
        }

        // With a null model this returns early and leaves the existing columns in place.
        ApplyColumns();
    }

    private void OnLayoutChanged(object? sender, EventArgs e) => ApplyColumns();

    /// <summary>
    /// Opening a trace starts its page at the top; leaving it puts the keyboard back in the list's search.
    /// Only the edge of IsTracing acts, so repeated notices while a trace is open move nothing.
    /// </summary>
    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty property name means every property changed, so it is handled like an
        // `IsTracing` notice. Any other named property is ignored.
        if (e.PropertyName is not (nameof(BatchesPageViewModel.IsTracing) or null or "") || Model is not { } model)
        {
            return;
        }

        var tracing = model.IsTracing;
        if (tracing == wasTracing)
        {
            return;
        }

        wasTracing = tracing;
        // The new state is captured in `tracing`, and the action is posted at Loaded priority.
        // Scroll and focus then act after the shown or hidden content is ready, using the state
        // from the time of the notice.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (tracing)
            {
                // The default offset is zero on both axes, so a newly opened trace starts at its
                // top.
                TraceScroll.Scroller.Offset = default;
            }
            else
            {
                Search.FocusInput();
            }
        }, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    private void ApplyColumns()
    {
        var model = Model;
        if (model is null)
        {
            return;
        }

        // Six columns are always present: Product, Expires, TimeLeft, OnHand, Status and Actions.
        // Batch, Location and Value are added only when their flags are set, each in its fixed
        // place. For example, with only `ShowsBatchColumn` set, the result is Product, Batch,
        // Expires, TimeLeft, OnHand, Status, Actions, which is seven columns.
        var columns = new System.Collections.Generic.List<BrarivanTableColumn> { Column("ProductColumn") };
        if (model.ShowsBatchColumn)
        {
            columns.Add(Column("BatchColumn"));
        }

        columns.Add(Column("ExpiresColumn"));
        columns.Add(Column("TimeLeftColumn"));
        if (model.ShowsLocationColumn)
        {
            columns.Add(Column("LocationColumn"));
        }

        columns.Add(Column("OnHandColumn"));
        if (model.ShowsValueColumn)
        {
            columns.Add(Column("ValueColumn"));
        }

        columns.Add(Column("StatusColumn"));
        columns.Add(Column("ActionsColumn"));

        // When the same columns are already present in the same order, the table is left
        // untouched, so a repeated layout notice does not clear and refill it.
        if (ExpiryTable.Columns.SequenceEqual(columns))
        {
            return;
        }

        ExpiryTable.Columns.Clear();
        ExpiryTable.Columns.AddRange(columns);
    }

    // -----------------------------------------------------------------------
    // Keyboard
    // -----------------------------------------------------------------------

    private void OnPageKeyDown(object? sender, KeyEventArgs e)
    {
        var model = Model;
        if (model is null)
        {
            return;
        }

        // The find key moves focus to the search box only in the list view with no dialog open.
        // Otherwise the key is left unhandled for other handlers.
        if (model.PageKeys.Matches(SalesCommand.PageFind, e) &&
            !model.IsTracing &&
            !model.IsAnyDialogOpen)
        {
            e.Handled = true;
            Search.FocusInput();
            return;
        }

        // Escape leaves the trace.
        if (e.Key == Key.Escape &&
            e.KeyModifiers == KeyModifiers.None &&
            model.IsTracing)
        {
            // The key is marked handled before the close starts, so Escape does not also reach
            // outer handlers.
            e.Handled = true;
            Observe(model.CloseTraceAsync());
        }
    }

    private void OnSearchPropertyChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        // Clearing the field runs the search at once, so an emptied box never leaves a filtered list.
        if (change.Property == SearchField.TextProperty
            && string.IsNullOrEmpty(change.NewValue as string) && DataContext is BatchesPageViewModel
            { IsSearching: true } model)
        {
            // This acts only while a search is active. A null new value counts as empty. The
            // model's text is set to empty before searching, so the search runs with no filter.
            model.SearchText = string.Empty;
            Observe(model.SearchAsync());
        }
    }

    // -----------------------------------------------------------------------
    // Command wiring
    // -----------------------------------------------------------------------

    private void OnSearchCommitted(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.SearchAsync());
        }
    }

    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        // Invoking a row opens its trace. Items that are not expiry rows are ignored.
        if (Model is { } model && e.Item is ExpiryRowViewModel row)
        {
            Observe(model.TraceRowAsync(row));
        }
    }

    private void OnTraceRow(object? sender, RoutedEventArgs e)
    {
        // Buttons inside a row find their row through their own `DataContext`.
        if (Model is { } model && RowOf(sender) is { } row)
        {
            Observe(model.TraceRowAsync(row));
        }
    }

    private void OnWriteOffRow(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model && RowOf(sender) is { } row)
        {
            // Write-off is a synchronous call on the model, so there is no task to observe.
            model.WriteOff(row);
        }
    }

    /// <summary>
    /// Writes off the batch shown in the open trace, not a list row.
    /// </summary>
    private void OnWriteOffTrace(object? sender, RoutedEventArgs e) => Model?.WriteOffTrace();

    private void OnMovementsWhenClicked(object? sender, RoutedEventArgs e) => Model?.ToggleMovementOrder();

    private void OnBack(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            // Back and Escape both close through `CloseTraceAsync`. The focus return happens in
            // `OnModelChanged` when `IsTracing` turns false.
            Observe(model.CloseTraceAsync());
        }
    }

    private void OnOpenProducts(object? sender, RoutedEventArgs e) => Model?.OpenProducts();

    private void OnDismissDialog(object? sender, RoutedEventArgs e) => Model?.DismissDialog();

    // -----------------------------------------------------------------------
    // Expiry settings
    // -----------------------------------------------------------------------

    private void OnExpirySettingsClose(object? sender, RoutedEventArgs e) => Model?.DismissDialog();

    private void OnExpirySettingsSave(object? sender, RoutedEventArgs e)
    {
        // Nothing is saved when the model has no expiry settings open.
        if (Model?.ExpirySettings is { } settings)
        {
            Observe(settings.SaveAsync());
        }
    }

    private void OnUseShippedReasons(object? sender, RoutedEventArgs e) =>
        Model?.ExpirySettings?.UseShippedList();

    // -----------------------------------------------------------------------
    // Helpers
    // -----------------------------------------------------------------------

    private static ExpiryRowViewModel? RowOf(object? sender) =>
        (sender as Control)?.DataContext as ExpiryRowViewModel;

    /// <summary>
    /// The handlers return at once, and the started task is handed to `ViewTasks.Observe` instead
    /// of being awaited here.
    /// </summary>
    private static void Observe(Task running) => ViewTasks.Observe(running);
}
