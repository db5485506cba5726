using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The choosable day statuses, in the panel's order: only days somebody says anything about are ever stored, so
/// "nobody marked" is never chosen and never appears here.
/// </summary>
[EditionFeature(Feature.AttendanceCalendar)]
public enum DayStatusChoice { Present, HalfDay, Absent, Leave }
