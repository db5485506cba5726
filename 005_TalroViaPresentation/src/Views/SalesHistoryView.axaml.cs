/*
 * Code-behind for the sales history view that passes keyboard shortcuts, editor button clicks and
 * return-line edits to SalesHistoryViewModel and its EditSale editor. When DataContext changes,
 * the outgoing model gets SuppressDialogs(false), and the incoming one gets SuppressDialogs(true)
 * and editor button wiring. Editor buttons reach OnEditorButtonClick through direct Click
 * subscriptions or through the view-level routed handler. That method chooses the action by the
 * clicked control's name.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class SalesHistoryView : UserControl
{
    public SalesHistoryView()
    {
        InitializeComponent();
        KeyDown += OnKeyDown;
        // Bubbling clicks from any descendant button arrive here. The editor buttons' direct
        // handlers mark their clicks handled, so this route only acts on clicks that no direct
        // handler claimed.
        AddHandler(Button.ClickEvent, OnEditorButtonClick);
        PropertyChanged += (_, args) =>
        {
            if (!Equals(args.Property, DataContextProperty))
                return;

            if (args.OldValue is SalesHistoryViewModel old)
                SuppressDialogs(old, false);
            if (args.NewValue is SalesHistoryViewModel model)
            {
                SuppressDialogs(model, true);
                // Wiring happens only when the model is attached; buttons created later are served
                // by the view-level click handler.
                BindEditor(model);
            }
        };
    }

    private void ReturnQuantityChanged(object? sender, TextChangedEventArgs e)
    {
        // Sends the line's bound Quantity to the editor on every text change. The returned task is
        // discarded, so typing is not blocked.
        if (DataContext is SalesHistoryViewModel model
            && model.EditSale != null
            && ((sender as TextBox)?.DataContext) is SaleReturnLineViewModel line)
            _ = model.EditSale.SetReturnQuantityAsync(line, line.Quantity);
    }

    private void ReturnPaymentSelected(object? sender, RoutedEventArgs e)
    {
        // Passes the editor's chosen payment method id, or null if none is chosen, with today's
        // local date and no time part.
        if (DataContext is SalesHistoryViewModel model && model.EditSale is not null)
            model.EditSale.ReturnPaymentCompleted(
                model.EditSale.PaymentMethod?.Method.PublicId,
                null,
                new DateOnly(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day));
    }

    private void ReturnCancelRefund(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SalesHistoryViewModel model && model.EditSale is not null)
            model.EditSale.ReturnPaymentCancelled();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not SalesHistoryViewModel vm)
            return;

        if (e.Key == Key.F5)
        {
            if (vm.Sales.RefreshCommand.CanExecute(null))
                vm.Sales.RefreshCommand.Execute(null);
            // Marked handled even when refresh cannot execute, so F5 goes no further.
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && vm.EditorOpen && vm.EditSale is not null)
        {
            vm.EditSale.CancelCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void BindEditor(SalesHistoryViewModel vm)
    {
        if (vm.EditSale is null || !vm.EditorOpen)
            return;

        var back = this.FindControl<Button>("EditorBackButton");
        var cancel = this.FindControl<Button>("EditorCancelButton");
        var confirm = this.FindControl<Button>("EditorConfirmButton");

        if (back is not null)
        {
            // Removing before adding keeps a single subscription per button when BindEditor runs
            // again for another model.
            back.Click -= OnEditorButtonClick;
            back.Click += OnEditorButtonClick;
        }
        if (cancel is not null)
        {
            cancel.Click -= OnEditorButtonClick;
            cancel.Click += OnEditorButtonClick;
        }
        if (confirm is not null)
        {
            confirm.Click -= OnEditorButtonClick;
            confirm.Click += OnEditorButtonClick;
        }
    }

    private async void OnEditorButtonClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SalesHistoryViewModel vm || vm.EditSale is null)
            return;

        // Clicks from other buttons match no case and are left unhandled.
        switch ((e.Source as Control)?.Name)
        {
            case "EditorBackButton":
            case "EditorCancelButton":
                // Set before the await, so the click stops bubbling before it reaches the
                // view-level handler, which would otherwise run the same action again.
                e.Handled = true;
                vm.EditSale.CancelCommand.Execute(null);
                break;
            case "EditorConfirmButton":
                e.Handled = true;
                await vm.EditSale.ReturnSalesAsync();
                break;
        }
    }
}
