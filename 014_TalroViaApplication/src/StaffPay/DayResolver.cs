using TalroVia.Core.Editions;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>One calendar day, fully interpreted — the PRESENT-tab unit.</summary>
/// <param name="StatusIsDerived">
/// <see langword="true"/> when <see cref="Fact"/>'s status was DERIVED from punch lengths rather than set by the
/// owner (a stored mark always wins).
/// </param>
/// <param name="Kind">
/// Granular outcome — what the Staff Pay screen colours (in service / off day / holiday / present / half day /
/// absent). Ghost days included.
/// </param>
[EditionFeature(Feature.StaffPayroll)]
public sealed record ResolvedDay(
    DayFact Fact,
    AttendanceDayKind Kind,
    bool StatusIsDerived,
    int? FirstInMinute,
    int? LastOutMinute,
    bool HasOpenEntry,
    string Note,
    /// <summary>In-service window contains the day — false for pre-service ghost cells.</summary>
    bool IsInService);

/// <summary>
/// The ONE <see cref="DayFact"/> constructor for Staff Pay: the UI, the
/// exporter and <see cref="PayComputation"/> all classify through here, so a day renders, exports and
/// pays identically — the same contract <c>StaffAttendanceApp.derive/classify</c> provides.
/// <para/>Punch folding ports the archive's get_attendance: per <c>slot</c>, earliest In vs latest Out;
/// an In without an Out → an open entry. A stored mark always wins
/// (<c>StatusIsDerived=false</c>); otherwise the status is DERIVED (<see cref="PayRules.DeriveStatus"/>: both in &amp;
/// out → by <c>min_present_minutes</c>; an in without an out → Present).
/// Unworked not-in-service days and no-punch days (100% default) carry NO status.
/// </summary>
[EditionFeature(Feature.StaffPayroll)]
public static class DayResolver
{
    /// <summary>
    /// Resolve ONE day: <paramref name="mark"/> (null = none stored), ALL of its
    /// <paramref name="punches"/> (other days' are ignored), the inclusive
    /// <paramref name="holidays"/> list (stand-only ones count). <paramref name="today"/> anchors the
    /// open-entry rule.
    /// Period-blind: range/active gating stays with the screen.
    /// </summary>
    /// <exception cref="ArgumentNullException">Any argument is <see langword="null"/>.</exception>
    public static ResolvedDay Resolve(
        DateOnly day,
        DateOnly today,
        ServicePattern pattern,
        PayRules rules,
        AttendanceMarkRecord? mark,
        IEnumerable<AttendancePunchRecord> punches,
        IEnumerable<PayHolidayRecord> holidays)
    {
        // Only the reference inputs are checked. The mark may be null, meaning no stored mark.
        ArgumentNullException.ThrowIfNull(pattern);
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(punches);
        ArgumentNullException.ThrowIfNull(holidays);

        var inService = pattern.IsInService(day);
        var isWeekOff = pattern.WeeklyOffDays.Contains(day.DayOfWeek);
        // Only standing holidays count, and a day off for a holiday yields HolidayOff only when no
        // status exists.
        var isHoliday = holidays.Any(h => h.Stands && h.Covers(day));

        // punches → per-slot (earliest In, latest Out); ALL-slot worked-minute sum + open-entry flag
        var worked = 0;
        var anyPunches = false;
        var hasOpen = false;
        int? firstIn = null;
        int? lastOut = null;
        // Punches for other dates are dropped. First In and last Out are min and max across slots,
        // so the slot order does not change them.
        foreach (var slot in punches.Where(p => p.Day == day).GroupBy(p => p.Slot).OrderBy(g => g.Key))
        {
            // Within a slot, this takes the first In and first Out in input order, not by minute.
            var inMin = slot.FirstOrDefault(p => p.Kind == PunchKind.In)?.Minute;
            var outMin = slot.FirstOrDefault(p => p.Kind == PunchKind.Out)?.Minute;
            if (inMin is int im)
                firstIn = firstIn is int fi ? Math.Min(fi, im) : im;
            if (outMin is int om)
                lastOut = lastOut is int lo ? Math.Max(lo, om) : om;
            // Only a slot with both punches and Out strictly after In adds minutes and counts as
            // worked. A zero-length or reversed pair adds nothing, and neither does an In with no
            // Out, which instead sets the open flag. For example, In 480 and Out 1020 add 540.
            if (inMin is int i && outMin is int o && o > i)
            {
                worked += o - i;
                anyPunches = true;
            }
            else if (inMin is int && outMin is null)
                hasOpen = true;
        }

        // status: a stored mark WINS; else DERIVE (archive StaffAttendanceApp.derive verbatim)
        DayStatus? status = mark?.Status;
        var statusIsDerived = false;
        // The open and derived rules run only without a stored mark, so an owner's mark, even
        // Absent, is never overridden by punches.
        if (status is null)
        {
            // An open entry makes the day Present even when other slots are closed and short, so
            // the minute threshold is never applied to it.
            if (hasOpen)
            {
                status = DayStatus.Present;
                statusIsDerived = true;
            }
            else if (anyPunches)
            {
                // Minutes from every closed slot are summed before the threshold test. For
                // example, 240 plus 180 is tested as 420.
                status = rules.DeriveStatus(worked, pattern.StandardMinutes);
                statusIsDerived = true;
            }
        }

        // granular classify (archive classify), plus GHOST days, which carry no stored status
        // yet are real outcomes: unworked → not marked unless a weekly off day or holiday
        var pastOpen = hasOpen && day < today && status is DayStatus.Present or DayStatus.HalfDay;
        // A past day whose open entry ended up Present or HalfDay is flagged as stayed. Today and
        // later days are not flagged, because the entry may still be closed.
        return new ResolvedDay(
            new DayFact(
                day,
                status,
                anyPunches ? worked : null,
                ExitMissing: pastOpen,
                IsWeekOff: isWeekOff,
                IsHoliday: isHoliday),
            Kind: !inService ? AttendanceDayKind.NotInService
                : status switch
                {
                    DayStatus.Present => AttendanceDayKind.Present,
                    DayStatus.HalfDay => AttendanceDayKind.HalfDay,
                    DayStatus.Absent => AttendanceDayKind.Absent,
                    DayStatus.PaidLeave => AttendanceDayKind.PaidLeave,
                    _ => isWeekOff ? AttendanceDayKind.WeekOff : isHoliday ? AttendanceDayKind.Holiday : AttendanceDayKind.NotMarked,
                },
            StatusIsDerived: statusIsDerived,
            FirstInMinute: firstIn,
            LastOutMinute: lastOut,
            HasOpenEntry: hasOpen,
            Note: mark?.Note ?? string.Empty,
            IsInService: inService);
    }
}
