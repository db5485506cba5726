/*
 * Code-behind for the money transfers screen that turns key presses, button clicks and row
 * invocations into calls on the page view model, and moves focus when the new-transfer or void
 * panel opens. Each handler reads the current DataContext through Model and does nothing when it
 * is not a MoneyTransfersPageViewModel. Async view-model calls are passed to ViewTasks.Observe
 * instead of being awaited, so handlers return at once.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Application.Sales;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>Money · Transfers (the screen content only, no window or side nav).</summary>
public sealed partial class MoneyTransfersPageView : UserControl
{
    private MoneyTransfersPageViewModel? watched;

    /// <summary>
    /// Open states seen at the previous property change, letting OnModelChanged detect the
    /// closed-to-open edge.
    /// </summary>
    private bool moveWasOpen;
    private bool voidWasOpen;

    public MoneyTransfersPageView()
    {
        InitializeComponent();

        // handledEventsToo lets this handler see every bubbling key, but OnKeyDownBubbled still
        // skips handled ones, so Escape reaches the page only when no child consumed it.
        AddHandler(KeyDownEvent, OnKeyDownBubbled, RoutingStrategies.Bubble, handledEventsToo: true);
        // Bind runs now for the initial DataContext and again on each later change.
        DataContextChanged += (_, _) => Bind();
        Bind();
    }

    private MoneyTransfersPageViewModel? Model => DataContext as MoneyTransfersPageViewModel;

    private static void Observe(Task running) => ViewTasks.Observe(running);

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        var page = Model;
        if (page is null) return;

        // Focus moves only on the edge where a panel opens, not on every property change while it is open.
        if (page.New.IsOpen && !moveWasOpen)
        {
            // Posted at Loaded priority so focus is set after the open state has been processed,
            // not inside the change notification.
            Dispatcher.UIThread.Post(() => FocusInside(FromPicker), DispatcherPriority.Loaded);
        }
        if (page.Detail.IsVoidOpen && !voidWasOpen)
        {
            Dispatcher.UIThread.Post(() => VoidPanel.FocusCancel(), DispatcherPriority.Loaded);
        }
        moveWasOpen = page.New.IsOpen;
        voidWasOpen = page.Detail.IsVoidOpen;
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        var page = Model;
        if (page is null) return;

        // The new-transfer shortcut applies only on the list view, when moving is allowed and no
        // dialog is open.
        if (page.PageKeys.Matches(SalesCommand.PageNew, e) && page is { IsList: true, CanMove: true, IsAnyDialogOpen: false })
        {
            e.Handled = true;
            Observe(page.BeginNewAsync());
            return;
        }

        // While the leave question is shown, neither save nor Enter submits.
        if (page.New.IsOpen && !page.LeaveQuestion.IsOpen)
        {
            if (page.PageKeys.Matches(SalesCommand.PageSave, e))
            {
                e.Handled = true;
                Observe(page.New.SubmitAsync());
                return;
            }
            // Plain Enter submits unless BelongsToFocus claims it for the focused control; Enter
            // with any modifier never submits here.
            if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None && !BelongsToFocus(e))
            {
                e.Handled = true;
                Observe(page.New.SubmitAsync());
            }
        }
    }

    private void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        if (!e.Handled && e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None && Model is { } page)
        {
            // Handled takes Escape's result, so when it returns false the key keeps bubbling to
            // ancestors.
            e.Handled = page.Escape();
        }
    }

    private void OnDismiss(object? sender, RoutedEventArgs e) => Model?.Escape();

    private void OnNewButton(object? sender, RoutedEventArgs e)
    {
        if (Model is { CanMove: true } page) Observe(page.BeginNewAsync());
    }

    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (Model is { } page && e.Item is TransferRowViewModel row)
        {
            Observe(page.OpenTransferAsync(row.Uid));
        }
    }

    private void OnSwap(object? sender, RoutedEventArgs e) => Model?.New.Swap();
    private void OnMoveCancel(object? sender, RoutedEventArgs e) => Model?.RequestCloseNew();
    private void OnMoveSubmit(object? sender, RoutedEventArgs e)
    {
        if (Model is { } page) Observe(page.New.SubmitAsync());
    }

    private void OnDetailBack(object? sender, RoutedEventArgs e) => Model?.Detail.Close();
    private void OnBeginVoid(object? sender, RoutedEventArgs e) => Model?.Detail.BeginVoid();
    private void OnVoidKeep(object? sender, RoutedEventArgs e) => Model?.Detail.KeepTransfer();

    private void OnVoidConfirm(object? sender, RoutedEventArgs e)
    {
        if (Model is { } page) Observe(page.Detail.ConfirmSelectedVoidAsync());
    }
}
