/*
 * Wires the supplier payments page's keys, buttons and row clicks to the page view model, which it
 * reads from DataContext. Handlers that need the model do nothing when none is set. Async work is
 * handed to Observe and not awaited, so handlers stay void. A model-change handler notices when
 * the pay card opens and moves focus into it. Preview key handling claims the find, pay and enter
 * shortcuts before focused controls see them, while an unhandled escape reaches the model last,
 * after bubbling.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.ComponentModel;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>The supplier-payment ledger page: search, filters, the payments list, the payment
/// detail and the card that records a new payment.</summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.PurchaseDocuments)]
public sealed partial class SupplierPaymentsPageView : UserControl
{
    private static void Observe(System.Threading.Tasks.Task running) =>
        ViewTasks.Observe(running);

    private SupplierPaymentsPageViewModel? Model => DataContext as SupplierPaymentsPageViewModel;

    private SupplierPaymentsPageViewModel? watched;

    private static System.Action<object>? deferredAction;

    // whether the pay card was open at the last model change
    private bool payWasOpen;

    /// <summary>
    /// Focus moves only on the change from closed to open, not on every later property change while
    /// the card stays open. Posting at Loaded priority runs it once the card's controls have
    /// loaded. With a supplier already chosen (SupplierUid not Guid.Empty) the amount box gets
    /// focus; otherwise the supplier box does.
    /// </summary>
    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (Model is not { } model) return;
        if (model.Pay.IsOpen && !payWasOpen)
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => FocusInside(model.Pay.SupplierUid != System.Guid.Empty ? PayAmount : (Control)SupplierBox),
                Avalonia.Threading.DispatcherPriority.Loaded);
        // Recorded after the check, so the next change compares against the current state.
        payWasOpen = model.Pay.IsOpen;
    }

    private void OnFindFocusRequested(object? sender, System.EventArgs e) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() => ListBar.FocusSearch(), Avalonia.Threading.DispatcherPriority.Loaded);

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (Model is null) return;
        // Find only applies while the list is shown and no dialog is open, so search focus is not
        // pulled out from under a dialog.
        if (Model.PageKeys.Matches(SalesCommand.PageFind, e) && Model.IsList && !Model.IsAnyDialogOpen && Model.ShowsList)
        {
            // Marking the key handled here keeps it from reaching the focused control.
            e.Handled = true;
            ListBar.FocusSearch();
            return;
        }
        // The checks run in order, and each matched shortcut returns, so one key press triggers at
        // most one action.
        if (Model.PageKeys.Matches(SalesCommand.PayDocument, e) && Model is { IsList: true, CanPay: true, IsAnyDialogOpen: false } vm)
        {
            e.Handled = true;
            Observe(vm.BeginPayAsync());
            return;
        }
        // enter submits the open pay card unless the focused element handles it itself
        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None && Model.Pay.IsOpen && !BelongsToFocus(e))
        {
            e.Handled = true;
            Observe(Model.Pay.SubmitAsync());
        }
    }

    // an unhandled esc goes to the model, which closes what is open
    private void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        // Escape's result sets Handled, so an esc that the model does not act on is left
        // unhandled.
        if (!e.Handled && e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None &&
            Model is { } model)
            e.Handled = model.Escape();
    }

    private void OnDismiss(object? sender, RoutedEventArgs e) => Model?.Escape();
    private void OnSearchCommitted(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) Observe(model.SearchAsync());
    }

    private void OnToggleFilters(object? sender, RoutedEventArgs e) => Model?.ToggleFilters();
    private void OnClearFilters(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) Observe(model.ClearFiltersAsync());
    }
    private void OnPayButton(object? sender, RoutedEventArgs e)
    {
        if (Model is { CanPay: true } model) Observe(model.BeginPayAsync());
    }
    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        // Invoked items that are not payment rows are ignored.
        if (Model is { } model && e.Item is SupplierPaymentListRowViewModel p) Observe(model.OpenPaymentAsync(p.Uid));
    }
    private void OnPayAll(object? sender, RoutedEventArgs e) => Model?.Pay.PayAll();
    private void OnPayDue(object? sender, RoutedEventArgs e) => Model?.Pay.PayDue();
    private void OnToggleBills(object? sender, RoutedEventArgs e) => Model?.Pay.ToggleChoosingBills();
    private void OnPayCancel(object? sender, RoutedEventArgs e) => Model?.Pay.Cancel();
    private void OnPaySubmit(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) Observe(model.Pay.SubmitAsync());
    }
    private void OnDetailBack(object? sender, RoutedEventArgs e) => Model?.Detail.Close();
    private void OnPrintVoucher(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) Observe(model.Detail.PrintAsync());
    }
    private void OnBeginVoid(object? sender, RoutedEventArgs e) => Model?.Detail.BeginVoid();
    private void OnOpenSupplier(object? sender, RoutedEventArgs e) => Model?.Detail.OpenSupplier();
    private void OnOpenBill(object? sender, RoutedEventArgs e)
    {
        // The bill comes from the DataContext of the control that raised the event, so each row's
        // button opens its own bill.
        if (Model is { } model && (sender as Control)?.DataContext is PaymentBillRowViewModel bill) model.Detail.OpenBill(bill.BillUid);
    }
}
