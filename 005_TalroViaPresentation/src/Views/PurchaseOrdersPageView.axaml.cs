/*
 * Code-behind for a purchase orders page. It forwards clicks, key presses, picker events and table
 * row invocations to the view model in DataContext, and passes any asynchronous work to
 * ViewTasks.Observe instead of awaiting it. On each view model property change it shows or hides
 * the cost columns in the detail table and moves focus when the editor opens or the supplier
 * dialog closes. Focus moves are posted to the UI dispatcher at Loaded priority so they run after
 * layout has caught up. Adding an entry subscribes to the editor's LineFocusRequested for the
 * length of the call to learn which new line should receive focus.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class PurchaseOrdersPageView : UserControl
{
    /// <summary>
    /// Cost columns that SyncColumns removes or puts back according to ShowsCost, each paired with
    /// the index it returns to when re-inserted.
    /// </summary>
    private readonly List<(int Position, BrarivanTableColumn Column)> detailCost = new();
    private PurchaseOrdersPageViewModel? watched;
    /// <summary>
    /// IsEditor as seen at the previous property change, so a switch into editor mode can be
    /// detected.
    /// </summary>
    private bool wasEditor;
    /// <summary>
    /// IsSupplierOpen as seen at the previous property change, so the moment the supplier dialog
    /// closes can be detected.
    /// </summary>
    private bool wasSupplierOpen;

    public PurchaseOrdersPageView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when DataContext is missing or of another type; every handler checks it and then does
    /// nothing.
    /// </summary>
    private PurchaseOrdersPageViewModel? Model => DataContext as PurchaseOrdersPageViewModel;

    /// <summary>
    /// Starts the task without awaiting it, so event handlers stay synchronous.
    /// </summary>
    private static void Observe(Task running) => ViewTasks.Observe(running);

    /// <summary>
    /// Runs for every property change, whichever property it was.
    /// </summary>
    private void OnModelChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Called before the model check, but it returns early by itself when there is no model.
        SyncColumns();

        if (Model is not { } model)
        {
            return;
        }

        // Focus moves only on the false-to-true change of IsEditor, so later property changes
        // during editing do not pull focus back to the first control.
        if (model.IsEditor && !wasEditor)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() => FocusFirst(FirstFocus(this)), Avalonia.Threading.DispatcherPriority.Loaded);
        }

        wasEditor = model.IsEditor;

        // When the supplier dialog closes while the editor is still showing, the supplier picker's
        // selection is cleared after layout.
        if (wasSupplierOpen && !model.IsSupplierOpen && model.IsEditor)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() => Supplier.ClearSelection(), Avalonia.Threading.DispatcherPriority.Loaded);
        }

        wasSupplierOpen = model.IsSupplierOpen;
    }

    private void SyncColumns()
    {
        if (Model is not { } model)
        {
            return;
        }

        // The Contains check makes each pass repeatable: a column is inserted only if absent and
        // removed only if present.
        foreach (var (position, column) in detailCost)
        {
            var present = DetailTable.Columns.Contains(column);

            if (model.ShowsCost && !present)
            {
                // Math.Min keeps the index in range: a column stored at position 5 goes in at
                // index 3 when only 3 columns are present, which appends it.
                DetailTable.Columns.Insert(Math.Min(position, DetailTable.Columns.Count), column);
            }
            else if (!model.ShowsCost && present)
            {
                DetailTable.Columns.Remove(column);
            }
        }
    }

    /// <summary>
    /// While a dialog or the approval gate is open, Escape is left to them instead of navigating
    /// the page.
    /// </summary>
    private static bool IsBlocked(PurchaseOrdersPageViewModel model) => model.IsAnyDialogOpen || model.Approvals.Gate.IsOpen;

    private void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        // Only a plain Escape that no other control has already handled is acted on.
        if (e.Handled || e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None || Model is not { } model || IsBlocked(model))
        {
            return;
        }

        // Editor mode takes precedence over order view; in the list, Escape stays unhandled and
        // keeps bubbling.
        if (model.IsEditor)
        {
            e.Handled = true;
            Observe(model.RequestLeaveAsync());
        }
        else if (model.IsOrder)
        {
            e.Handled = true;
            Observe(model.BackToListAsync());
        }
    }

    private void OnDismiss(object? sender, RoutedEventArgs e) => Model?.Dismiss();

    private void OnDismissClick(object? sender, RoutedEventArgs e) => Model?.Dismiss();

    private void OnPrintInstead(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.PrintInsteadAsync());
        }
    }

    private void OnSharePhoneChoice(object? sender, RoutedEventArgs e)
    {
        // The chosen phone number is the string bound as the clicked control's DataContext.
        if (Model is { } model && (sender as Control)?.DataContext is string phone)
        {
            model.SharePhone = phone;
        }
    }

    private void OnConfirmShare(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.ConfirmShareAsync());
        }
    }

    private void OnReasonChosen(object? sender, ReasonChosenEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.ChooseReasonAsync(e.Reason));
        }
    }

    private void OnSearchCommitted(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.ApplySearchAsync());
        }
    }

    private void OnToggleFilters(object? sender, RoutedEventArgs e) => Model?.ToggleFilters();

    private void OnClearFilters(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.ClearFiltersAsync());
        }
    }

    private void OnNew(object? sender, RoutedEventArgs e)
    {
        // The CanWrite pattern makes the button do nothing for a model that cannot write.
        if (Model is { CanWrite: true } model)
        {
            model.BeginNew();
        }
    }

    private void OnNewDemand(object? sender, RoutedEventArgs e)
    {
        if (Model is { CanWrite: true } demand)
        {
            demand.BeginNewDemand();
        }
    }

    private void OnNewSupplier(object? sender, EventArgs e)
    {
        // Passes the picker's ActionQuery, or null when the sender is not a PickerBox.
        Model?.Editor?.RequestAddSupplier((sender as PickerBox)?.ActionQuery);
    }

    private void OnAddCosts(object? sender, RoutedEventArgs e)
    {
        Model?.Editor?.AddCosts();
    }

    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (Model is { } model && e.Item is PurchaseOrderListRowViewModel open)
        {
            Observe(model.OpenAsync(open));
        }
    }

    private void OnLeaveEditor(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.RequestLeaveAsync());
        }
    }

    private void OnSaveDraft(object? sender, RoutedEventArgs e)
    {
        if (Model?.Editor is { } editor)
        {
            Observe(editor.SaveAsync());
        }
    }

    private void OnPrintDraft(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.PrintFromEditorAsync());
        }
    }

    private void OnShareDraft(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.ShareFromEditorAsync());
        }
    }

    private void OnApproveDraft(object? sender, RoutedEventArgs e)
    {
        if (Model?.Editor is { } editor)
        {
            Observe(editor.ApproveAsync());
        }
    }

    private void OnSendOrder(object? sender, RoutedEventArgs e)
    {
        if (Model?.Editor is { } editor)
        {
            Observe(editor.SendAsync());
        }
    }

    private void OnAddLow(object? sender, RoutedEventArgs e)
    {
        if (Model?.Editor is { } editor)
        {
            Observe(editor.AddLowAsync());
        }
    }

    private void OnProductPicked(object? sender, ProductPickedEventArgs e)
    {
        if (Model?.Editor is { } editor)
        {
            editor.ChooseEntry(e.Pick);
            // After the pick is applied, focus moves to the quantity field once layout has run.
            Avalonia.Threading.Dispatcher.UIThread.Post(FocusEntryQuantity, Avalonia.Threading.DispatcherPriority.Loaded);
        }
    }

    private void OnProductNotFound(object? sender, ProductNotFoundEventArgs e)
    {
        // The picker is cleared before the unmatched text is handed to the editor.
        EntryProduct.ClearSelection();
        Model?.Editor?.EntryNotFound(e.Text);
    }

    private void OnEntryKey(object? sender, KeyEventArgs e)
    {
        // A plain Enter adds the entry and is marked handled so no other control also reacts to
        // it.
        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None && Model?.Editor is { } editor)
        {
            e.Handled = true;
            Observe(AddEntryAsync(editor));
        }
    }

    private void OnAddEntry(object? sender, RoutedEventArgs e)
    {
        if (Model?.Editor is { } editor)
        {
            Observe(AddEntryAsync(editor));
        }
    }

    private async Task AddEntryAsync(PurchaseOrderEditorViewModel editor)
    {
        PurchaseOrderLineViewModel? firstOfRun = null;
        // The ??= keeps only the first line the editor asks to focus during this add; later
        // requests are ignored.
        EventHandler<PurchaseOrderLineViewModel> capture = (_, line) => firstOfRun ??= line;
        editor.LineFocusRequested += capture;

        bool added;

        try
        {
            added = await editor.AddEntryAsync();
        }
        finally
        {
            // The finally unsubscribes even when AddEntryAsync throws, so handlers do not pile up
            // across adds; the exception still reaches Observe.
            editor.LineFocusRequested -= capture;
        }

        // When nothing was added, the picker and focus stay as they were.
        if (added)
        {
            EntryProduct.ClearSelection();

            if (firstOfRun is not null)
            {
                // A requested line gets its quantity focused; otherwise focus returns to the
                // product picker for the next entry.
                FocusQuantitySoon(firstOfRun, 4);
            }
            else
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() => EntryProduct.Focus(), Avalonia.Threading.DispatcherPriority.Loaded);
            }
        }
    }

    /// <summary>
    /// Each attempt is posted at Loaded priority, and a failed Grid.FocusQuantity reposts with one
    /// fewer attempt; starting from 4 this tries at most five times before giving up silently.
    /// </summary>
    private void FocusQuantitySoon(PurchaseOrderLineViewModel line, int attemptsLeft)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (!Grid.FocusQuantity(line) && attemptsLeft > 0)
            {
                FocusQuantitySoon(line, attemptsLeft - 1);
            }
        }, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    private void OnRemoveEmptyLines(object? sender, RoutedEventArgs e)
    {
        Model?.Editor?.RemoveEmptyLines();
        // Focus goes back to the product picker once layout reflects the removed lines.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => EntryProduct.Focus(), Avalonia.Threading.DispatcherPriority.Loaded);
    }

    private void OnGridScanFocusRequested(object? sender, RoutedEventArgs e)
    {
        // Marked handled so the request goes no further up the tree before focus moves to the
        // product picker.
        e.Handled = true;
        Avalonia.Threading.Dispatcher.UIThread.Post(() => EntryProduct.Focus(), Avalonia.Threading.DispatcherPriority.Loaded);
    }

    private void OnLineRemoved(object? sender, ProductLineEventArgs e)
    {
        Model?.Editor?.Remove(e.Row);
        // After the row is removed, focus moves to the grid's scan field.
        Grid.FocusScan();
    }

    private void OnBackToList(object? sender, RoutedEventArgs e)
    {
        if (Model is { } orderModel)
        {
            Observe(orderModel.BackToListAsync());
        }
    }

    private void OnEditInBulk(object? sender, RoutedEventArgs e) => Model?.EditInBulk();

    private void OnPrintOrder(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.PrintFromOrderAsync());
        }
    }

    private void OnShareOrder(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.ShareFromOrderAsync());
        }
    }

    private void OnReceive(object? sender, RoutedEventArgs e) => Model?.ReceiveTheRest();

    private void OnBeginClose(object? sender, RoutedEventArgs e) => Model?.BeginClose();

    private void OnBeginCancel(object? sender, RoutedEventArgs e) => Model?.BeginCancel();

    private void OnEditOrder(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.EditOrderAsync());
        }
    }

    private void OnOpenDelivery(object? sender, RoutedEventArgs e)
    {
        if (Model is not { } model)
        {
            return;
        }

        // The delivery comes from the clicked control's DataContext; clicks from controls bound to
        // anything else are ignored.
        if (sender is Control { DataContext: PurchaseOrderDeliveryViewModel delivery })
        {
            model.OpenDelivery(delivery);
        }
    }
}
