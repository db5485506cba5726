/*
 * Code-behind for a payment dialog whose handlers pass button and focus events on to the
 * PayDialogViewModel in DataContext, doing nothing when there is none. Async model calls go to
 * PayViewTasks.Observe rather than being awaited. Save-and-exit first commits every TimeBox so
 * pending edits reach the model before saving.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;
using System.Linq;

namespace TalroVia.Presentation.Features.StaffPay
{
    [EditionFeature(Feature.PayrollPayment)]
    public sealed partial class PayDialogView : UserControl
    {
        public PayDialogView() => InitializeComponent();

        /// <summary>
        /// Null when DataContext is missing or of another type, which makes each handler a no-op.
        /// </summary>
        PayDialogViewModel? Model => DataContext as PayDialogViewModel;

        private void CommitTimes()
        {
            // Searches the whole visual subtree, so TimeBoxes nested inside line rows are
            // committed too.
            foreach (var box in this.GetVisualDescendants()
                .OfType<TimeBox>())
            {
                box.Commit();
            }
        }

        private void OnCancel(object? sender, RoutedEventArgs e) => Model?.Cancel();
        private void OnMake(object? sender, RoutedEventArgs e)
        {
            if (Model is { } m) PayViewTasks.Observe(m.SaveAsync());
        }
        private void OnToday(object? sender, RoutedEventArgs e) => Model?.GoToday();
        private void OnWeekEnd(object? sender, RoutedEventArgs e) => Model?.GoWeekEnd();
        private void OnMonthEnd(object? sender, RoutedEventArgs e) => Model?.GoMonthEnd();
        private void OnInstead(object? sender, RoutedEventArgs e) => Model?.PayUpToInstead();

        private void OnSaveExit(object? sender, RoutedEventArgs e)
        {
            if (Model is not { } m) return;
            CommitTimes();
            PayViewTasks.Observe(m.SaveExitAsync());
        }

        private void OnAddLine(object? sender, RoutedEventArgs e) => Model?.AddLine();
        private void OnRemoveLine(object? sender, RoutedEventArgs e)
        {
            // The row to remove is the clicking control's DataContext; senders bound to anything
            // else are ignored.
            if (Model is { } m
                && (sender as Control)?.DataContext is PayLineEditorViewModel line)
            {
                PayViewTasks.Observe(m.RemoveLineAsync(line));
            }
        }

        private void OnLineLostFocus(object? sender, RoutedEventArgs e)
        {
            if (Model is { } m) PayViewTasks.Observe(m.CommitLinesAsync());
        }
    }
}
