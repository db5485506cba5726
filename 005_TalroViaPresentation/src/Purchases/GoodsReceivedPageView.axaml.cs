/*
 * Code-behind for a goods-received page that shows a list of receipts, a receipt editor and a
 * single document, with button, key and table events handed to the GoodsReceivedPageViewModel held
 * in DataContext. On each model property notification it re-syncs the optional table columns,
 * moves its focus-event subscriptions to the model's current editor, and reacts when the cost
 * prompt or supplier panel opens or closes. Focus moves are posted to the UI dispatcher at Loaded
 * priority so they run after layout, and focusing a grid line retries a few times. Asynchronous
 * model calls are passed to ViewTasks.Observe rather than awaited by the handlers.
 */
using System.ComponentModel;
using TalroVia.Presentation.Suppliers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Purchases;

public sealed partial class GoodsReceivedPageView : UserControl
{
    public GoodsReceivedPageView(GoodsReceivedPageViewModel model)
        : this() => DataContext = model;

    /// <summary>
    /// Null whenever DataContext is not this model type, which is why every handler checks it
    /// before acting.
    /// </summary>
    private GoodsReceivedPageViewModel? Model => DataContext as GoodsReceivedPageViewModel;

    /// <summary>
    /// The columns whose visibility is decided by the model, each with the position it
    /// held; <see cref="SyncColumns"/> takes them out of the table and puts them back.
    /// </summary>
    private readonly List<(int Position, BrarivanTableColumn Column)> listCost = [];
    /// <summary>
    /// The list's bill columns follow BillsExist, and the two document lists follow ShowsCost and
    /// DocumentHasExpiry, as paired in SyncColumns.
    /// </summary>
    private readonly List<(int Position, BrarivanTableColumn Column)> listBill = [];
    private readonly List<(int Position, BrarivanTableColumn Column)> documentCost = [];
    private readonly List<(int Position, BrarivanTableColumn Column)> documentExpiry = [];

    /// <summary>
    /// Records each column carrying the style class, in ascending index order. Indices are taken at
    /// the time of the call, so they describe the full layout only if no column has been removed
    /// yet.
    /// </summary>
    private static void Remember(BrarivanTable table, string marker, List<(int, BrarivanTableColumn)> into)
    {
        for (var n = 0; n < table.Columns.Count; n++)
            if (table.Columns[n].Classes.Contains(marker)) into.Add((n, table.Columns[n]));
    }

    /// <summary>
    /// Inserts or removes a column only when its presence differs from the wanted state, so
    /// repeated calls with the same flag change nothing.
    /// </summary>
    private static void Show(BrarivanTable table, List<(int Position, BrarivanTableColumn Column)> columns, bool shown)
    {
        foreach (var (position, column) in columns)
        {
            var present = table.Columns.Contains(column);
            // Math.Min clamps the remembered index when other hidden columns have shortened the
            // table; for example, a column remembered at 7 in a table now holding 5 columns is
            // appended at index 5.
            if (shown && !present) table.Columns.Insert(Math.Min(position, table.Columns.Count), column);
            else if (!shown && present) table.Columns.Remove(column);
        }
    }

    private GoodsReceivedPageViewModel? watched;
    /// <summary>
    /// The editor whose focus events are currently subscribed; WatchEditor keeps it in step with
    /// Model.Editor.
    /// </summary>
    private ReceiveGoodsEditorViewModel? watchedEditor;
    /// <summary>
    /// Last seen IsCostOpen and IsSupplierOpen, so OnModelChanged acts only when one of them
    /// actually flips, not on every notification.
    /// </summary>
    private bool costWasOpen;
    private bool supplierWasOpen;

    /// <summary>
    /// The first line the editor asked to focus since the last add; while none was asked
    /// for, an add returns the keyboard to the scan box.
    /// </summary>
    private ReceiptLineViewModel? firstOfRun;

    private static void Observe(Task running) => ViewTasks.Observe(running);

    /// <summary>
    /// Runs for any property name, so the column and editor checks repeat on every notification and
    /// must stay cheap and idempotent.
    /// </summary>
    private void OnModelChanged(object sender, PropertyChangedEventArgs e)
    {
        SyncColumns();
        WatchEditor();
        var model = Model;
        if (model is not null && model.IsCostOpen != costWasOpen)
        {
            costWasOpen = model.IsCostOpen;
            // When the cost prompt opens, its first choice is selected once layout has run.
            if (costWasOpen)
                Dispatcher.UIThread.Post(() => CostChoices.SelectedIndex = 0, DispatcherPriority.Loaded);
        }
        var panelModel = Model;
        if (panelModel is not null && panelModel.IsSupplierOpen != supplierWasOpen)
        {
            supplierWasOpen = panelModel.IsSupplierOpen;
            // When the supplier panel closes on the editor surface, the picker goes back to
            // showing its search, keeping the text that was typed.
            if (!supplierWasOpen && panelModel.IsEditor)
                Dispatcher.UIThread.Post(
                    () => SupplierPicker.ShowSearch(false, preserveText: true),
                    DispatcherPriority.Loaded);
        }
    }

    private void WatchEditor()
    {
        var editor = Model?.Editor;
        // Leaves subscriptions alone if the editor is unchanged; otherwise detaches from the old
        // editor first, so it can no longer move focus and no handler is attached twice.
        if (ReferenceEquals(editor, watchedEditor)) return;
        if (watchedEditor is not null)
        {
            watchedEditor.ScanFocusRequested -= OnScanFocusRequested;
            watchedEditor.LineFocusRequested -= OnLineFocusRequested;
            watchedEditor.LineBoxFocusRequested -= OnLineBoxFocusRequested;
        }
        watchedEditor = editor;
        if (watchedEditor is not null)
        {
            watchedEditor.ScanFocusRequested += OnScanFocusRequested;
            watchedEditor.LineFocusRequested += OnLineFocusRequested;
            watchedEditor.LineBoxFocusRequested += OnLineBoxFocusRequested;
        }
    }

    private void OnScanFocusRequested(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(() => LineGrid.FocusScan(), DispatcherPriority.Loaded);

    private void OnLineFocusRequested(object? sender, ReceiptLineViewModel line)
    {
        // Keeps only the first line requested since AddEntryAsync cleared the field; AddEntryAsync
        // reads it to decide whether focus should go back to the scan box.
        firstOfRun ??= line;
        // With attemptsLeft 4, the focus is tried at counts 4, 3, 2, 1 and 0: five posts in all,
        // the last of which stops even on failure.
        FocusQuantitySoon(line, attemptsLeft: 4);
    }

    private void OnLineBoxFocusRequested(object? sender, LineBoxFocusEventArgs e) =>
        FocusBoxSoon(e.Line, e.Box, attemptsLeft: 4);

    /// <summary>
    /// The layout may not have realised the row by the first attempt; retry up to four
    /// times, a layout pass apart, then stop.
    /// </summary>
    private void FocusBoxSoon(ReceiptLineViewModel line, LineBox box, int attemptsLeft) =>
        Dispatcher.UIThread.Post(() =>
        {
            if (LineGrid.FocusBox(line, box) || attemptsLeft <= 0) return;
            FocusBoxSoon(line, box, attemptsLeft - 1);
        }, DispatcherPriority.Loaded);

    private void FocusQuantitySoon(ReceiptLineViewModel line, int attemptsLeft) =>
        Dispatcher.UIThread.Post(() =>
        {
            // Same scheme as FocusBoxSoon: success or an exhausted count ends the chain, otherwise
            // another post follows after the next layout pass.
            if (LineGrid.FocusQuantity(line) || attemptsLeft <= 0) return;
            FocusQuantitySoon(line, attemptsLeft - 1);
        }, DispatcherPriority.Loaded);

    // --- Empty lines ---------------------------------------------------------

    private void OnRemoveEmptyLines(object sender, RoutedEventArgs e)
    {
        Model?.Editor?.RemoveEmptyLines();
        // Puts focus back on the button after removing lines, posted so that it runs after the
        // grid has re-laid out.
        Dispatcher.UIThread.Post(() => RemoveEmptyLines.Focus(), DispatcherPriority.Loaded);
    }

    private void SyncColumns()
    {
        var model = Model;
        if (model is null) return;

        // Columns the model hides are taken out, so they hold no room.
        Show(ListTable, listCost, model.ShowsCost);
        Show(ListTable, listBill, model.BillsExist);
        Show(DocumentTable, documentCost, model.ShowsCost);
        Show(DocumentTable, documentExpiry, model.DocumentHasExpiry);
    }

    // --- Keys ----------------------------------------------------------------

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        var model = Model;
        if (model is null) return;

        // While the cost prompt is open, plain Enter answers it; other keys skip the page
        // shortcuts but are left unhandled, so they still reach the focused control.
        if (model.IsCostOpen)
        {
            if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
            {
                e.Handled = true;
                Observe(model.Editor.AnswerCostAsync());
            }
            return;
        }
        if (model.IsAnyDialogOpen) return;

        // Shortcuts are tried in this order and the first match handles the key; save and scan-box
        // focus apply only on the editor, begin and search only on the list.
        if (model.PageKeys.Matches(SalesCommand.SaveSale, e) && model.IsEditor && model.Editor is { } saving)
        {
            e.Handled = true;
            Observe(saving.SaveAsync());
            return;
        }

        // Returns the keyboard to the scan box.
        if (model.PageKeys.Matches(SalesCommand.FirstSale, e) && model.IsEditor)
        {
            e.Handled = true;
            LineGrid.FocusScan();
            return;
        }

        if (model.PageKeys.Matches(SalesCommand.BeginSale, e) && model.IsList && model.CanReceive)
        {
            e.Handled = true;
            BeginNew(model);
            return;
        }

        if (model.PageKeys.Matches(SalesCommand.FocusSearch, e) && model.IsList)
        {
            e.Handled = true;
            ListBar.FocusSearch();
        }
    }

    private void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        // Escape is offered to the model only if nothing earlier handled it; Handled takes
        // Escape's result, so an Escape the model doesn't use keeps bubbling.
        if (!e.Handled && e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None && Model is { } model)
            e.Handled = model.Escape();
    }

    // --- List surface --------------------------------------------------------

    private void BeginNew(GoodsReceivedPageViewModel model) => Observe(BeginNewAsync(model));

    private async Task BeginNewAsync(GoodsReceivedPageViewModel model)
    {
        // The focus move is posted only after the model has finished beginning the receipt.
        var editor = await model.BeginNewAsync();
        Dispatcher.UIThread.Post(() =>
        {
            // A new receipt starts on the scan box.
            LineGrid.FocusScan();
        }, DispatcherPriority.Loaded);
    }

    private void OnDismiss(object? sender, RoutedEventArgs e) =>
        Model?.Escape();

    /// <summary>
    /// Asks the editor to add a supplier, passing on the text typed into the picker.
    /// </summary>
    private void OnNewSupplier(object? sender, EventArgs e) =>
        Model?.Editor?.RequestAddSupplier((sender as PickerBox)?.ActionQuery);

    private void OnSearchCommitted(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null) Observe(model.CommitSearchAsync());
    }


    private void OnToggleFilters(object? sender, RoutedEventArgs e) =>
        Model?.ToggleFilters();

    private void OnClearFilters(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null) Observe(model.ClearFiltersAsync());
    }

    private void OnReceive(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        // The button checks CanReceive just as the BeginSale key path does.
        if (model is not null && model.CanReceive) BeginNew(model);
    }

    private void OnReceiveFromOrder(object? sender, RoutedEventArgs e) =>
        Model?.ReceiveFromOrder();

    private void OnTileInvoked(object? sender, SummaryTileInvokedEventArgs e)
    {
        var model = Model;
        if (model is not null) Observe(model.InvokeTileAsync(e.Key));
    }

    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        var model = Model;
        if (model is not null && e.Item is GoodsReceivedRowViewModel row)
            Observe(model.OpenDocumentAsync(row.Uid));
    }

    // --- Editor surface ------------------------------------------------------

    private void OnLeaveEditor(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null) Observe(model.LeaveEditorAsync());
    }

    private void OnFillOrder(object? sender, RoutedEventArgs e)
    {
        var editor = Model?.Editor;
        if (editor is not null) Observe(editor.FillFromOrderAsync());
    }

    private void OnProductPicked(object? sender, ProductPickedEventArgs e)
    {
        var editor = Model?.Editor;
        if (editor is null) return;
        editor.ChooseEntry(e.Pick);
        // In step-through mode a pick only moves focus to the quantity box; otherwise the entry is
        // added at once.
        if (editor.StepsThroughLine)
        {
            Dispatcher.UIThread.Post(() => FocusEntryBox(EntryQuantity), DispatcherPriority.Loaded);
            return;
        }
        Observe(AddEntryAsync(editor));
    }

    private void OnProductNotFound(object? sender, ProductNotFoundEventArgs e)
    {
        // The picker's selection is cleared before the editor is told which text found nothing.
        EntryProduct.ClearSelection();
        Model?.Editor?.EntryNotFound(e.Text);
    }

    private void OnEntryKey(object? sender, KeyEventArgs e)
    {
        // Only plain Enter is taken; every other key passes through unhandled.
        if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None || Model?.Editor is not { } editor) return;
        e.Handled = true;
        // Enter in the quantity box moves on to the cost box when it is shown.
        if (ReferenceEquals(sender, EntryQuantity) && editor.EntryShowsCost)
        {
            FocusEntryBox(EntryCost);
            return;
        }
        Observe(AddEntryAsync(editor));
    }

    private void OnAddEntry(object? sender, RoutedEventArgs e)
    {
        var editor = Model?.Editor;
        if (editor is not null) Observe(AddEntryAsync(editor));
    }

    private async Task AddEntryAsync(ReceiveGoodsEditorViewModel editor)
    {
        // Cleared before the await so that line focus requests raised during the add are recorded.
        // If the add returns false, nothing else changes.
        firstOfRun = null;
        if (!await editor.AddEntryAsync()) return;
        EntryProduct.ClearSelection();
        // With no line requested, focus returns to the scan box; otherwise the focus already
        // posted by OnLineFocusRequested stands.
        if (firstOfRun is null)
            Dispatcher.UIThread.Post(() => LineGrid.FocusScan(), DispatcherPriority.Loaded);
    }

    private void OnGridScanFocusRequested(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        Dispatcher.UIThread.Post(() => LineGrid.FocusScan(), DispatcherPriority.Loaded);
    }

    private void OnDevicesRequested(object? sender, ProductLineEventArgs e)
    {
        var editor = Model?.Editor;
        if (editor is not null && e.Row is ReceiptLineViewModel line) editor.BeginDevices(line);
    }

    private void OnLineRemoved(object? sender, ProductLineEventArgs e)
    {
        var editor = Model?.Editor;
        if (editor is null || e.Row is not ReceiptLineViewModel line) return;
        editor.RemoveLine(line);
    }

    private void OnScanChoice(object? sender, RoutedEventArgs e)
    {
        var editor = Model?.Editor;
        // Acts only for a picker option whose Key is a Guid; any other sender or key is ignored.
        if (editor is not null && (sender as Control)?.DataContext is PickerOption { Key: Guid criterionId })
            Observe(editor.ChooseScanAsync(criterionId));
    }

    private void OnAddSerials(object? sender, RoutedEventArgs e) =>
        Model?.Editor?.OpenSerials();

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        var editor = Model?.Editor;
        if (editor is not null) Observe(editor.SaveAsync());
    }

    private void OnSaveBill(object? sender, RoutedEventArgs e)
    {
        var editor = Model?.Editor;
        // Same save path as OnSave, with asBill set to true.
        if (editor is not null) Observe(editor.SaveAsync(asBill: true));
    }

    /// <summary>
    /// Back on the cost prompt goes through Escape, the same route as the Escape key.
    /// </summary>
    private void OnCostBack(object? sender, RoutedEventArgs e) =>
        Model?.Escape();

    private void OnCostKeep(object? sender, RoutedEventArgs e)
    {
        var editor = Model?.Editor;
        if (editor is not null) Observe(editor.AnswerCostAsync());
    }

    // --- Document surface ----------------------------------------------------

    private void OnBackToList(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null) Observe(model.BackToListAsync());
    }

    private void OnEnterBill(object? sender, RoutedEventArgs e) =>
        Model?.EnterBill();

    private void OnEditInBulk(object? sender, RoutedEventArgs e) =>
        Model?.EditInBulk();

    private void OnOpenOrder(object? sender, RoutedEventArgs e) =>
        Model?.OpenOrder();

    private void OnOpenBill(object? sender, RoutedEventArgs e) =>
        Model?.OpenBill();

    private void OnOpenRowBill(object? sender, RoutedEventArgs e)
    {
        if (Model is not { } model) return;
        // The bill opened is the one for the row whose DataContext the sender carries; other
        // senders do nothing.
        if ((sender as Control)?.DataContext is GoodsReceivedRowViewModel row) model.OpenBill(row);
    }

    /// <summary>
    /// Marks the tap handled so that handlers further up which ignore handled events, such as the
    /// row's, don't act on the same tap.
    /// </summary>
    private void OnOpenRowBillTapped(object? sender, TappedEventArgs e) =>
        e.Handled = true;

    private void OnBeginVoid(object? sender, RoutedEventArgs e) =>
        Model?.BeginVoid();
}
