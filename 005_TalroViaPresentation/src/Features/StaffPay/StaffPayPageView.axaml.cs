/*
 * Code-behind for the staff pay page: it moves keyboard focus into each dialog as it opens, routes
 * the page's save, search and Escape keys, and turns button clicks into calls on the page's view
 * model. OnModelChanged compares each dialog's open flag with the value recorded at the previous
 * notification, so focus is posted only when a dialog goes from closed to open. Focus work is
 * posted at Loaded priority so that it runs after the newly shown dialog's controls are in place.
 * Unwatch detaches that handler from the page model and its eight dialog models.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay
{
    /// <summary>
    /// The Staff and Money page.
    /// </summary>
    [EditionFeature(Feature.StaffPay)]
    public sealed partial class StaffPayPageView : UserControl
    {
        /// <summary>
        /// The model whose events are currently subscribed. It is kept apart from DataContext so
        /// that handlers are removed from the same instance even after DataContext has changed.
        /// </summary>
        private StaffPayPageViewModel? watched;

        /// <summary>
        /// Each flag holds a dialog's open state as of the last notification. Without them, every
        /// later property change on an open dialog would pull focus back to its first control.
        /// </summary>
        private bool payWasOpen;
        private bool everyoneWasOpen;
        private bool advanceWasOpen;
        private bool loanWasOpen;
        private bool openingWasOpen;
        private bool personWasOpen;
        private bool voidWasOpen;
        private bool shareWasOpen;

        public StaffPayPageView()
        {
            InitializeComponent();
        }

        private StaffPayPageViewModel? Model => DataContext as StaffPayPageViewModel;

        private void Unwatch()
        {
            // Nothing is subscribed, so there is nothing to remove; together with the reset below,
            // this makes a repeated call harmless.
            if (watched is null)
            {
                return;
            }

            watched.PropertyChanged -= OnModelChanged;
            watched.Pay.PropertyChanged -= OnModelChanged;
            watched.Everyone.PropertyChanged -= OnModelChanged;
            watched.Advance.PropertyChanged -= OnModelChanged;
            watched.Loan.PropertyChanged -= OnModelChanged;
            watched.Opening.PropertyChanged -= OnModelChanged;
            watched.Person.PropertyChanged -= OnModelChanged;
            watched.Slip.PropertyChanged -= OnModelChanged;
            watched.Share.PropertyChanged -= OnModelChanged;
            watched = null;
        }

        /// <summary>
        /// A dialog that just opened takes the keyboard.
        /// </summary>
        private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Notifications come from the dialog models as well as the page model, so the current
            // page model is read here rather than taken from sender.
            StaffPayPageViewModel? model = Model;
            if (model is null)
            {
                return;
            }

            // Example: Pay opens, so IsOpen is true and payWasOpen is false, and focus goes to
            // PayNowBox, or to the dialog itself if that control is not found. On the next
            // notification payWasOpen is true, so nothing is posted again.
            if (model.Pay.IsOpen && !payWasOpen)
            {
                global::Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => FocusInside(PayDialog.FindControl<Control>("PayNowBox") ?? PayDialog),
                    global::Avalonia.Threading.DispatcherPriority.Loaded);
            }

            if (model.Everyone.IsOpen && !everyoneWasOpen)
            {
                global::Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => FocusInside(EveryoneDialog),
                    global::Avalonia.Threading.DispatcherPriority.Loaded);
            }

            if (model.Advance.IsOpen && !advanceWasOpen)
            {
                global::Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => FocusInside(AdvanceDialog.FindControl<Control>("AdvanceWho") ?? AdvanceDialog),
                    global::Avalonia.Threading.DispatcherPriority.Loaded);
            }

            if (model.Loan.IsOpen && !loanWasOpen)
            {
                global::Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => FocusInside(LoanDialog.FindControl<Control>("LoanWho") ?? LoanDialog),
                    global::Avalonia.Threading.DispatcherPriority.Loaded);
            }

            if (model.Opening.IsOpen && !openingWasOpen)
            {
                global::Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => FocusInside(OpeningDialog),
                    global::Avalonia.Threading.DispatcherPriority.Loaded);
            }

            if (model.Person.IsOpen && !personWasOpen)
            {
                // If the person has no editable row, nothing is focused, not even the dialog.
                global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    // Typing aims where the eye goes: the first row the account can still change.
                    PayRowViewModel? target = model.Person.FirstEditableRow;
                    if (target is not null)
                    {
                        // Matches by reference on DataContext, so the first visual descendant
                        // bound to that exact row instance is focused.
                        FocusInside(PersonDialog.GetVisualDescendants().OfType<Control>()
                            .FirstOrDefault(c => ReferenceEquals(c.DataContext, target)) ?? PersonDialog);
                    }
                }, global::Avalonia.Threading.DispatcherPriority.Loaded);
            }

            // The void prompt is tracked through Slip.IsVoidOpen rather than an IsOpen flag of its
            // own.
            if (model.Slip.IsVoidOpen && !voidWasOpen)
            {
                global::Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => VoidChoices.FocusFirst(),
                    global::Avalonia.Threading.DispatcherPriority.Loaded);
            }

            if (model.Share.IsOpen && !shareWasOpen)
            {
                global::Avalonia.Threading.Dispatcher.UIThread.Post(() => FocusInside(ShareDialog),
                    global::Avalonia.Threading.DispatcherPriority.Loaded);
            }

            // All eight flags are refreshed on every notification, whichever model raised it, so
            // each opening edge is seen once.
            payWasOpen = model.Pay.IsOpen;
            everyoneWasOpen = model.Everyone.IsOpen;
            advanceWasOpen = model.Advance.IsOpen;
            loanWasOpen = model.Loan.IsOpen;
            openingWasOpen = model.Opening.IsOpen;
            personWasOpen = model.Person.IsOpen;
            voidWasOpen = model.Slip.IsVoidOpen;
            shareWasOpen = model.Share.IsOpen;
        }

        /// <summary>
        /// A paycheck lands in the books, so a working hour half-typed in a box is written
        /// down first.
        /// </summary>
        private void CommitTimes()
        {
            // Every TimeBox anywhere in this page's visual tree is committed, not only those in
            // the open dialog.
            foreach (TimeBox box in this.GetVisualDescendants().OfType<TimeBox>())
            {
                box.Commit();
            }
        }

        private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
        {
            StaffPayPageViewModel? model = Model;
            if (model is null)
            {
                return;
            }

            // The save key acts only while a dialog is open. Half-typed times are committed before
            // SaveAsync starts, so the save includes them.
            if (model.PageKeys.Matches(TalroVia.Application.Sales.SalesCommand.PageSave, e) && model.IsAnyDialogOpen)
            {
                e.Handled = true;
                CommitTimes();
                PayViewTasks.Observe(model.SaveAsync());
                return;
            }

            // Search is taken only when no dialog is open and the list with its content is
            // showing; otherwise the key is left unhandled.
            if (model.PageKeys.Matches(TalroVia.Application.Sales.SalesCommand.PageSearch, e) && !model.IsAnyDialogOpen && model.ShowsListView && model.ShowsContent)
            {
                e.Handled = true;
                ListBar.FocusSearch();
            }
        }

        /// <summary>
        /// Escape closes what is open, once, from a control that did not already handle the key.
        /// </summary>
        private void OnKeyDownBubbled(object? sender, KeyEventArgs e)
        {
            if (!e.Handled && e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None
                && Model is StaffPayPageViewModel model)
            {
                // Handled follows Escape's result, so when nothing was closed the key keeps
                // bubbling to outer handlers.
                e.Handled = model.Escape();
            }
        }

        /// <summary>
        /// The dismiss button runs the same close path as Escape and ignores its result.
        /// </summary>
        private void OnDismiss(object? sender, RoutedEventArgs e) => Model?.Escape();

        private void OnGiveAdvance(object? sender, RoutedEventArgs e)
        {
            // A new advance opens only when no other dialog is open; the loan and other Begin
            // handlers below leave that check to the model.
            if (Model is StaffPayPageViewModel model && !model.IsAnyDialogOpen)
            {
                model.OpenAdvance();
            }
        }

        private void OnGiveLoan(object? sender, RoutedEventArgs e) => Model?.BeginLoan();

        private void OnPayEveryone(object? sender, RoutedEventArgs e) => Model?.BeginPayEveryone();

        private void OnRegister(object? sender, RoutedEventArgs e) => Model?.BeginRegister();

        private void OnOpening(object? sender, RoutedEventArgs e) => Model?.BeginOpening();

        private void OnCommission(object? sender, RoutedEventArgs e) => Model?.BeginCommission();

        private void OnPayRow(object? sender, RoutedEventArgs e)
        {
            // The row comes from the clicked control's DataContext; a sender bound to anything
            // other than a PayListRowViewModel does nothing.
            if (Model is StaffPayPageViewModel model && !model.IsAnyDialogOpen
                && (sender as Control)?.DataContext is PayListRowViewModel row)
            {
                model.OpenPay(row.StaffUid);
            }
        }

        private void OnOpenPerson(object? sender, RoutedEventArgs e)
        {
            // Unlike OnPayRow, this does not check whether a dialog is already open.
            if (Model is StaffPayPageViewModel model
                && (sender as Control)?.DataContext is PayListRowViewModel row)
            {
                model.OpenPerson(row.StaffUid);
            }
        }

        private void OnShareNotice(object? sender, RoutedEventArgs e) => Model?.ShareNoticePayslip();

        private void OnVoidKeep(object? sender, RoutedEventArgs e) => Model?.Slip.KeepPayslip();

        private void OnVoidReasonChosen(object? sender, ReasonChosenEventArgs e)
        {
            if (Model is StaffPayPageViewModel model)
            {
                // The chosen reason goes straight to the slip model, and the returned task is
                // handed to PayViewTasks.Observe rather than awaited here.
                PayViewTasks.Observe(model.Slip.ConfirmVoidAsync(e.Reason));
            }
        }
    }
}
