/*
 * Hands the dialog's Save and Cancel clicks to its report-export view model and gives keyboard
 * focus back once the model confirms or cancels. On each data-context change it moves its event
 * subscriptions to the new model and records the element that had focus, which either event later
 * refocuses.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

[global::TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.ReportExport)]
public sealed partial class ReportExportDialog : global::Avalonia.Controls.UserControl
{
    private IInputElement? opener;
    private ReportExportViewModel? watched;

    public ReportExportDialog()
    {
        InitializeComponent();
        // Each export the page asks about is a new model: the dialog follows it, remembering what had the keyboard
        // so that leaving the dialog gives it back.
        DataContextChanged += (_, _) =>
        {
            // Unsubscribe the previous model so it can no longer move focus.
            if (watched is not null)
            {
                watched.Confirmed -= OnConfirmed;
                watched.CancelRequested -= OnLeft;
            }

            watched = DataContext as ReportExportViewModel;
            if (watched is not null)
            {
                // This is null when the dialog has no top level yet, and then nothing is
                // refocused.
                opener = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
                watched.Confirmed += OnConfirmed;
                watched.CancelRequested += OnLeft;
            }
        };
    }

    private void OnConfirmed(object? sender, ReportExportRequest e) => OnLeft(sender, EventArgs.Empty);

    private void OnLeft(object? sender, EventArgs e)
    {
        var target = opener;
        // Cleared first, so a second event finds nothing and cannot refocus again.
        opener = null;
        if (target is not null)
        {
            // Posting defers the focus change until the raising handler has returned.
            Dispatcher.UIThread.Post(() => target.Focus(NavigationMethod.Unspecified), DispatcherPriority.Input);
        }
    }

    /// <summary>
    /// Does nothing when the data context is not a ReportExportViewModel.
    /// </summary>
    private void OnSave(object? sender, RoutedEventArgs e) => (DataContext as ReportExportViewModel)?.Confirm();

    private void OnCancel(object? sender, RoutedEventArgs e) => (DataContext as ReportExportViewModel)?.Cancel();
}
