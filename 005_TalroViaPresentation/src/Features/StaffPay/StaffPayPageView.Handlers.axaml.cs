/*
 * Connects the staff pay page's keyboard, focus and button events to its view model. When the
 * DataContext changes, one handler is subscribed to the model and its eight child models. On every
 * change notification the handler compares each dialog's open flag with the flag it last saw. Only
 * on a closed-to-open change does it post a focus move, at Loaded priority, into that dialog. A
 * tunnelling handler catches the save and find shortcuts, and a bubbling handler acts on Escape
 * that no child has handled.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

[EditionFeature(Feature.StaffPay)]
public sealed partial class StaffPayPageView : UserControl, TalroVia.Presentation.Navigation.IPageViewLifecycle
{
    /// <summary>
    /// The model whose events are subscribed. It is kept apart from DataContext because by the time
    /// OnDataContextChanged runs, DataContext already holds the new model, and unsubscribing needs
    /// the old one.
    /// </summary>
    private StaffPayPageViewModel? watched;

    /// <summary>
    /// This flag and the seven below hold each dialog's open state as seen at the last
    /// notification, so focus moves once per opening rather than on every later property change.
    /// </summary>
    private bool payWasOpen;

    private bool everyoneWasOpen;

    private bool advanceWasOpen;

    private bool loanWasOpen;

    private bool openingWasOpen;

    private bool personWasOpen;

    private bool voidWasOpen;

    private bool shareWasOpen;

    /// <summary>Parameterless and XAML-driven: DataTemplates build this
    /// control and attach the ViewModel normally.</summary>
    public StaffPayPageView()
    {
        InitializeComponent();
        // A tunnelling handler runs before the focused control receives the key, so save and find
        // are caught even while a text box inside a dialog has focus.
        AddHandler(
            InputElement.KeyDownEvent,
            OnPreviewKeyDown,
            Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // A bubbling handler runs after the children, so Escape is only acted on when nothing
        // below has marked it handled.
        AddHandler(
            InputElement.KeyDownEvent,
            OnKeyDownBubbled,
            Avalonia.Interactivity.RoutingStrategies.Bubble);
    }

    private StaffPayPageViewModel? Model => DataContext as StaffPayPageViewModel;

    /// <inheritdoc/>
    public void OnPageShown(bool firstTime)
    {
    }

    /// <inheritdoc/>
    public void OnPageHidden()
    {
    }

    /// <summary>The menu's Pay chosen again shows the Pay list, from a payslip, all payslips, the commission overview or a
    /// salesperson's lines.</summary>
    public void OnPageChosenAgain()
    {
        // Does nothing while any dialog is open. Otherwise the payslip and register are closed
        // first.
        if (Model is not { IsAnyDialogOpen: false } model)
            return;
        model.Slip.Close();
        model.Register.Close();
        if (model.CommissionSurface is not { } commission)
            return;
        // Each close steps back one level, as the commission page's back link does.
        while (commission.IsOpen)
            commission.Close();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Removes the handlers from the previous model before the new one is taken. Without this
        // the old model would keep raising OnModelChanged into this view.
        Unwatch();
        watched = Model;
        if (watched is null) return;
        watched.PropertyChanged += OnModelChanged;
        watched.Pay.PropertyChanged += OnModelChanged;
        watched.Everyone.PropertyChanged += OnModelChanged;
        watched.Advance.PropertyChanged += OnModelChanged;
        watched.Loan.PropertyChanged += OnModelChanged;
        watched.Opening.PropertyChanged += OnModelChanged;
        watched.Person.PropertyChanged += OnModelChanged;
        watched.Slip.PropertyChanged += OnModelChanged;
        watched.Share.PropertyChanged += OnModelChanged;
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        Unwatch();
    }

    private void Unwatch()
    {
        if (watched is null) return;
        watched.PropertyChanged -= OnModelChanged;
        watched.Pay.PropertyChanged -= OnModelChanged;
        watched.Everyone.PropertyChanged -= OnModelChanged;
        watched.Advance.PropertyChanged -= OnModelChanged;
        watched.Loan.PropertyChanged -= OnModelChanged;
        watched.Opening.PropertyChanged -= OnModelChanged;
        watched.Person.PropertyChanged -= OnModelChanged;
        watched.Slip.PropertyChanged -= OnModelChanged;
        watched.Share.PropertyChanged -= OnModelChanged;
        // Clearing the field makes a second call, such as a detach followed by a DataContext
        // change, return at once.
        watched = null;
    }

    /// <summary>
    /// One handler serves all nine sources. The sender and the property name are ignored, and the
    /// whole open state is re-read each time.
    /// </summary>
    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        // Example: Pay.IsOpen turns true while payWasOpen is false, so focus is posted. Later
        // changes while the dialog stays open see payWasOpen as true and post nothing.
        if (model.Pay.IsOpen && !payWasOpen)
        {
            // Loaded priority defers the focus until the newly shown dialog has been laid out, so
            // its descendants can be found. If the named box is absent, the dialog itself is
            // searched.
            Dispatcher.UIThread.Post(
                () => FocusInside(PayDialog.FindControl<Control>("PayNowBox") ?? PayDialog),
                DispatcherPriority.Loaded);
        }

        if (model.Everyone.IsOpen && !everyoneWasOpen)
        {
            Dispatcher.UIThread.Post(() => FocusInside(EveryoneDialog), DispatcherPriority.Loaded);
        }

        if (model.Advance.IsOpen && !advanceWasOpen)
        {
            Dispatcher.UIThread.Post(
                () => FocusInside(AdvanceDialog.FindControl<Control>("AdvanceWho") ?? AdvanceDialog),
                DispatcherPriority.Loaded);
        }

        if (model.Loan.IsOpen && !loanWasOpen)
        {
            Dispatcher.UIThread.Post(
                () => FocusInside(LoanDialog.FindControl<Control>("LoanWho") ?? LoanDialog),
                DispatcherPriority.Loaded);
        }

        if (model.Opening.IsOpen && !openingWasOpen)
        {
            Dispatcher.UIThread.Post(() => FocusInside(OpeningDialog), DispatcherPriority.Loaded);
        }

        if (model.Person.IsOpen && !personWasOpen)
        {
            Dispatcher.UIThread.Post(
                () =>
                {
                    // The person dialog gets its first visible, enabled button rather than a text
                    // box. If there is none, focus is left where it was.
                    PersonDialog.GetVisualDescendants()
                        .OfType<Button>()
                        .FirstOrDefault(
                            button => button.IsVisible && button.IsEffectivelyEnabled)
                        ?.Focus();
                },
                DispatcherPriority.Loaded);
        }

        // Void choices are tracked through the slip's IsVoidOpen, not an IsOpen flag.
        if (model.Slip.IsVoidOpen && !voidWasOpen)
        {
            Dispatcher.UIThread.Post(
                () => VoidChoices.Focus(),
                DispatcherPriority.Loaded);
        }

        if (model.Share.IsOpen && !shareWasOpen)
        {
            Dispatcher.UIThread.Post(() => FocusInside(ShareDialog), DispatcherPriority.Loaded);
        }

        // The flags are refreshed on every notification, including after a close, so a later
        // reopening counts as a new opening.
        payWasOpen = model.Pay.IsOpen;
        everyoneWasOpen = model.Everyone.IsOpen;
        advanceWasOpen = model.Advance.IsOpen;
        loanWasOpen = model.Loan.IsOpen;
        openingWasOpen = model.Opening.IsOpen;
        personWasOpen = model.Person.IsOpen;
        voidWasOpen = model.Slip.IsVoidOpen;
        shareWasOpen = model.Share.IsOpen;
    }

    private static void FocusInside(Control control)
    {
        // Picks the first visible, enabled TextBox in visual tree order. SelectAll makes typing
        // replace the existing value; with no such box, the container itself is focused.
        var box = control.GetVisualDescendants()
            .OfType<TextBox>()
            .FirstOrDefault(box => box.IsVisible && box.IsEffectivelyEnabled);
        if (box is not null)
        {
            box.Focus();
            box.SelectAll();
        }
        else
        {
            control.Focus();
        }
    }

    /// <summary>
    /// Called before the save shortcut so that each TimeBox on the page commits its entry before
    /// SaveAsync runs.
    /// </summary>
    private void CommitTimes()
    {
        foreach (var box in this.GetVisualDescendants().OfType<TimeBox>())
        {
            box.Commit();
        }
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        // The save shortcut only acts while a dialog is open. Marking it handled first stops the
        // key from reaching the focused control.
        if (model.PageKeys.Matches(SalesCommand.PageSave, e) && model.IsAnyDialogOpen)
        {
            e.Handled = true;
            CommitTimes();
            PayViewTasks.Observe(model.SaveAsync());
            return;
        }

        // Find only applies to the list view with content showing and no dialog open.
        if (model.PageKeys.Matches(SalesCommand.PageFind, e)
            && !model.IsAnyDialogOpen
            && model.ShowsListView
            && model.ShowsContent)
        {
            e.Handled = true;
            ListBar.FocusSearch();
        }
    }

    private void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        // Only a plain Escape with no modifiers and not already handled gets through.
        if (e.Handled || e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        if (Model is { } model)
        {
            // Handled takes the model's result, so an Escape the model does not use keeps bubbling
            // to ancestors.
            e.Handled = model.Escape();
        }
    }

    private void OnDismiss(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Model?.Escape();
    }

    private void OnGiveAdvance(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Ignored while a dialog is open. The loan, pay-everyone and register buttons leave that
        // check to the model.
        if (Model is { IsAnyDialogOpen: false } model)
        {
            model.OpenAdvance(null);
        }
    }

    private void OnGiveLoan(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Model?.BeginLoan();
    }

    private void OnPayEveryone(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Model?.BeginPayEveryone();
    }

    private void OnPayEveryoneSave(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            PayViewTasks.Observe(model.Everyone.SaveAsync());
        }
    }

    private void OnRegister(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Model?.BeginRegister();
    }

    private void OnOpening(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Model?.BeginOpening();
    }

    private void OnCommission(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Model?.BeginCommission();
    }

    private void OnPayRow(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The row comes from the clicked control's DataContext. A click from any other context
        // does nothing.
        if (Model is { IsAnyDialogOpen: false } model
            && (sender as Control)?.DataContext is PayListRowViewModel row)
        {
            model.OpenPay(row.StaffUid);
        }
    }

    private void OnOpenPerson(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Unlike the pay row, opening a person is not blocked by an open dialog here.
        if (Model is { } model
            && (sender as Control)?.DataContext is PayListRowViewModel row)
        {
            model.OpenPerson(row.StaffUid);
        }
    }

    private void OnShareNotice(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Model?.ShareNoticePayslip();
    }

    private void OnVoidKeep(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Model?.Slip.KeepPayslip();
    }

    private void OnVoidReasonChosen(object? sender, ReasonChosenEventArgs e)
    {
        if (Model is { } model)
        {
            // The chosen reason from the event is passed on, and the second argument is left at
            // its default.
            PayViewTasks.Observe(model.Slip.ConfirmVoidAsync(e.Reason, default));
        }
    }
}
