/*
 * Routes keyboard shortcuts and button clicks on the expenses page to its view model, and moves
 * keyboard focus when the model opens the entry form, opens the void confirmation or asks for
 * search focus. Whenever the data context changes, it re-subscribes to the page model and to its
 * Form and Detail child models. Page shortcuts are tested while the key tunnels down, before child
 * controls see it, and Escape is handled only after it bubbles back up. Async model work is
 * started without awaiting and handed to Observe.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Domain.Security;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.ExpenseManagement)]
public sealed partial class ExpensesPageView : UserControl
{
    /// <summary>
    /// The model currently subscribed to, kept so its handlers can be detached when the data
    /// context is replaced.
    /// </summary>
    private ExpensesPageViewModel? watched;
    /// <summary>
    /// Open states seen at the last property change; comparing against them moves focus once per
    /// opening rather than on every later change while the panel stays open.
    /// </summary>
    private bool formWasOpen, voidWasOpen;

    public ExpensesPageView()
    {
        InitializeComponent();
        // Tunnel routing runs parent-first, so page shortcuts are matched before a focused text
        // box can consume the key.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        // Bubble routing runs after child controls, so any child that already handled Escape keeps
        // it.
        AddHandler(KeyDownEvent, OnKeyDownBubbled, RoutingStrategies.Bubble);
    }

    private ExpensesPageViewModel? Model => DataContext as ExpensesPageViewModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach from the previous model first, so a model no longer shown stops driving focus in
        // this view.
        if (watched is not null)
        {
            watched.PropertyChanged -= OnModelChanged;
            watched.Form.PropertyChanged -= OnModelChanged;
            watched.Detail.PropertyChanged -= OnModelChanged;
            watched.FindFocusRequested -= OnFindFocusRequested;
        }
        watched = Model;
        if (watched is not null)
        {
            watched.PropertyChanged += OnModelChanged;
            watched.Form.PropertyChanged += OnModelChanged;
            watched.Detail.PropertyChanged += OnModelChanged;
            watched.FindFocusRequested += OnFindFocusRequested;
        }
    }

    private static void Observe(Task running) =>
        ViewTasks.Observe(running, "/_/src/Presentation/Features/Expenses/ExpensesPageView.axaml.cs");

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        // Posting at Loaded priority defers focusing until the newly shown form has been laid out
        // and its text boxes exist in the visual tree.
        if (model.Form.IsOpen && !formWasOpen)
            Avalonia.Threading.Dispatcher.UIThread.Post(() => FocusInside(ExpenseAmount),
                Avalonia.Threading.DispatcherPriority.Loaded);
        if (model.Detail.IsVoidOpen && !voidWasOpen)
            Avalonia.Threading.Dispatcher.UIThread.Post(() => VoidPanel.FocusCancel(),
                Avalonia.Threading.DispatcherPriority.Loaded);
        // Recorded after the checks: a false-then-true sequence moves focus once, and
        // true-then-true does not move it again.
        formWasOpen = model.Form.IsOpen;
        voidWasOpen = model.Detail.IsVoidOpen;
    }

    /// <summary>
    /// Focuses the first TextBox among the control's visual descendants and selects its text, so
    /// typing replaces the value; with no text box, the control itself takes focus.
    /// </summary>
    private static void FocusInside(Control control)
    {
        var field = System.Linq.Enumerable.FirstOrDefault(
            System.Linq.Enumerable.OfType<TextBox>(control.GetVisualDescendants()));
        if (field is not null) { field.Focus(); field.SelectAll(); }
        else control.Focus();
    }

    private void OnFindFocusRequested(object? sender, EventArgs e)
        => Avalonia.Threading.Dispatcher.UIThread.Post(() => ListBar.FocusSearch(),
            Avalonia.Threading.DispatcherPriority.Loaded);

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        var model = Model;
        if (model is null) return;

        // Find is taken only in the list view with no dialog open; otherwise the key passes on
        // unhandled.
        if (model.PageKeys.Matches(SalesCommand.PageFind, e) && model.IsList
            && !model.IsAnyDialogOpen && model.ShowsList)
        { e.Handled = true; ListBar.FocusSearch(); return; }

        if (model.PageKeys.Matches(SalesCommand.PageNew, e) && model is { IsList: true, CanRecord: true, IsAnyDialogOpen: false })
        { e.Handled = true; Observe(model.BeginRecordAsync()); return; }

        // Save shortcuts apply only while the form is open and not covered by the leave question.
        if (!model.Form.IsOpen || model.LeaveQuestion.IsOpen) return;
        if (model.PageKeys.Matches(SalesCommand.PageSave, e))
        { e.Handled = true; Observe(model.Form.SaveAsync()); }
        else if (model.PageKeys.Matches(SalesCommand.PageSaveAndAdd, e))
        { e.Handled = true; Observe(model.Form.SaveAndAddAnotherAsync()); }
    }

    private void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        // Only a bare Escape that no child handled reaches the model; Handled takes the model's
        // result, so an Escape the model does not use keeps bubbling.
        if (e.Handled || e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None) return;
        var model = Model;
        if (model is null) return;
        e.Handled = model.Escape();
    }

    private void OnDismiss(object? sender, RoutedEventArgs e) => Model?.Escape();

    private void OnSearchCommitted(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null) Observe(model.SearchAsync());
    }

    private void OnToggleFilters(object? sender, RoutedEventArgs e) => Model?.ToggleFilters();
    private void OnOpenPay(object? sender, RoutedEventArgs e) => Model?.OpenPay();

    private void OnOpenPayslip(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        // The row is read from the sender's DataContext; a sender that is not bound to a payslip
        // row is ignored.
        if (model is null ||
            (sender as Control)?.DataContext is not ExpensePayslipRowViewModel row) return;
        model.OpenPayslip(row);
    }

    private void OnClearFilters(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null) Observe(model.ClearFiltersAsync());
    }

    private void OnNewButton(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        // CanRecord is checked here as well, matching the condition on the New shortcut.
        if (model is not null && model.CanRecord) Observe(model.BeginRecordAsync());
    }

    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        var model = Model;
        // Only expense list rows open an expense; any other item type is ignored.
        if (model is not null && e.Item is ExpenseListRowViewModel row)
            Observe(model.OpenExpenseAsync(row.Uid));
    }

    private void OnFormCancel(object? sender, RoutedEventArgs e) => Model?.RequestCloseForm();

    private void OnFormSave(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null) Observe(model.Form.SaveAsync());
    }

    private void OnFormSaveAnother(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null) Observe(model.Form.SaveAndAddAnotherAsync());
    }

    private void OnDetailBack(object? sender, RoutedEventArgs e) => Model?.Detail.Close();
    private void OnBeginVoid(object? sender, RoutedEventArgs e) => Model?.Detail.BeginVoid();
    private void OnVoidKeep(object? sender, RoutedEventArgs e) => Model?.Detail.KeepExpense();

    private void OnVoidConfirm(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null) Observe(model.Detail.ConfirmSelectedVoidAsync());
    }
}
