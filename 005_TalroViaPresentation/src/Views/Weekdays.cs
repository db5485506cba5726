using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Seven open/closed answers, drawn as seven bits on <see cref="AttendanceSettingsPanel"/>. Four screens name one of
/// them, so each resolves to the constant their port reads and a literal is never what holds it.
/// </summary>
/// <remarks>
/// The bit values are the attendance settings' <c>OpenWeekdays</c> encoding itself and must not change.
/// </remarks>
[EditionFeature(Feature.AttendanceCalendar)]
[System.Flags]
public enum Weekdays { None = 0, Monday = 1, Tuesday = 2, Wednesday = 4, Thursday = 8, Friday = 16, Saturday = 32, Sunday = 64 }
