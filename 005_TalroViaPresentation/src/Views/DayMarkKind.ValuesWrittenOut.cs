/*
 * Attendance marks for a day, adding week off, holiday and two unmarked kinds, counted or unpaid.
 */
namespace TalroVia.Presentation.Views;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Attendance)]
public enum DayMarkKind
{
    Present = 0,
    HalfDay = 1,
    Absent = 2,
    Leave = 3,
    WeekOff = 4,
    Holiday = 5,
    NotMarkedCounts = 6,
    NotMarkedUnpaid = 7,
}
