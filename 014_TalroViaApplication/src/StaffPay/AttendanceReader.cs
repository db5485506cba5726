using TalroVia.Core.Editions;
using TalroVia.Domain.Security;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// Reads the attendance screens' one picture of a range: every person in service on any day of it,
/// each day resolved through <see cref="DayResolver"/> from the stored marks, punches and
/// holidays, so the board, the register, the day page and the reports see the same days the pay
/// does.
/// </summary>
[EditionFeature(Feature.StaffServices)]
public sealed class AttendanceReader
{
    private readonly StaffPayServices services;

    public AttendanceReader(StaffPayServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
    }

    /// <summary>One person over the range: the account, the working pattern on file (null when
    /// none), and one resolved day per calendar day from the start to the end.</summary>
    public sealed record PersonDays(User Person, WorkingPattern? Pattern, IReadOnlyList<ResolvedDay> Days);

    /// <summary>
    /// The people in service on at least one day of <paramref name="from"/>..<paramref name="to"/>
    /// (inclusive), or only <paramref name="staffUid"/> when given, each with every day resolved
    /// against <paramref name="today"/>. A reversed range reads nobody.
    /// </summary>
    public IReadOnlyList<PersonDays> Read(DateOnly from, DateOnly to, DateOnly today, Guid? staffUid = null)
    {
        if (to < from)
        {
            return [];
        }

        IReadOnlyList<User> people = staffUid is { } uid
            ? services.Users.Find(uid) is { } one ? [one] : []
            : services.Users.List();
        if (people.Count == 0)
        {
            return [];
        }

        // Everything is read once for the whole range and narrowed per person in memory.
        var rules = services.Rules.Current;
        var patterns = services.Profiles.WorkingPatterns();
        var marks = services.Attendance.LatestMarks(staffUid, from, to).ToLookup(static m => m.StaffUid);
        var punches = services.Attendance.LatestPunches(staffUid, from, to).ToLookup(static p => p.StaffUid);
        // The holidays that stand, as the pay reads them.
        var holidays = services.Holidays.List(false);

        var read = new List<PersonDays>(people.Count);
        foreach (var person in people)
        {
            // Someone in service on none of the days has no line at all.
            var inService = false;
            for (var day = from; day <= to && !inService; day = day.AddDays(1))
            {
                inService = StaffPayChecks.ServiceVerdict(person, day) is null;
            }

            if (!inService)
            {
                continue;
            }

            var pattern = patterns.FirstOrDefault(p => p.StaffUid == person.Uid);
            var service = ServicePattern.Of(person, pattern, rules);
            var ownMarks = marks[person.Uid].ToList();
            var ownPunches = punches[person.Uid].ToList();
            var days = new List<ResolvedDay>(to.DayNumber - from.DayNumber + 1);
            for (var day = from; day <= to; day = day.AddDays(1))
            {
                days.Add(DayResolver.Resolve(
                    day, today, service, rules,
                    ownMarks.FirstOrDefault(m => m.Day == day),
                    ownPunches,
                    holidays));
            }

            read.Add(new PersonDays(person, pattern, days));
        }

        return read;
    }

    /// <summary>The grid cell one resolved day paints.</summary>
    public static AttendanceCell CellOf(ResolvedDay day)
    {
        ArgumentNullException.ThrowIfNull(day);
        return new AttendanceCell(
            day.Fact.Day,
            day.Kind,
            day.StatusIsDerived,
            day.Fact.Minutes,
            day.FirstInMinute,
            day.LastOutMinute,
            day.Fact.ExitMissing,
            day.Note.Length > 0);
    }

    /// <summary>The footer over the days given: one count per kind of day, the minutes worked and
    /// the days left with an exit missing.</summary>
    public static AttendanceTotals TotalsOf(IEnumerable<ResolvedDay> days)
    {
        ArgumentNullException.ThrowIfNull(days);

        int present = 0, halfDays = 0, absent = 0, paidLeave = 0, weekOffs = 0, holidays = 0, notMarked = 0;
        int minutes = 0, missingExits = 0;
        foreach (var day in days)
        {
            switch (day.Kind)
            {
                case AttendanceDayKind.Present: present++; break;
                case AttendanceDayKind.HalfDay: halfDays++; break;
                case AttendanceDayKind.Absent: absent++; break;
                case AttendanceDayKind.PaidLeave: paidLeave++; break;
                case AttendanceDayKind.WeekOff: weekOffs++; break;
                case AttendanceDayKind.Holiday: holidays++; break;
                case AttendanceDayKind.NotMarked: notMarked++; break;
            }

            minutes += day.Fact.Minutes ?? 0;
            if (day.Fact.ExitMissing)
            {
                missingExits++;
            }
        }

        return new AttendanceTotals(present, halfDays, absent, paidLeave, weekOffs, holidays, notMarked, minutes, missingExits);
    }
}
