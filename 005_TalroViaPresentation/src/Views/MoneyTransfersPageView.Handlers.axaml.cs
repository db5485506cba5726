using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Sales;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The view for the transfers list and the unsaved-transfer sheet.
/// </summary>
public sealed partial class MoneyTransfersPageView : UserControl
{
    /// <summary>
    /// The model whose three presenters are watched for opened moments.
    /// </summary>
    private MoneyTransfersPageViewModel? watched;

    /// <summary>
    /// The movement sheet's state from the last event.
    /// </summary>
    private bool moveWasOpen;

    /// <summary>
    /// The void consequence's state from the last event.
    /// </summary>
    private bool voidWasOpen;

    /// <summary>Initializes the view.</summary>
    public MoneyTransfersPageView()
    {
        InitializeComponent();

        // The tunnel handler runs before the focused control, so a text box cannot consume the
        // shortcuts or Enter first.
        AddHandler(
            KeyDownEvent,
            OnPreviewKeyDown,
            RoutingStrategies.Tunnel);

        // With handledEventsToo false, Esc reaches this only when no inner control has already
        // handled it.
        AddHandler(
            KeyDownEvent,
            OnKeyDownBubbled,
            RoutingStrategies.Bubble,
            handledEventsToo: false);
    }

    /// <summary>The view model, if the data context is one.</summary>
    private MoneyTransfersPageViewModel? Model =>
        DataContext as MoneyTransfersPageViewModel;

    /// <inheritdoc />
    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Handlers leave the old model before joining the new one, so a model never gets duplicate
        // subscriptions and a replaced one stops driving focus.
        if (watched != null)
        {
            watched.PropertyChanged -= OnModelChanged;
            watched.New.PropertyChanged -= OnModelChanged;
            watched.Detail.PropertyChanged -= OnModelChanged;
        }

        watched = Model;
        if (watched != null)
        {
            // The sheet and detail presenters raise their own change events, so each is watched
            // besides the page model.
            watched.PropertyChanged += OnModelChanged;
            watched.New.PropertyChanged += OnModelChanged;
            watched.Detail.PropertyChanged += OnModelChanged;
        }
    }

    /// <summary>Hands a running command to the view's task observer.</summary>
    private static void Observe(System.Threading.Tasks.Task running)
    {
        ViewTasks.Observe(running, "/_/src/Presentation/Money/Transfers/MoneyTransfersPageView.axaml.cs");
    }

    /// <summary>Moves focus into a sheet or panel the moment it opens.</summary>
    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        MoneyTransfersPageViewModel? model = Model;
        if (model == null)
        {
            return;
        }

        // Focus moves only on the closed-to-open edge, so later property changes on an open sheet
        // never pull focus back.
        if (model.New.IsOpen && !moveWasOpen)
        {
            // Posting at Loaded priority defers focusing until the newly shown sheet has its
            // visual tree, so its text boxes can be found.
            Dispatcher.UIThread.Post(
                () => FocusInside(FromPicker),
                DispatcherPriority.Loaded);
        }

        if (model.Detail.IsVoidOpen && !voidWasOpen)
        {
            Dispatcher.UIThread.Post(
                () => VoidPanel.FocusCancel(),
                DispatcherPriority.Loaded);
        }

        // The open states are recorded after both checks, so each edge is seen once.
        moveWasOpen = model.New.IsOpen;
        voidWasOpen = model.Detail.IsVoidOpen;
    }

    /// <summary>Focuses the first text box beneath a control, else the control.</summary>
    private static void FocusInside(Control control)
    {
        System.Collections.Generic.IEnumerable<TextBox> boxes =
            control.GetVisualDescendants().OfType<TextBox>();
        // Only the first text box in visual order gets focus; with none, the control itself does.
        TextBox? first = System.Linq.Enumerable.FirstOrDefault(boxes);
        if (first != null)
        {
            first.Focus();
        }
        else
        {
            control.Focus();
        }
    }

    /// <summary>Routes the page's keys before any focusable control sees them.</summary>
    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        MoneyTransfersPageViewModel? model = Model;
        if (model == null)
        {
            return;
        }

        // The new-transfer shortcut acts only on the list, with moving allowed and no dialog open;
        // otherwise the key passes on.
        if (model.PageKeys.Matches(SalesCommand.PageNew, e)
            && model.IsList && model.CanMove && !model.IsAnyDialogOpen)
        {
            e.Handled = true;
            Observe(model.BeginNewAsync());
            return;
        }

        // Submit keys are ignored while the sheet is closed or the leave question covers it, so
        // nothing submits behind that question.
        if (!model.New.IsOpen || model.LeaveQuestion.IsOpen)
        {
            return;
        }

        if (model.PageKeys.Matches(SalesCommand.PageSave, e))
        {
            e.Handled = true;
            Observe(model.New.SubmitAsync());
            return;
        }

        // Plain Enter submits from any field, except when it started inside a button, an open
        // picker or an open drop-down, so those keep their own Enter.
        if (e.Key == Key.Enter
            && e.KeyModifiers == KeyModifiers.None
            && !BelongsToFocus(e))
        {
            e.Handled = true;
            Observe(model.New.SubmitAsync());
        }
    }

    /// <summary>Whether a key's original element lives inside a button, an open picker or an open drop-down.</summary>
    private static bool BelongsToFocus(KeyEventArgs e)
    {
        if (e.Source is Visual source)
        {
            return source.FindAncestorOfType<Button>(includeSelf: true) != null
                || source.FindAncestorOfType<PickerBox>(includeSelf: true) is { IsOpen: true }
                || OpenDropDown.Owns(source);
        }

        return false;
    }

    /// <summary>Closes the innermost open surface on <kbd>Esc</kbd>.</summary>
    private void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape
            && e.KeyModifiers == KeyModifiers.None
            && !e.Handled
            && Model is { } model)
        {
            // Handled takes Escape's result, so an Esc that closes nothing keeps bubbling to the
            // parent.
            e.Handled = model.Escape();
        }
    }

    /// <summary>Dismisses a page notice.</summary>
    private void OnDismiss(object? sender, RoutedEventArgs e)
    {
        Model?.Escape();
    }

    /// <summary>Begins a new transfer from the "Move money" button.</summary>
    private void OnNewButton(object? sender, RoutedEventArgs e)
    {
        MoneyTransfersPageViewModel? model = Model;
        if (model is { CanMove: true })
        {
            Observe(model.BeginNewAsync());
        }
    }

    /// <summary>Opens a transfer from the list.</summary>
    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        MoneyTransfersPageViewModel? model = Model;
        if (model != null && e.Item is TransferRowViewModel row)
        {
            Observe(model.OpenTransferAsync(row.Uid));
        }
    }

    /// <summary>Swaps the two sides.</summary>
    private void OnSwap(object? sender, RoutedEventArgs e)
    {
        Model?.New.Swap();
    }

    /// <summary>Asks to close the movement sheet.</summary>
    private void OnMoveCancel(object? sender, RoutedEventArgs e)
    {
        Model?.RequestCloseNew();
    }

    /// <summary>Submits the movement sheet.</summary>
    private void OnMoveSubmit(object? sender, RoutedEventArgs e)
    {
        MoneyTransfersPageViewModel? model = Model;
        if (model != null)
        {
            Observe(model.New.SubmitAsync());
        }
    }

    /// <summary>Returns to the list.</summary>
    private void OnDetailBack(object? sender, RoutedEventArgs e)
    {
        Model?.Detail.Close();
    }

    /// <summary>Begins voiding the opened transfer.</summary>
    private void OnBeginVoid(object? sender, RoutedEventArgs e)
    {
        Model?.Detail.BeginVoid();
    }

    /// <summary>Closes the void panel without voiding.</summary>
    private void OnVoidKeep(object? sender, RoutedEventArgs e)
    {
        Model?.Detail.KeepTransfer();
    }

    /// <summary>Voids the opened transfer with the chosen reason.</summary>
    private void OnVoidConfirm(object? sender, RoutedEventArgs e)
    {
        MoneyTransfersPageViewModel? model = Model;
        if (model != null)
        {
            Observe(model.Detail.ConfirmSelectedVoidAsync());
        }
    }
}
