using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// The manager's daily attendance screen: switching the date reloads the
/// day's table (absent staff show up as "not marked"), and each row lets
/// the manager set present / late / leave / absent, mark a half day, and
/// record the actual times — with "came at" pre-filled from the period's
/// start when they gave one.
/// </summary>
[EditionFeature(Feature.Attendance)]
public sealed partial class AttendanceTodayView : UserControl
{
    public AttendanceTodayView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// "Came" button on a row: save the row's status with today's clock
    /// time (HH:mm). The manager isn't asked for HH:mm strings — pressing
    /// the button means "this person arrived now."
    /// </summary>
    private async void OnCameIn(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Only buttons inside a row template carry a MarkAttendanceRowViewModel as DataContext;
        // any other sender, or a page without its view model, is ignored.
        if (sender is not Button { DataContext: MarkAttendanceRowViewModel row } || DataContext is not AttendanceTodayViewModel vm)
        {
            return;
        }
        DateTimeOffset now = DateTimeOffset.Now;
        string clock = now.ToString("HH:mm");
        // Editing an existing row: pre-fill the MARK drawer instead of
        // stamping. The manager still has to press Save in the drawer.
        if (row.DayStatus is not null && row.CameAt is not null)
        {
            vm.StatusAdd = row.DayStatus;
            // Stored times are strings; anything TimeOnly cannot parse, including a null left-at,
            // leaves the drawer field empty rather than throwing.
            vm.CameAtAdd = TimeOnly.TryParse(row.CameAt, out TimeOnly cameTime) ? cameTime : (TimeOnly?)null;
            vm.LeftAtAdd = TimeOnly.TryParse(row.LeftAt, out TimeOnly leftTime) ? leftTime : (TimeOnly?)null;
            vm.NoteAdd = row.Note ?? string.Empty;
            vm.AddEmployee = row;
            vm.IsAdding = true;
            // Focus the came-at time box so the keyboard is the input device.
            TimeBox? cameBox = this.FindControl<TimeBox>("CameAtTime");
            cameBox?.TextBoxChild?.Focus();
            return;
        }
        // Mark the row in the UI, then let the manager type a more
        // precise clock time if needed.
        row.DayStatus = "Present";
        row.CameAt = clock;
        await vm.CommitCameAcceptedAsync();
        // Posted so the focus move runs after the awaited commit and any layout it triggers,
        // instead of against controls being rebuilt.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            this.TransferFocusToAdjacent(this.FindControl<TimeBox>("CameAtTime"), NavigationDirection.Next));
    }

    /// <summary>
    /// "Left" button: stamp "now" as the row's left-at value and persist
    /// it immediately. An already-marked row opens the mark drawer instead.
    /// </summary>
    private async void OnLeft(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: MarkAttendanceRowViewModel row } || DataContext is not AttendanceTodayViewModel vm)
        {
            return;
        }
        string clock = DateTimeOffset.Now.ToString("HH:mm");
        // Same UX as Came: if the row is already marked, pre-fill the
        // MARK drawer (status + left-time) instead of stamping; the
        // manager then corrects the clock and presses Save.
        if (row.DayStatus is not null && row.CameAt is not null)
        {
            vm.StatusAdd = row.DayStatus;
            vm.CameAtAdd = TimeOnly.TryParse(row.CameAt, out TimeOnly arrivedTime) ? arrivedTime : (TimeOnly?)null;
            vm.LeftAtAdd = TimeOnly.TryParse(row.LeftAt, out TimeOnly leftTime) ? leftTime : (TimeOnly?)null;
            vm.NoteAdd = row.Note ?? string.Empty;
            vm.AddEmployee = row;
            vm.IsAdding = true;
            // Focus the came-at time box (see OnCameIn above).
            TimeBox? cameBox = this.FindControl<TimeBox>("CameAtTime");
            cameBox?.TextBoxChild?.Focus();
            return;
        }
        // Otherwise stamp the left-at time and save.
        row.LeftAt = clock;
        await vm.CommitLeftAcceptedAsync();
        // Put focus on the row's Edit button so [Enter] = "edit this row"
        // and not "mark Left" again.
        if (row.CanEdit && this.FindControl<Button>("RowEdit") is { } editButton)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() => editButton.Focus());
        }
    }

    /// <summary>
    /// Move keyboard focus to a neighbouring control.
    /// </summary>
    public bool TryMoveFocus(Control from, NavigationDirection direction) =>
        this.TransferFocusToAdjacent(from, direction);

    private async void OnAddKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter commits only while MarkCommand can execute; it is not marked handled, so the key
        // keeps travelling to other handlers.
        if (e.Key == Key.Enter && DataContext is AttendanceTodayViewModel { MarkCommand: { } mark } vm
            && mark.CanExecute(null))
        {
            // Enter saves the marking wherever focus is now, without a
            // second Tab-to-Save.
            await vm.CommitMarkAcceptedAsync();
            return;
        }
        // Any key other than Enter or Escape, or Escape with no cancel command, falls through
        // untouched.
        if (e.Key != Key.Escape || DataContext is not AttendanceTodayViewModel { MarkCancelCommand: { } cancel } model)
        {
            return;
        }
        // Esc closes the mark drawer, like the Cancel button.
        model.MarkCancelCommand?.Execute(null);
        e.Handled = true;
        // Put focus back on the row's Edit button so the user can keep
        // working with the keyboard after cancelling without a page-
        // level Tab dance.
        if (this.FindControl<Button>("RowEdit") is { IsVisible: true } editButton)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() => editButton.Focus());
        }
    }

    /// <summary>
    /// Page-wide Space shortcut; it does nothing at all while MarkCommand is missing or cannot
    /// execute, so Space keeps its normal meaning then.
    /// </summary>
    private async void OnEmployeeGridKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not AttendanceTodayViewModel { MarkCommand: { } mark } || !mark.CanExecute(null))
        {
            return;
        }
        // This handler is the page-wide fallback for Space: whichever
        // row currently holds the highlight, Space drops the mark
        // flash onto that row and marks it.
        if (e.Key == Key.Space)
        {
            // Marked handled before the await, while the key is still routing. The flash runs
            // before the mark so it shows while the command is awaited.
            e.Handled = true;
            GlowSelectedRow();
            await mark.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// Drops a brief focus-halo flash onto whichever DataGrid row
    /// currently holds selection, so the user sees which row the
    /// keyboard shortcut is acting on. Drives off the selected entry,
    /// not pointer position — Space may operate on a row purely because
    /// keyboard navigation left it highlighted, and highlight != hover.
    /// </summary>
    private void GlowSelectedRow()
    {
        if (DataContext is not AttendanceTodayViewModel vm
            || vm.Rows.CurrentEntry is not MarkAttendanceRowViewModel selected
            || this.FindControl<DataGrid>("EmployeeGrid") is not { IsVisible: true } grid)
        {
            return;
        }
        // The selected entry may have no realised row, for example when it is scrolled out of
        // view; then nothing flashes.
        DataGridRow? row = grid.RowAt(selected);
        if (row is null)
        {
            return;
        }
        row.Classes.Set("att-glow", true);
        // The 300 ms timer always clears the class, so repeated presses never leave a row glowing.
        Avalonia.Threading.DispatcherTimer.RunOnce(() => row.Classes.Set("att-glow", false), TimeSpan.FromMilliseconds(300));
    }

    /// <summary>
    /// The email composer's "+ Add recipient" (+ Enter): parse the
    /// draft box's text into the To-chips — many addresses split at once
    /// on , ; whitespace, newlines.
    /// </summary>
    public void AddRecipient_Click(object? sender, System.EventArgs e)
    {
        if (this.FindControl<TextBox>("ComposeDraftBox") is not { } draft)
        {
            return;
        }
        // Blank or whitespace-only text is not sent, yet the box is still cleared and refocused so
        // the composer stays ready for typing.
        if (!string.IsNullOrWhiteSpace(draft.Text) && DataContext is AttendanceTodayViewModel vm)
        {
            vm.Compose.AddToText?.Execute(draft.Text);
        }
        draft.Text = string.Empty;
        draft.Focus();
    }

    /// <summary>
    /// Enter while typing a recipient commits it as a chip. Manual
    /// handler (TextBox has no Enter binding), so the key is marked
    /// handled.
    /// </summary>
    public void ComposeDraftBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        // The sender is passed through unchanged; AddRecipient_Click finds the draft box by name
        // and does not use the sender.
        AddRecipient_Click(sender, System.EventArgs.Empty);
        e.Handled = true;
    }
}
