using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The eight ways a day cell can read — matches the web <c>stateClass</c> tones one for one, and each keeps its word
/// beside it rather than standing on the tone alone.
/// </summary>
/// <remarks>
/// Strings and the check mark are not art; neither is the structural ring on a TODAY cell.
/// </remarks>
[EditionFeature(Feature.AttendanceCalendar)]
public enum DayMarkKind
{
    /// <summary>A normal working day, holding no column, with nobody on leave -- drawn empty.</summary>
    Present,
    /// <summary>
    /// HalfDay, Absent and Leave match the DayStatusChoice members of the same name.
    /// </summary>
    HalfDay,
    Absent,
    Leave,
    /// <summary>Replaces the mark: a shop that does not open that weekday is the same every week, and restating it on every cell is visual noise.</summary>
    WeekOff,
    /// <summary>Same reasoning as WeekOff, for an approved holiday covering the day rather than a weekday rule.</summary>
    Holiday,
    /// <remarks>Counts as work kept until somebody says, so the calendar never looks emptier than the truth.</remarks>
    NotMarkedCounts,
    /// <summary>
    /// The unpaid counterpart of NotMarkedCounts.
    /// </summary>
    NotMarkedUnpaid
}
