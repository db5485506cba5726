using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Suppliers;
using TalroVia.Presentation.ViewModels;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace TalroVia.Presentation.Views;

public sealed partial class PurchaseOrdersPageView : UserControl
{
    /// <summary>
    /// Each cost column is kept with the index it had in the markup, so a hidden column can be put
    /// back where it was.
    /// </summary>
    private readonly System.Collections.Generic.List<(int Index, BrarivanTableColumn Column)> detailCost = [];
    private PurchaseOrdersPageViewModel? watched;
    private bool wasEditor;
    private bool wasSupplierOpen;

    public PurchaseOrdersPageView()
    {
        InitializeComponent();
        // The cost columns are remembered with their position so they can be shown and hidden.
        for (var i = 0; i < DetailTable.Columns.Count; i++)
            if (DetailTable.Columns[i].Classes.Contains("cost")) detailCost.Add((i, DetailTable.Columns[i]));

        // Tunnel lets the page see a key before the focused text box or grid can take it.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        // Bubble runs only after the children, so Escape reaches this handler only when nothing
        // below used it.
        AddHandler(KeyDownEvent, OnKeyDownBubbled, RoutingStrategies.Bubble);
        // LostFocus bubbles from each filter box up to the row, so one handler covers every value
        // box.
        FilterRow.AddHandler(LostFocusEvent, OnFilterLostFocus, RoutingStrategies.Bubble);
    }

    private PurchaseOrdersPageViewModel? Model => DataContext as PurchaseOrdersPageViewModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Unhook the previous model first, or its changes would keep driving this view.
        if (watched is not null)
        {
            watched.PropertyChanged -= OnModelChanged;
            watched.Approvals.Gate.PropertyChanged -= OnApprovalMoved;
        }
        watched = Model;
        if (watched is not null)
        {
            watched.PropertyChanged += OnModelChanged;
            watched.Approvals.Gate.PropertyChanged += OnApprovalMoved;
        }
        SyncColumns();
    }

    private ApprovalPromptView? approvalWindow;

    /// <summary>The approvals gate's prompt shows over the page, as the cash screen shows its own.</summary>
    private void OnApprovalMoved(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (Model?.Approvals.Gate.Prompt is { } prompt)
            (approvalWindow ??= (ApprovalPromptView)(ApprovalHost.Content = ApprovalPromptView.Kept())).Show(prompt);
        else
            approvalWindow?.Release();
    }

    private static void Observe(Task running)
        => ViewTasks.Observe(running, "/_/src/Presentation/Purchases/Orders/PurchaseOrdersPageView.axaml.cs");

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // This runs on every property change, but it is cheap because it only inserts or removes a
        // column whose presence disagrees with ShowsCost.
        SyncColumns();
        var model = Model;
        if (model is null) return;

        // Opening a document focuses the supplier box while no supplier is chosen,
        // otherwise the scan field of the line grid.
        if (model.IsEditor && !wasEditor)
            Dispatcher.UIThread.Post(() =>
            {
                // The check runs at Loaded time, after the editor surface has been laid out.
                if (model.Editor?.SelectedSupplier is null) Supplier.Focus();
                else Grid.FocusScan();
            }, DispatcherPriority.Loaded);
        // Focus is set only on the change into the editor, not on every property change while the
        // editor is open.
        wasEditor = model.IsEditor;

        // When the supplier editor closes, focus returns to the supplier box while no
        // supplier is chosen, otherwise to the product entry.
        if (wasSupplierOpen && !model.IsSupplierOpen && model.IsEditor)
            Dispatcher.UIThread.Post(() =>
            {
                if (model.Editor?.SelectedSupplier is null) Supplier.Focus();
                else EntryProduct.Box?.Focus();
            }, DispatcherPriority.Loaded);
        // As with wasEditor, only the change from open to closed moves focus.
        wasSupplierOpen = model.IsSupplierOpen;
    }

    /// <summary>The cost columns follow the model's choice to show costs.</summary>
    private void SyncColumns()
    {
        var model = Model;
        if (model is null) return;
        foreach (var (index, column) in detailCost)
        {
            var inGrid = DetailTable.Columns.Contains(column);
            if (model.ShowsCost && !inGrid)
                DetailTable.Columns.Insert(Math.Min(index, DetailTable.Columns.Count), column);
            else if (!model.ShowsCost && inGrid)
                DetailTable.Columns.Remove(column);
        }
    }

    private static bool IsBlocked(PurchaseOrdersPageViewModel model)
        => model.IsAnyDialogOpen || model.Approvals.Gate.IsOpen;

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        var model = Model;
        // While the approvals gate is open the page takes no key at all, not even in the share
        // dialog.
        if (model is null || model.Approvals.Gate.IsOpen) return;

        // The share dialog owns the keys: Enter confirms and nothing else takes a key.
        if (model.IsShareOpen)
        {
            // Enter on a focused button is left to that button, so Cancel or Print does not also
            // confirm.
            if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None && e.Source is not Button)
            {
                e.Handled = true;
                Observe(model.ConfirmShareAsync());
            }

            // Keys other than Enter are not marked handled, so they still reach the dialog's own
            // boxes.
            return;
        }

        // Nothing takes a key while the reason or leave dialog owns the question.
        if (IsBlocked(model)) return;

        // The save key saves the open draft.
        if (model is { IsEditor: true, Editor: { } saving }
            && model.PageKeys.Matches(SalesCommand.PageSave, e))
        {
            e.Handled = true;
            Observe(saving.SaveAsync());
            return;
        }

        // Only from the library: the new-order and search keys.
        if (model.IsList)
        {
            // Without write access the key is not handled and passes on to the focused control.
            if (model.PageKeys.Matches(SalesCommand.PageNew, e) && model.CanWrite)
            {
                e.Handled = true;
                model.BeginNew();
                return;
            }

            // While the list query has failed, the search box is not focused.
            if (model.PageKeys.Matches(SalesCommand.PageFind, e) && !model.IsListRefused)
            {
                e.Handled = true;
                ListBar.FocusSearch();
                return;
            }
        }

        // Enter alone filters while the filters are open, from a value box on the filter row.
        if (model.IsList && e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None
            && e.Source is TextBox box && FilterRow.IsVisible
            && box.GetVisualAncestors().Any(ancestor => ReferenceEquals(ancestor, FilterRow)))
        {
            // The ancestor test keeps Enter in the search box or other list boxes from running the
            // value filters.
            e.Handled = true;
            Observe(model.ApplyValueFiltersAsync());
        }
    }

    /// <summary>Escape leaves the document: the editor requests leaving, an order goes back to the list.</summary>
    private void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        // A child that used Escape, such as an open dropdown, keeps it.
        if (e.Handled || e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None) return;
        var model = Model;
        if (model is null || IsBlocked(model)) return;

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

    /// <summary>
    /// This handles the print layer's PointerPressed and Detached, so leaving the tree also
    /// dismisses.
    /// </summary>
    private void OnDismiss(object? sender, RoutedEventArgs e) => Model?.Dismiss();

    private void OnDismissClick(object? sender, RoutedEventArgs e) => Model?.Dismiss();

    private void OnPrintInstead(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) Observe(model.PrintInsteadAsync());
    }

    /// <summary>Picking a suggested phone number puts it in the phone box.</summary>
    private void OnSharePhoneChoice(object? sender, RoutedEventArgs e)
    {
        if (Model is not { } model) return;
        // The button's DataContext is the phone string from the item template.
        if ((sender as Control)?.DataContext is string phone) model.SharePhone = phone;
    }

    private void OnConfirmShare(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) Observe(model.ConfirmShareAsync());
    }

    private void OnReasonChosen(object? sender, ReasonChosenEventArgs e)
    {
        if (Model is { } model) Observe(model.ChooseReasonAsync(e.Reason));
    }

    private void OnSearchCommitted(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) Observe(model.ApplySearchAsync());
    }

    private void OnToggleFilters(object? sender, RoutedEventArgs e) => Model?.ToggleFilters();

    private void OnClearFilters(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) Observe(model.ClearFiltersAsync());
    }

    private void OnFilterLostFocus(object? sender, RoutedEventArgs e)
    {
        // Only text boxes apply filters on leaving. The combo boxes and the period picker are left
        // to their bindings.
        if (Model is { } model && e.Source is TextBox) Observe(model.ApplyValueFiltersAsync());
    }

    private void OnNew(object? sender, RoutedEventArgs e)
    {
        if (Model is { CanWrite: true } model) model.BeginNew();
    }

    private void OnNewDemand(object? sender, RoutedEventArgs e)
    {
        if (Model is { CanWrite: true } model) model.BeginNewDemand();
    }

    /// <summary>
    /// The text typed in the picker seeds the new supplier. It is null if the sender is not a
    /// PickerBox.
    /// </summary>
    private void OnNewSupplier(object? sender, EventArgs e)
        => Model?.Editor?.RequestAddSupplier((sender as PickerBox)?.ActionQuery);

    /// <summary>The cost control reveals the cost entry.</summary>
    private void OnAddCosts(object? sender, RoutedEventArgs e) => Model?.Editor?.AddCosts();

    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (Model is { } model && e.Item is PurchaseOrderListRowViewModel row) Observe(model.OpenAsync(row));
    }

    private void OnLeaveEditor(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) Observe(model.RequestLeaveAsync());
    }

    private void OnSaveDraft(object? sender, RoutedEventArgs e)
    {
        if (Model?.Editor is { } editor) Observe(editor.SaveAsync());
    }

    private void OnPrintDraft(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) Observe(model.PrintFromEditorAsync());
    }

    private void OnShareDraft(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) Observe(model.ShareFromEditorAsync());
    }

    private void OnApproveDraft(object? sender, RoutedEventArgs e)
    {
        if (Model?.Editor is { } editor) Observe(editor.ApproveAsync());
    }

    private void OnSendOrder(object? sender, RoutedEventArgs e)
    {
        if (Model?.Editor is { } editor) Observe(editor.SendAsync());
    }

    private void OnAddLow(object? sender, RoutedEventArgs e)
    {
        if (Model?.Editor is { } editor) Observe(editor.AddLowAsync());
    }

    /// <summary>Choosing from the list enters the line and moves on to its quantity.</summary>
    private void OnProductPicked(object? sender, ProductPickedEventArgs e)
    {
        if (Model?.Editor is not { } editor) return;
        editor.ChooseEntry(e.Pick, e.Text);
        // Loaded: the quantity box may only join the tree once the entry row is rebuilt.
        Dispatcher.UIThread.Post(FocusEntryQuantity, DispatcherPriority.Loaded);
    }

    // No focus request: the picker keeps the focus while the operator is typing.
    private void OnProductNotFound(object? sender, ProductNotFoundEventArgs e)
    {
        // The selection is cleared before the editor hears of the miss, so no stale pick remains.
        EntryProduct.ClearSelection();
        Model?.Editor?.EntryNotFound(e.Text);
    }

    private void FocusEntryQuantity()
    {
        // The quantity box is the TextBox inside the AffixBox template. If it is not built yet,
        // nothing is focused.
        var box = EntryQuantity.GetVisualDescendants().OfType<TextBox>().FirstOrDefault();
        if (box is null) return;
        // Tab navigation shows the keyboard focus, and SelectAll lets typing replace the current
        // quantity.
        box.Focus(NavigationMethod.Tab);
        box.SelectAll();
    }

    /// <summary>Enter in the quantity or cost box adds the line.</summary>
    private void OnEntryKey(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None) return;
        if (Model?.Editor is not { } editor) return;
        // Enter is marked handled before the add starts, so no other handler also reacts to it.
        e.Handled = true;
        Observe(AddEntryAsync(editor));
    }

    private void OnAddEntry(object? sender, RoutedEventArgs e)
    {
        if (Model?.Editor is { } editor) Observe(AddEntryAsync(editor));
    }

    private async Task AddEntryAsync(PurchaseOrderEditorViewModel editor)
    {
        // The first line the add asks to focus, if any.
        PurchaseOrderLineViewModel? firstOfRun = null;
        // Only the first request of the add is kept.
        void Note(object? _, PurchaseOrderLineViewModel line) => firstOfRun ??= line;
        editor.LineFocusRequested += Note;
        bool added;
        try { added = await editor.AddEntryAsync(); }
        finally { editor.LineFocusRequested -= Note; }
        // A refused add leaves the focus where it was.
        if (!added) return;
        // A line that asked for focus gets its quantity focused; otherwise the picker
        // takes the next product.
        EntryProduct.ClearSelection();
        // With 4 attempts left, FocusQuantity is tried at most five times, each on its own Loaded
        // post.
        if (firstOfRun is not null) FocusQuantitySoon(firstOfRun, 4);
        else Dispatcher.UIThread.Post(() => EntryProduct.Box?.Focus(), DispatcherPriority.Loaded);
    }

    /// <summary>The line's controls may not exist yet at the first Loaded post; the focus
    /// is asked again a few times before giving up.</summary>
    private void FocusQuantitySoon(PurchaseOrderLineViewModel line, int attemptsLeft)
        => Dispatcher.UIThread.Post(() =>
        {
            // FocusQuantity returns false while the line's controls do not exist yet. At 0
            // attempts left, a failure stops the retries.
            if (!Grid.FocusQuantity(line) && attemptsLeft > 0)
                FocusQuantitySoon(line, attemptsLeft - 1);
        }, DispatcherPriority.Loaded);

    private void OnRemoveEmptyLines(object? sender, RoutedEventArgs e)
    {
        Model?.Editor?.RemoveEmptyLines();
        Dispatcher.UIThread.Post(() => EntryProduct.Box?.Focus(), DispatcherPriority.Loaded);
    }

    /// <summary>The line grid hands the scan focus back to the product entry.</summary>
    private void OnGridScanFocusRequested(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        Dispatcher.UIThread.Post(() => EntryProduct.Box?.Focus(), DispatcherPriority.Loaded);
    }

    private void OnLineRemoved(object? sender, ProductLineEventArgs e)
    {
        Model?.Editor?.Remove(e.Row);
        // After a line is removed, the grid's scan field takes the focus.
        Grid.FocusScan();
    }

    private void OnBackToList(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) Observe(model.BackToListAsync());
    }

    private void OnEditInBulk(object? sender, RoutedEventArgs e) => Model?.EditInBulk();

    private void OnPrintOrder(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) Observe(model.PrintFromOrderAsync());
    }

    private void OnShareOrder(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) Observe(model.ShareFromOrderAsync());
    }

    private void OnReceive(object? sender, RoutedEventArgs e) => Model?.ReceiveTheRest();

    private void OnBeginClose(object? sender, RoutedEventArgs e) => Model?.BeginClose();

    private void OnBeginCancel(object? sender, RoutedEventArgs e) => Model?.BeginCancel();

    private void OnEditOrder(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) Observe(model.EditOrderAsync());
    }

    private void OnOpenDelivery(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model && (sender as Control)?.DataContext is PurchaseOrderDeliveryViewModel d)
            model.OpenDelivery(d);
    }
}
