using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// One day's column header: the day-of-month and the weekday stacked.
/// </summary>
[EditionFeature(Feature.StaffAttendance)]
public sealed record AttendanceDayHeader(
    string Number, string Weekday, bool IsSunday, bool IsToday);

/// <summary>One legend entry: what a letter means, and whether it is paid.</summary>
[EditionFeature(Feature.StaffAttendance)]
public sealed record AttendanceLegendItem(
    DayMarkKind Kind, string Letter, string Name, bool IsPaid)
{
    /// <summary>
    /// Exactly the inverse of IsPaid: every legend entry is either paid or a mark, never both.
    /// </summary>
    public bool IsMark => !IsPaid;
}
