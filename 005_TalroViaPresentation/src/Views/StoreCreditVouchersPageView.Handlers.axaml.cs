/*
 * Turns keyboard and click input on the voucher register page into calls on its view model, and
 * moves focus when the model opens a flow. It follows the current DataContext. It subscribes to
 * the model's property and find-focus events and detaches them from the previous model when the
 * context changes. A tunnelling key handler catches the find, save and revoke-confirm keys before
 * child controls see them. A bubbling handler passes Escape to the model only if nothing below
 * handled it. Async model calls are handed to ViewTasks.Observe rather than awaited.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The store-credit voucher register: the voucher rows, the detail with
/// share/print/revoke, the edit, the revoke confirmation, the find route
/// and the leave question.
/// </summary>
[EditionFeature(Feature.StoreCredit)]
public sealed partial class StoreCreditVouchersPageView : UserControl
{
    /// <summary>
    /// The model whose events are currently subscribed, kept so the handlers can be detached from
    /// it, because Model already returns the new context when OnDataContextChanged runs.
    /// </summary>
    private StoreCreditVouchersPageViewModel? watched;
    /// <summary>
    /// The last seen open state of the edit and revoke flows, so focus moves only on a
    /// closed-to-open change and not on every property change while a flow stays open.
    /// </summary>
    private bool editWasOpen;
    private bool revokeWasOpen;

    public StoreCreditVouchersPageView()
    {
        InitializeComponent();
        // The tunnel handler runs before the focused control handles the key, so shortcuts still
        // work inside text boxes, while the bubble handler runs after it, so controls can consume
        // Escape first.
        AddHandler(
            InputElement.KeyDownEvent,
            OnPreviewKeyDown,
            Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddHandler(
            InputElement.KeyDownEvent,
            OnKeyDownBubbled,
            Avalonia.Interactivity.RoutingStrategies.Bubble);
    }

    private StoreCreditVouchersPageViewModel? Model =>
        DataContext as StoreCreditVouchersPageViewModel;

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (watched is not null)
        {
            watched.PropertyChanged -= OnModelChanged;
            watched.FindFocusRequested -= OnFindFocusRequested;
        }

        watched = Model;
        if (watched is not null)
        {
            watched.PropertyChanged += OnModelChanged;
            watched.FindFocusRequested += OnFindFocusRequested;
        }
    }

    private static void Observe(Task running)
    {
        ViewTasks.Observe(running);
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var model = Model;

        if (model is null)
        {
            return;
        }

        // A named field takes the keyboard when its flow opens.
        if (model.IsEditOpen && !editWasOpen)
        {
            // Posted at Loaded priority so the editor that just appeared has its visual tree built
            // before a text box is looked for inside it.
            Dispatcher.UIThread.Post(
                () => FocusInside(EditHolderBox),
                DispatcherPriority.Loaded);
        }

        if (model.IsRevokeOpen && !revokeWasOpen)
        {
            Dispatcher.UIThread.Post(
                () => RevokeReasonBox.Focus(),
                DispatcherPriority.Loaded);
        }

        // Updated only after both checks, so those checks compare against the state from the
        // previous change.
        editWasOpen = model.IsEditOpen;
        revokeWasOpen = model.IsRevokeOpen;
    }

    private static void FocusInside(Control control)
    {
        // Focuses the first TextBox in visual-tree order and selects its text so typing replaces
        // it, or focuses the container itself when it holds no text box.
        var textBox = control
            .GetVisualDescendants()
            .OfType<TextBox>()
            .FirstOrDefault();

        if (textBox is not null)
        {
            textBox.Focus();
            textBox.SelectAll();
            return;
        }

        control.Focus();
    }

    private void OnFindFocusRequested(object? sender, System.EventArgs e)
    {
        Dispatcher.UIThread.Post(
            () => ListBar.FocusSearch(),
            DispatcherPriority.Loaded);
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        var model = Model;

        if (model is null)
        {
            return;
        }

        // Find applies only while the list is shown and no dialog is open, otherwise the key
        // passes on.
        if (model.PageKeys.Matches(TalroVia.Application.Sales.SalesCommand.PageFind, e)
            && !model.IsAnyDialogOpen
            && model.ShowsList)
        {
            e.Handled = true;
            ListBar.FocusSearch();
            return;
        }

        // The save shortcut is ignored while the leave question is open, so it cannot save behind
        // that prompt.
        if (model.IsEditOpen
            && !model.LeaveQuestion.IsOpen
            && model.PageKeys.Matches(TalroVia.Application.Sales.SalesCommand.PageSave, e))
        {
            e.Handled = true;
            Observe(model.SaveEditAsync());
            return;
        }

        // Plain Enter confirms the revoke only when it comes from inside the reason box, since the
        // includeSelf argument of true makes the box itself count as its own ancestor; Enter from
        // anywhere else is left unhandled.
        if (model.IsRevokeOpen && e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None
            && model.CanConfirmRevoke)
        {
            var source = e.Source as Avalonia.Visual;

            if (source is not null && source.FindAncestorOfType<TextBox>(true) == RevokeReasonBox)
            {
                e.Handled = true;
                Observe(model.ConfirmRevokeAsync());
            }
        }
    }

    private void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        if (e.Handled || e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None
            || Model is not { } model)
        {
            return;
        }

        // The key is marked handled only if Escape reports that it used it, so an unused Escape
        // keeps bubbling to outer handlers.
        e.Handled = model.Escape();
    }

    /// <summary>
    /// The Escape result does not matter here because a click has no further route to stop.
    /// </summary>
    private void OnDismiss(object? sender, RoutedEventArgs e) => Model?.Escape();

    private void OnSearchCommitted(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.SearchAsync());
        }
    }

    private void OnScanButton(object? sender, RoutedEventArgs e) => Model?.BeginScan();

    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        // Invoked items that are not VoucherRowViewModel are ignored.
        if (Model is { } model && e.Item is VoucherRowViewModel row)
        {
            Observe(model.OpenAsync(row.Uid));
        }
    }

    private void OnPrint(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.PrintAsync());
        }
    }

    private void OnShare(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.ShareAsync());
        }
    }

    private void OnBeginEdit(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.BeginEditAsync());
        }
    }

    private void OnBeginRevoke(object? sender, RoutedEventArgs e) => Model?.BeginRevoke();

    private void OnBack(object? sender, RoutedEventArgs e) => Model?.RequestBack();

    private void OnDetailClose(object? sender, RoutedEventArgs e) => Model?.CloseDetail();

    private void OnSaveEdit(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.SaveEditAsync());
        }
    }

    private void OnConfirmRevoke(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.ConfirmRevokeAsync());
        }
    }
}
