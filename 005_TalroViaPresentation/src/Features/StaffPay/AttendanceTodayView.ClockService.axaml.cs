/*
 * Shows today's attendance sessions and lets the user clock in or out. When the view is attached
 * to the visual tree it starts a one-second timer and loads today's data from the attendance
 * service. LoadAsync turns each session into a row view model, stores the open session's id, local
 * clock-in time and staff id in shared fields, sets the status text, and enables one of the two
 * buttons. The timer reads those fields each second to redraw the elapsed counter. After a
 * successful service call, the clock-in and clock-out handlers reload so that the fields and
 * buttons follow the new list.
 */
using System;
using System.Globalization;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// "Attendance Today" screen for the Back-Office. Shows clock-in
/// time, status, a real-time elapsed-time counter for any still-active
/// session, and any flag (late/early/weekend/overtime), with a one-tap
/// Clock In / Clock Out quick action. Uses a 1-second
/// <see cref="DispatcherTimer"/> that is stopped when the view is
/// detached from the visual tree. Capability-gated.
/// </summary>
[EditionFeature(Feature.StaffAttendance)]
public sealed partial class AttendanceTodayView : UserControl
{
    private readonly IAttendanceService _service;

    /// <summary>
    /// These three fields are filled by LoadAsync from the session that has no clock-out time, and
    /// all of them are cleared when there is no such session.
    /// </summary>
    private int? _activeSessionId;
    private DateTimeOffset? _activeClockInLocal;
    private Guid? _activeStaffId;

    public AttendanceTodayView(IAttendanceService attendance)
    {
        _service = attendance;
        InitializeComponent();
        AttachedToVisualTree += OnAttached;
        DetachedFromVisualTree += OnDetached;
    }

    private void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // A new timer is created on every attach, and OnDetached discards it, so the view can be
        // detached and attached again without a second tick handler firing.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => TickDuration();
        _timer.Start();
        _ = LoadAsync();
    }

    private void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        _timer?.Stop();
        _timer = null;
    }

    private DispatcherTimer? _timer;

    /// <summary>
    /// Looks in the name scope first and falls back to a search of logical descendants by Name.
    /// This finds controls that are placed where the name scope lookup does not reach.
    /// </summary>
    private T? FindNamed<T>(string name) where T : Control =>
        this.FindControl<T>(name)
        ?? this.GetLogicalDescendants().OfType<T>().FirstOrDefault(c => c.Name == name);

    private void TickDuration()
    {
        var el = FindNamed<TextBlock>("DurationText");
        if (el is null) return;
        // With no open session, the counter shows a dash instead of a stale time.
        if (_activeSessionId is null || _activeClockInLocal is null)
        {
            el.Text = "—";
            return;
        }
        // Uses the difference between now and the local clock-in time. For example, a clock-in at
        // 08:15:00 read at 10:20:05 gives 02:05:05, which is shown as "2:05:05".
        var elapsed = DateTimeOffset.Now - _activeClockInLocal.Value;
        el.Text = elapsed.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture);
    }

    public void RefreshFromNavigation() => _ = LoadAsync();

    private async System.Threading.Tasks.Task LoadAsync()
    {
        var list = FindNamed<ItemsControl>("SessionsList");
        var todayLabel = FindNamed<TextBlock>("TodayLabel");
        var status = FindNamed<TextBlock>("StatusText");
        var spinner = FindNamed<Control>("Spinner");
        var clockInBtn = FindNamed<Button>("ClockInBtn");
        var clockOutBtn = FindNamed<Button>("ClockOutBtn");
        // Without the list or the date label it returns before showing the spinner, so the spinner
        // is never left visible.
        if (list is null || todayLabel is null) return;
        todayLabel.Text = DateTime.Today.ToString("dddd, d MMMM yyyy", CultureInfo.GetCultureInfo("id-ID"));

        if (spinner is not null) spinner.IsVisible = true;
        try
        {
            var dto = await _service.GetTodayAsync();
            var vms = new ObservableCollection<AttendanceSessionVm>();
            AttendanceSessionDto? active = null;
            foreach (var s in dto.Sessions)
            {
                vms.Add(new AttendanceSessionVm(s));
                // When several sessions are open, the one that comes last in the list becomes the
                // active session.
                if (s.ClockOutAt is null) active = s;
            }
            list.ItemsSource = vms;

            if (active is not null)
            {
                _activeSessionId = active.Id;
                _activeClockInLocal = active.ClockInAt.ToLocalTime();
                _activeStaffId = active.StaffId;
                SetStatus("claude_sessions_active_session_running");
            }
            else
            {
                _activeSessionId = null;
                _activeClockInLocal = null;
                _activeStaffId = null;
                SetStatus(dto.Sessions.Count == 0 ? "claude_sessions_no_sessions_today" : "claude_sessions_all_closed");
            }

            // Clock In is enabled only when no session is open, and Clock Out only when one is.
            if (clockInBtn is not null) clockInBtn.IsEnabled = active is null;
            if (clockOutBtn is not null) clockOutBtn.IsEnabled = active is not null;
            // Redraws the counter at once instead of waiting up to a second for the next tick.
            TickDuration();
        }
        catch (Exception ex) when (IsTransient(ex))
        {
            SetStatus("claude_sessions_error_transient");
        }
        catch
        {
            SetStatus("claude_sessions_error_generic");
        }
        finally
        {
            if (spinner is not null) spinner.IsVisible = false;
        }
    }

    private void SetStatus(string resourceKey)
    {
        var status = FindNamed<TextBlock>("StatusText");
        if (status is null) return;
        status.Text = (string?)Avalonia.Application.Current?.FindResource(resourceKey);
    }

    private async void OnClockIn(object? sender, RoutedEventArgs e)
    {
        // Does nothing until a load has stored a staff id from an open session.
        if (_activeStaffId is null) return;
        var status = this.FindControl<TextBlock>("StatusText");
        if (status is not null) status.Text = (string?)Avalonia.Application.Current?.FindResource("claude_sessions_clocking_in");
        try
        {
            await _service.ClockInAsync(_activeStaffId.Value);
            SetStatus("claude_sessions_clocked_in");
            // Reloads only after the service call succeeds. On failure the earlier list, fields
            // and buttons stay as they were.
            await LoadAsync();
        }
        catch
        {
            SetStatus("claude_sessions_error_generic");
        }
    }

    private async void OnClockOut(object? sender, RoutedEventArgs e)
    {
        if (_activeStaffId is null) return;
        var status = this.FindControl<TextBlock>("StatusText");
        if (status is not null) status.Text = (string?)Avalonia.Application.Current?.FindResource("claude_sessions_clocking_out");
        try
        {
            await _service.ClockOutAsync(_activeStaffId.Value);
            SetStatus("claude_sessions_clocked_out");
            await LoadAsync();
        }
        catch
        {
            SetStatus("claude_sessions_error_generic");
        }
    }

    /// <summary>
    /// TaskCanceledException and ApiException are matched by their simple type name, so any
    /// exception type with one of those names counts, whatever its namespace.
    /// </summary>
    private static bool IsTransient(Exception ex) =>
        ex is System.Net.Http.HttpRequestException
        || ex is TimeoutException
        || (ex.GetType().Name is "TaskCanceledException" or "ApiException");
}

public sealed class AttendanceSessionVm
{
    public AttendanceSessionVm(AttendanceSessionDto dto)
    {
        ClockIn = dto.ClockInAt.ToLocalTime().ToString("HH:mm");
        ClockOut = dto.ClockOutAt?.ToLocalTime().ToString("HH:mm") ?? "—";
        // Early, Late, Weekend and Overtime each map to their own resource key, and every other
        // status uses the plain clocked-in key. A key with no resource gives an empty string.
        StatusText = (string?)Avalonia.Application.Current?.FindResource(dto.Status switch
        {
            AttendanceSessionStatus.Early => "claude_sessions_status_early",
            AttendanceSessionStatus.Late => "claude_sessions_status_late",
            AttendanceSessionStatus.Weekend => "claude_sessions_status_weekend",
            AttendanceSessionStatus.Overtime => "claude_sessions_status_overtime",
            _ => "claude_sessions_status_in",
        }) ?? "";
        Flag = dto.ExceptionReason ?? "";
        // A reason that is only whitespace still appears in Flag, but HasFlag is false for it.
        HasFlag = !string.IsNullOrWhiteSpace(dto.ExceptionReason);
        IsActive = dto.ClockOutAt is null;
    }

    public string ClockIn { get; }
    public string ClockOut { get; }
    public string StatusText { get; }
    public string Flag { get; }
    public bool HasFlag { get; }
    public bool IsActive { get; }
}
