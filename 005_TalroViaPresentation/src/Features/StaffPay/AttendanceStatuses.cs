using System;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// The four words a manager can say a worker was each day, mapped between
/// the book's stored statuses and the cells' choices and marks.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public static class AttendanceStatuses
{
    /// <summary>A recorded status, as the cell draws it.</summary>
    public static DayStatusChoice ChoiceOf(DayStatus status) => status switch
    {
        DayStatus.Present => DayStatusChoice.Present,
        DayStatus.HalfDay => DayStatusChoice.HalfDay,
        DayStatus.Absent => DayStatusChoice.Absent,
        DayStatus.Leave => DayStatusChoice.Leave,
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, null),
    };

    /// <summary>A picked choice, as the book stores it.</summary>
    public static DayStatus StatusOf(DayStatusChoice choice) => choice switch
    {
        DayStatusChoice.Present => DayStatus.Present,
        DayStatusChoice.HalfDay => DayStatus.HalfDay,
        DayStatusChoice.Absent => DayStatus.Absent,
        DayStatusChoice.Leave => DayStatus.Leave,
        _ => throw new ArgumentOutOfRangeException(nameof(choice), choice, null),
    };

    /// <summary>The cell's body for a day, or <c>null</c> when it has nothing to say.</summary>
    public static DayStatusChoice? ChoiceOf(AttendanceDayKind kind) => kind switch
    {
        AttendanceDayKind.Present => DayStatusChoice.Present,
        AttendanceDayKind.HalfDay => DayStatusChoice.HalfDay,
        AttendanceDayKind.Absent => DayStatusChoice.Absent,
        AttendanceDayKind.PaidLeave => DayStatusChoice.Leave,
        _ => null,
    };

    /// <summary>
    /// The cell's body for a headcount-only day — the same marks, the
    /// operator's words — or <c>null</c> when it has nothing to say. An
    /// unmarked day's mark depends on whether it earns nothing when unmarked.
    /// </summary>
    public static DayMarkKind? MarkOf(
        AttendanceDayKind kind, bool earnsNothingWhenUnmarked) => kind switch
    {
        AttendanceDayKind.Present => DayMarkKind.Present,
        AttendanceDayKind.HalfDay => DayMarkKind.HalfDay,
        AttendanceDayKind.Absent => DayMarkKind.Absent,
        AttendanceDayKind.PaidLeave => DayMarkKind.Leave,
        AttendanceDayKind.WeekOff => DayMarkKind.WeekOff,
        AttendanceDayKind.Holiday => DayMarkKind.Holiday,
        AttendanceDayKind.NotMarked => earnsNothingWhenUnmarked
            ? DayMarkKind.NotMarkedUnpaid : DayMarkKind.NotMarkedCounts,
        _ => null,
    };
}
