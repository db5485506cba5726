using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Purchases;

namespace TalroVia.Presentation.Views;

/// <summary>
/// A supplier's payments together: the list, the payment form and one payment's detail.
/// </summary>
[EditionFeature(Feature.Procurement)]
public sealed partial class SupplierPaymentsPageView : UserControl
{
    private SupplierPaymentsPageViewModel? watched;
    /// <summary>Whether the payment form was open at the last change, so the cursor moves only when it opens.</summary>
    private bool payWasOpen;

    public SupplierPaymentsPageView()
    {
        InitializeComponent();
        // Tunnel runs before the focused control sees the key, so shortcuts and Enter still work
        // while a text field has focus.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        // Esc is left to bubble so an inner control (an open drop-down, say) can close on it
        // first.
        AddHandler(KeyDownEvent, OnKeyDownBubbled, RoutingStrategies.Bubble);
    }

    private SupplierPaymentsPageViewModel? Model => DataContext as SupplierPaymentsPageViewModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Unhooks the previous model so its events stop reaching this view and handlers do not
        // stack when the context changes again.
        if (watched is not null)
        {
            watched.PropertyChanged -= OnModelChanged;
            watched.Pay.PropertyChanged -= OnModelChanged;
            watched.Detail.PropertyChanged -= OnModelChanged;
            watched.FindFocusRequested -= OnFindFocusRequested;
        }
        watched = Model;
        if (watched is not null)
        {
            watched.PropertyChanged += OnModelChanged;
            watched.Pay.PropertyChanged += OnModelChanged;
            watched.Detail.PropertyChanged += OnModelChanged;
            watched.FindFocusRequested += OnFindFocusRequested;
        }
    }

    /// <summary>Catches a failure from a fire-and-forget command before it dies in the task.</summary>
    private static void Observe(System.Threading.Tasks.Task running) => ViewTasks.Observe(running);

    /// <summary>
    /// Puts the cursor where someone came to type when the payment form opens.
    /// </summary>
    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        if (model.Pay.IsOpen && !payWasOpen)
        {
            // The amount is what they came to change when the supplier is already known; choosing comes first otherwise.
            Dispatcher.UIThread.Post(
                () => FocusInside(model.Pay.SupplierUid == System.Guid.Empty ? SupplierBox : PayAmount),
                DispatcherPriority.Loaded);
        }
        // Updated on every change from the page, the form or the detail, so focus moves only on
        // the closed-to-open step.
        payWasOpen = model.Pay.IsOpen;
    }

    /// <summary>Puts the cursor in the control (or the field inside it) and selects the field's text.</summary>
    private static void FocusInside(Control control)
    {
        // Composite controls such as a supplier picker hold their text field inside them; with
        // none, the control itself takes focus.
        var field = control.GetVisualDescendants().OfType<TextBox>().FirstOrDefault();
        if (field is not null) { field.Focus(); field.SelectAll(); }
        else control.Focus();
    }

    /// <summary>Find asked for while a form was open or the detail was showing — onto the list's own search.</summary>
    private void OnFindFocusRequested(object? sender, System.EventArgs e) =>
        Dispatcher.UIThread.Post(() => ListBar.FocusSearch(), DispatcherPriority.Loaded);

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        // When the conditions fail the key is not marked handled and carries on to the focused
        // control.
        if (model.PageKeys.Matches(SalesCommand.PageFind, e)
            && model.IsList && !model.IsAnyDialogOpen && model.ShowsList)
        { e.Handled = true; ListBar.FocusSearch(); return; }
        if (model.PageKeys.Matches(SalesCommand.PageNew, e)
            && model is { IsList: true, CanPay: true, IsAnyDialogOpen: false })
        { e.Handled = true; Observe(model.BeginPayAsync()); return; }
        // Enter (no modifier) records the open form, unless the focused control takes the key itself.
        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None && model.Pay.IsOpen && !BelongsToFocus(e))
        { e.Handled = true; Observe(model.Pay.SubmitAsync()); }
    }

    /// <summary>Whether the key belongs to the focused control — a button, an open choice, a drop-down or a tick box settles its own Enter.</summary>
    private static bool BelongsToFocus(KeyEventArgs e)
    {
        // A source that is not a visual counts as not owning the key, so Enter submits.
        if (e.Source is not Avalonia.Visual source) return false;
        return source.FindAncestorOfType<Button>(includeSelf: true) is not null
            || source.FindAncestorOfType<PickerBox>(includeSelf: true) is { IsOpen: true }
            || OpenDropDown.Owns(source)
            || source.FindAncestorOfType<CheckBox>(includeSelf: true) is not null;
    }

    /// <summary>Esc unwinds one level, the inner one first.</summary>
    private void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        // An Esc already handled (an inner control closing) does not also unwind the page; it is
        // marked handled only when the model unwound something, so otherwise it keeps bubbling.
        if (!e.Handled && e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None && Model is { } model
            && model.Escape())
            e.Handled = true;
    }

    private void OnDismiss(object? sender, RoutedEventArgs e) => Model?.Escape();

    private void OnSearchCommitted(object? sender, RoutedEventArgs e)
    { if (Model is { } model) Observe(model.SearchAsync()); }

    private void OnToggleFilters(object? sender, RoutedEventArgs e) => Model?.ToggleFilters();

    private void OnClearFilters(object? sender, RoutedEventArgs e)
    { if (Model is { } model) Observe(model.ClearFiltersAsync()); }

    /// <summary>
    /// Rechecks CanPay as the shortcut does, since the button may still be clicked while paying is
    /// not allowed.
    /// </summary>
    private void OnPayButton(object? sender, RoutedEventArgs e)
    { if (Model is { CanPay: true } model) Observe(model.BeginPayAsync()); }

    /// <summary>
    /// Items that are not payment rows are ignored.
    /// </summary>
    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    { if (Model is { } model && e.Item is SupplierPaymentListRowViewModel row) Observe(model.OpenPaymentAsync(row.Uid)); }

    private void OnPayAll(object? sender, RoutedEventArgs e) => Model?.Pay.PayAll();

    private void OnPayDue(object? sender, RoutedEventArgs e) => Model?.Pay.PayDue();

    private void OnToggleBills(object? sender, RoutedEventArgs e) => Model?.Pay.ToggleChoosingBills();

    private void OnPayCancel(object? sender, RoutedEventArgs e) => Model?.Pay.Cancel();

    private void OnPaySubmit(object? sender, RoutedEventArgs e) { if (Model is { } model) Observe(model.Pay.SubmitAsync()); }

    private void OnDetailBack(object? sender, RoutedEventArgs e) => Model?.Detail.Close();

    private void OnPrintVoucher(object? sender, RoutedEventArgs e)
    { if (Model is { } model) Observe(model.Detail.PrintAsync()); }

    private void OnBeginVoid(object? sender, RoutedEventArgs e) => Model?.Detail.BeginVoid();

    private void OnOpenSupplier(object? sender, RoutedEventArgs e) => Model?.Detail.OpenSupplier();

    private void OnOpenBill(object? sender, RoutedEventArgs e)
    {
        // The bill comes from the clicked control's own row context; a sender without one does
        // nothing.
        if (Model is { } model && (sender as Control)?.DataContext is PaymentBillRowViewModel bill)
            model.Detail.OpenBill(bill.BillUid);
    }
}
