using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using TalroVia.Application.Input;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using static TalroVia.Presentation.Localisation.StaffAttendanceStringKeys;
using static TalroVia.Presentation.Localisation.StaffPayVerdictStringKeys;
using static TalroVia.Presentation.Localisation.StaffPaySharedStringKeys;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// The Staff Attendance register's wording in the operator's own language:
/// its words, its shared status names, their key labels, the dates, times
/// and work spans formatted for the active locale, and the lines a refusal
/// is shown in.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed class AttendanceWording
{
    private readonly StaffAttendanceServices services;

    public AttendanceWording(StaffAttendanceServices services)
    {
        // Checked before anything reads from the services, so a missing bundle fails at
        // construction and not on the first word drawn.
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;

        // The time rule, the date rule and the key table are all built once from the services
        // given here. They are not rebuilt when a property is read later.
        TimeRule = new TimeRule(services.Formatter.Profile);
        // The date rule and the time rule read the same formatter profile, so typed dates and
        // clock times follow the same locale as the formatted text.
        DateRule = InputRules.Date(services.Formatter.Profile);
        // The key table is named by the page and lists the two commands whose labels SaveKey and
        // MarkEveryoneKey look up. A command missing here would have no label entry in this table.
        Keys = new PageKeys(
            services.Localiser, "attendance",
            SalesCommand.PageSave, SalesCommand.AttendanceMarkEveryone);
    }

    /// <summary>The screen's own key table.</summary>
    public PageKeys Keys { get; }

    /// <summary>The clock rule, derived from the formatter's profile.</summary>
    public TimeRule TimeRule { get; }

    /// <summary>The date rule, derived from the formatter's profile.</summary>
    public IInputRule DateRule { get; }

    /// <summary>
    /// Exposed so the view formats counts and dates with the same formatter that every method here
    /// uses.
    /// </summary>
    public IValueFormatter Formatter => services.Formatter;

    /// <summary>The Escape key's label.</summary>
    public string EscapeKey =>
        services.Localiser.Text(StringKeys.SalesKeyEscape);

    /// <summary>The save command's key label.</summary>
    public string SaveKey => Keys.Label(SalesCommand.PageSave);

    /// <summary>The "mark them all" command's key label.</summary>
    public string MarkEveryoneKey => Keys.Label(SalesCommand.AttendanceMarkEveryone);

    /// <summary>Every word the page draws, indexed by its contract name.</summary>
    public IReadOnlyDictionary<string, string> Words() =>
        StaffAttendanceStringKeys.Labels.ToDictionary(pair => pair.Key, pair => services.Localiser.Text(pair.Value));

    /// <summary>One word of the page, its own arguments named.</summary>
    public string Text(ResourceKey key, params (string Name, string Value)[] arguments) =>
        arguments.Length == 0
            ? services.Localiser.Text(key)
            : services.Localiser.Text(key, Arguments(arguments));

    /// <summary>A pluralised phrase.</summary>
    public string Plural(ResourceKey key, int count, params (string Name, string Value)[] arguments) =>
        services.Localiser.Plural(key, count, Arguments(arguments));

    /// <summary>
    /// One minute of the business day as the operator's own clock reads it:
    /// 09:30 arrives as 570; minutes past midnight wrap to the next day.
    /// </summary>
    public string Time(int minute) => TimeRule.Format(TimeOf(minute));

    /// <summary>One minute as the clock reads it, the hours wrapping at midnight.</summary>
    public static TimeOnly TimeOf(int minute) =>
        new((minute / 60) % 24, minute % 60);

    /// <summary>"9h", "7h 45m" — never a decimal, never a long unit.</summary>
    public string Duration(int minutes)
    {
        // Division truncates toward zero, so 465 gives 7 hours and 45 left over, and -90 gives -1
        // and -30. Callers are expected to pass a non-negative span.
        int hours = minutes / 60;
        int rest = minutes % 60;

        // Only a whole number of hours takes the hours-only phrase, so 540 reads as 9 hours and 0
        // reads as 0 hours rather than as an empty string.
        return rest == 0
            ? Text(DurationHours, ("hours", Formatter.Count(hours)))
            : Text(DurationHoursMinutes,
                ("hours", Formatter.Count(hours)),
                ("minutes", Formatter.Count(rest)));
    }

    /// <summary>A day with its short weekday and short month name.</summary>
    public string ShortDate(DateOnly day) =>
        Text(DateShort,
            ("weekday", Formatter.Calendar.ShortDays[(int)day.DayOfWeek]),
            ("day", Formatter.Count(day.Day)),
            ("month", Formatter.Calendar.ShortMonths[day.Month - 1]));

    /// <summary>A day with its full weekday and the business date.</summary>
    public string LongDate(DateOnly day) =>
        Text(DateLong,
            ("weekday", Formatter.Calendar.Days[(int)day.DayOfWeek]),
            ("date", Formatter.BusinessDate(day)));

    /// <summary>The register's title for one month.</summary>
    public string MonthTitle(int year, int month) =>
        Text(RegisterTitle,
            ("month", Formatter.Calendar.Months[month - 1]),
            ("year", year.ToString(CultureInfo.InvariantCulture)));

    /// <summary>A person's first name for a plain sentence.</summary>
    public static string FirstName(string name)
    {
        // A null name throws here rather than giving an empty word.
        string trimmed = name.Trim();
        int space = trimmed.IndexOf(' ');

        // The trim leaves no leading space, so the index is either -1 or past the first letter. No
        // space, or an empty name, returns the whole trimmed text. "Ana Maria" gives "Ana". Only a
        // plain space splits the name, not a tab.
        return space <= 0 ? trimmed : trimmed[..space];
    }

    /// <summary>Names list the way the operator's own locale lists them.</summary>
    public string Join(IEnumerable<string> names) =>
        string.Join(services.Localiser.Text(ListSeparator), names);

    /// <summary>
    /// A day's status word from its domain value — the shared attendance
    /// vocabulary of the staff-pay area.
    /// </summary>
    public string Status(DayStatus status) =>
        services.Localiser.Text(StatusLabel(AttendanceStatuses.ChoiceOf(status)));

    /// <summary>
    /// A headcount-only day's own word: an unsaved day reads "Not marked",
    /// a marked bucket its status, Weekly off and Holiday theirs.
    /// </summary>
    public string KindWord(AttendanceDayKind kind) => kind switch
    {
        AttendanceDayKind.Present => Status(DayStatus.Present),
        AttendanceDayKind.HalfDay => Status(DayStatus.HalfDay),
        AttendanceDayKind.Absent => Status(DayStatus.Absent),
        AttendanceDayKind.PaidLeave => Status(DayStatus.Leave),
        AttendanceDayKind.WeekOff => services.Localiser.Text(NameWeekOff),
        AttendanceDayKind.Holiday => services.Localiser.Text(NameHoliday),
        _ => services.Localiser.Text(StatusNotMarked),
    };

    /// <summary>
    /// The line a refusal puts in the cell: the not-a-coordinator line,
    /// the locked line, or the general refusal — each from its own string.
    /// </summary>
    public string Refusal<T>(GuardedOutcome<T> outcome) => outcome.Verdict switch
    {
        GuardVerdict.Executed => null,
        GuardVerdict.PermissionDenied => services.Localiser.Text(NotCoordinator),
        GuardVerdict.LicenceLocked => services.Localiser.Text(AccessStringKeys.LockedBackOffice),
        _ => services.Localiser.Text(StaffAttendanceStringKeys.Refused),
    };

    /// <summary>The added-employee and withdraw flows' own word; <c>null</c> where there is none to give.</summary>
    public string Refusal(StaffPayVerdict verdict) =>
        verdict is not StaffPayVerdict.NotCoordinator
        && StaffPayVerdictText.KeyOf(verdict) is { } key
            ? services.Localiser.Text(key)
            : null;

    /// <summary>The month stream's own word; <c>null</c> on allowed.</summary>
    public string Refusal(StaffPayReadVerdict verdict) =>
        StaffPayVerdictText.KeyOf(verdict) is { } key
            ? services.Localiser.Text(key)
            : null;

    /// <summary>
    /// Text skips this when there are no arguments. Plural always builds the map, even an empty
    /// one, so the localiser always gets a dictionary for the count phrase.
    /// </summary>
    private static Dictionary<string, string> Arguments(
        (string Name, string Value)[] arguments)
    {
        // Sized to the argument count, since each pair adds at most one entry.
        Dictionary<string, string> named = new(arguments.Length);
        foreach ((string name, string value) in arguments)
        {
            // The indexer overwrites a name that is already present, so a repeated argument name
            // keeps its last value instead of throwing as Add would.
            named[name] = value;
        }

        return named;
    }
}
