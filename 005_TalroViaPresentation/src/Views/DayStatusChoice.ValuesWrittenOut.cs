/*
 * Day statuses to choose, equal by name and number to DayMarkKind's first four.
 */
namespace TalroVia.Presentation.Views;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Attendance)]
public enum DayStatusChoice
{
    Present = 0,
    HalfDay = 1,
    Absent = 2,
    Leave = 3,
}
