/*
 * Turns keystrokes and clicks on the expenses page into calls on the ExpensesPageViewModel found
 * in DataContext, and moves focus when the entry form or void panel opens. Each handler does
 * nothing when DataContext is not that view-model. Async model calls are passed to
 * ViewTasks.Observe instead of awaited. OnModelChanged compares the current open flags with the
 * ones it saved on its previous run, so focus moves only when a panel goes from closed to open.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The expenses page. Its code-behind moves focus when a panel opens and routes the page keys.
/// Every command it runs is the view-model's own.
/// </summary>
[EditionFeature(Feature.ExpenseTracking)]
public sealed partial class ExpensesPageView : UserControl
{
    public ExpensesPageView() => InitializeComponent();

    /// <summary>
    /// The as-cast yields null for any other DataContext, which is why every handler checks for
    /// null.
    /// </summary>
    private ExpensesPageViewModel Model => DataContext as ExpensesPageViewModel;

    /// <summary>
    /// Event handlers return void, so the running task goes to ViewTasks.Observe rather than being
    /// awaited here.
    /// </summary>
    private static void Observe(Task running) => ViewTasks.Observe(running);

    private ExpensesPageViewModel watched;
    /// <summary>
    /// Open state saved from the previous change notification. When the form goes from closed to
    /// open, focus moves once; later notifications while it stays open find formWasOpen true and
    /// leave focus alone.
    /// </summary>
    private bool formWasOpen;
    private bool voidWasOpen;

    private void OnModelChanged(object sender, PropertyChangedEventArgs e)
    {
        var model = Model;
        if (model == null)
        {
            return;
        }

        if (model.Form.IsOpen && !formWasOpen)
        {
            // Focus is posted at Loaded priority instead of being set inline, so it runs after the
            // dispatcher has finished its higher-priority work for the panel that just opened.
            Dispatcher.UIThread.Post(() => FocusInside(ExpenseAmount), DispatcherPriority.Loaded);
        }

        if (model.Detail.IsVoidOpen && !voidWasOpen)
        {
            Dispatcher.UIThread.Post(() => VoidPanel.FocusCancel(), DispatcherPriority.Loaded);
        }

        // The flags are saved only after both checks, so each check compares against the state
        // from the previous notification.
        formWasOpen = model.Form.IsOpen;
        voidWasOpen = model.Detail.IsVoidOpen;
    }

    private void OnFindFocusRequested(object sender, EventArgs e) =>
        Dispatcher.UIThread.Post(() => ListBar.FocusSearch(), DispatcherPriority.Loaded);

    /// <summary>
    /// The page-wide keys. Find goes to the search box only while no dialog is open and the
    /// list is showing; New only while the list is showing and recording is allowed; Save
    /// and save-and-add-another only while the entry form is open and no leave-question is up.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var model = Model;
        if (model == null)
        {
            return;
        }

        // The keys are tested in a fixed order: Find, then New, then the form-only keys. The first
        // match sets Handled and returns.
        if (model.PageKeys.Matches(SalesCommand.PageFind, e)
            && model.IsList && !model.IsAnyDialogOpen && model.ShowsList)
        {
            e.Handled = true;
            ListBar.FocusSearch();
            return;
        }

        if (model.PageKeys.Matches(SalesCommand.PageNew, e)
            && model is { IsList: true, CanRecord: true, IsAnyDialogOpen: false })
        {
            e.Handled = true;
            Observe(model.BeginRecordAsync());
            return;
        }

        // While the form is closed or the leave-question is showing, Save and save-and-add-another
        // are left unhandled, so those keys pass on to other handlers.
        if (!model.Form.IsOpen || model.LeaveQuestion.IsOpen)
        {
            return;
        }

        if (model.PageKeys.Matches(SalesCommand.PageSave, e))
        {
            e.Handled = true;
            Observe(model.Form.SaveAsync());
        }
        else if (model.PageKeys.Matches(SalesCommand.Retain, e))
        {
            e.Handled = true;
            Observe(model.Form.SaveAndAddAnotherAsync());
        }
    }

    // Escape with no modifier goes to the model unless a control has already handled it.
    private void OnKeyDownBubbled(object sender, KeyEventArgs e)
    {
        if (e is
            {
            Handled: false,
            Key: Key.Escape,
            KeyModifiers: KeyModifiers.None
            } && Model is { } model)
        {
            // Handled takes the value Escape returns, so Escape keeps bubbling when the model
            // reports that it did not handle it.
            e.Handled = model.Escape();
        }
    }

    /// <summary>
    /// Unlike the Escape key path, this ignores the value Escape returns.
    /// </summary>
    private void OnDismiss(object sender, RoutedEventArgs e) => Model?.Escape();

    private void OnSearchCommitted(object sender, RoutedEventArgs e)
    {
        if (Model is { } m) Observe(m.SearchAsync());
    }
    private void OnToggleFilters(object sender, RoutedEventArgs e) => Model?.ToggleFilters();

    private void OnOpenPay(object sender, RoutedEventArgs e) => Model?.OpenPay();

    private void OnOpenPayslip(object sender, RoutedEventArgs e)
    {
        // The row comes from the DataContext of the clicked control, so nothing opens unless the
        // control sits inside a payslip row.
        if (Model is { } m
            && (sender as Control)?.DataContext is ExpensePayslipRowViewModel row)
        {
            m.OpenPayslip(row);
        }
    }

    private void OnClearFilters(object sender, RoutedEventArgs e)
    {
        if (Model is { } m) Observe(m.ClearFiltersAsync());
    }

    private void OnNewButton(object sender, RoutedEventArgs e)
    {
        // CanRecord gates the button the same way it gates the New key.
        if (Model is { CanRecord: true } m) Observe(m.BeginRecordAsync());
    }

    private void OnRowInvoked(object sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (Model is not { } m) return;
        // Invoked items of any other type are ignored, and the expense is opened by the row's Uid.
        if (e.Item is ExpenseListRowViewModel row) Observe(m.OpenExpenseAsync(row.Uid));
    }

    private void OnFormCancel(object sender, RoutedEventArgs e) => Model?.RequestCloseForm();
    private void OnFormSave(object sender, RoutedEventArgs e)
    {
        if (Model is { } m) Observe(m.Form.SaveAsync());
    }

    private void OnFormSaveAnother(object sender, RoutedEventArgs e)
    {
        if (Model is { } m) Observe(m.Form.SaveAndAddAnotherAsync());
    }

    private void OnDetailBack(object sender, RoutedEventArgs e) => Model?.Detail.Close();
    private void OnBeginVoid(object sender, RoutedEventArgs e) => Model?.Detail.BeginVoid();
    private void OnVoidKeep(object sender, RoutedEventArgs e) => Model?.Detail.KeepExpense();
    private void OnVoidConfirm(object sender, RoutedEventArgs e)
    {
        if (Model is { } m) Observe(m.Detail.ConfirmSelectedVoidAsync());
    }
}
