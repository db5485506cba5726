using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace TalroVia.Presentation.Features.StaffPay;

using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

/// <summary>
/// Every staff member's day on one screen. It renders the day and, for the three
/// deliberate things (clock one person in, clock one person out, type out a missing exit), forwards the
/// gesture to the day's model.
/// </summary>
public sealed partial class AttendanceTodayView : UserControl
{
    public AttendanceTodayView() => InitializeComponent();

    /// <summary>
    /// Null until an AttendanceTodayViewModel is bound, so the navigation handlers do nothing
    /// before then.
    /// </summary>
    private AttendanceTodayViewModel? Model => DataContext as AttendanceTodayViewModel;

    // Hands a running task to ViewTasks, tagged with this file.
    private static void Observe(System.Threading.Tasks.Task running)
        => ViewTasks.Observe(running, "/_/src/Presentation/Features/StaffPay/AttendanceTodayView.axaml.cs");

    private void OnPrevious(object? sender, RoutedEventArgs e) => Model?.GoPrevious();
    private void OnNext(object? sender, RoutedEventArgs e) => Model?.GoNext();
    private void OnToday(object? sender, RoutedEventArgs e) => Model?.GoToday();
    private void OnMarkEveryone(object? sender, RoutedEventArgs e) => Model?.BeginMarkEveryone();

    /// <summary>The row's “They came in” button: clocks that one colleague in.</summary>
    private void OnCameIn(object? sender, RoutedEventArgs e)
    {
        // The row comes from the clicked button's DataContext, so the button must sit inside a row
        // template; any other sender is ignored.
        if ((sender as Control)?.DataContext is AttendanceTodayRowViewModel row) row.Clock(cameIn: true);
    }

    /// <summary>The row's “Leave” button: clocks that one colleague out.</summary>
    private void OnLeft(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is AttendanceTodayRowViewModel row) row.Clock(cameIn: false);
    }

    /// <summary>Enter in a time box commits its text; focus stays put.</summary>
    private void OnTimeKeyDown(object? sender, KeyEventArgs e)
    {
        // Marking Enter as handled keeps it from bubbling up to parent controls after the commit.
        if (e.Key == Key.Enter && sender is TimeBox timeBox) { timeBox.Commit(); e.Handled = true; }
    }

    /// <summary>
    /// Commits every time box first, so a time still being typed reaches the model, then saves the
    /// missing exit of that strip.
    /// </summary>
    private void OnSaveExit(object? sender, RoutedEventArgs e)
    {
        // Does nothing when the view has no day model or the button's DataContext is not a
        // missing-exit strip; no box is committed in that case.
        if (Model is not { } model || (sender as Control)?.DataContext is not MissingExitStripViewModel exitRow) return;
        // Every time box in the view is committed, not only the strip's own, so a half-typed time
        // anywhere reaches the model before the save reads it. Committing after the save starts
        // would leave that text out.
        foreach (TimeBox timeBox in this.GetVisualDescendants().OfType<TimeBox>()) timeBox.Commit();
        Observe(model.SaveExitAsync(exitRow));
    }
}
