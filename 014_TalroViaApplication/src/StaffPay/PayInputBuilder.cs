using TalroVia.Application.Security;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Domain.Security;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// Gathers everything one person's pay needs, because the split matters: the <b>calculation</b>
/// is pure arithmetic over plain values (its tests build inputs by hand), and only this class
/// touches the database. A payslip and a projection both run <b>this builder</b> and then the
/// pure <see cref="PayCalculator"/> — there is no second way to total someone's week.
/// </summary>
[EditionFeature(Feature.Hr)]
public sealed class PayInputBuilder
{
    private readonly IUserStore users;
    private readonly IAttendanceStore attendance;
    private readonly IPayProfileStore profiles;
    private readonly IPayHolidayStore holidays;
    private readonly IPayRulesSource rules;
    private readonly IPayslipCoverageReader coverage;
    private readonly IClock clock;
    private readonly Func<BusinessDayCalendar> calendar;

    public PayInputBuilder(
        IUserStore users,
        IAttendanceStore attendance,
        IPayProfileStore profiles,
        IPayHolidayStore holidays,
        IPayRulesSource rules,
        IPayslipCoverageReader coverage,
        IClock clock,
        Func<BusinessDayCalendar> calendar)
    {
        ArgumentNullException.ThrowIfNull(users);
        ArgumentNullException.ThrowIfNull(attendance);
        ArgumentNullException.ThrowIfNull(profiles);
        ArgumentNullException.ThrowIfNull(holidays);
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(coverage);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(calendar);
        this.users = users;
        this.attendance = attendance;
        this.profiles = profiles;
        this.holidays = holidays;
        this.rules = rules;
        this.coverage = coverage;
        this.clock = clock;
        this.calendar = calendar;
    }

    /// <summary>The rules in force, so a projection can be stamped with the same versions.</summary>
    public PayRules Rules => rules.Current;

    /// <summary>
    /// The inputs for one person over a range, or <c>null</c> when the account no longer exists.
    /// <paramref name="serviceEndsOn"/> ends pay at the last day worked even when the account's
    /// leaving date is later — the projection's honest tail for a person still on payroll.
    /// </summary>
    public PayInput? Build(Guid staffUid, DateOnly from, DateOnly to, DateOnly? serviceEndsOn = null)
    {
        // A one-day range has equal ends and is allowed.
        if (to < from)
            throw new ArgumentException("A range cannot end before it starts.", nameof(to));

        var user = users.Find(staffUid);
        // A missing account yields no inputs rather than an error, so callers can skip departed
        // people.
        if (user is null) return null;

        var currentRules = rules.Current;
        var profile = profiles.CurrentProfile(staffUid);
        var bases = profiles.StandingBases(staffUid)
            .Select(b => new PayBasis(b.EffectiveFrom, b.Kind, b.Amount))
            .ToList();

        var pattern = profile is null
            ? null
            : new WorkingPattern(profile.StaffUid, profile.WeeklyOffDays, profile.StandardMinutes, profile.ShiftStart);
        // Built before the end-of-service override below so that override can only narrow what the
        // account says.
        var service = ServicePattern.Of(user, pattern, currentRules);

        // A deactivation record dates the leaving when it was entered, which can be months after
        // the last worked day; pay is not owed through the months unworked.
        if (serviceEndsOn.HasValue && (service.LeftOn is null || serviceEndsOn.Value < service.LeftOn))
            service = service with { LeftOn = serviceEndsOn };

        // People paid their full salary behind weekly-off pickers keep paying for days off — but
        // only while that is what the money is *for*. A monthly figure is "a month of work at this
        // grade" and keeps it unconditionally; a daily rate exists only to be multiplied by hours,
        // and walking away from that arrangement must stop the days off being paid too.
        var paysFreeDays = profile?.PaysWeekOffsAndHolidays
            ?? bases
                .OrderBy(b => b.EffectiveFrom)
                .LastOrDefault(b => b.EffectiveFrom <= to)
                ?.Kind == PayBasisKind.Monthly;

        var person = new PersonPayProfile(
            bases,
            service.WeeklyOffDays,
            profile?.StandardMinutes,
            profile?.ShiftStart,
            profile?.OvertimeMultiplier,
            profile?.OvertimeAmountPerHour,
            paysFreeDays,
            service.JoinedOn,
            service.LeftOn);

        var marks = attendance.LatestMarks(staffUid, from, to);
        var punches = attendance.LatestPunches(staffUid, from, to);
        var rows = holidays.List(includeRemoved: false);
        // Keyed by day, so two paid claims for the same day would throw here rather than one
        // quietly winning.
        var paidClaims = coverage.PaidDays(staffUid, from, to).ToDictionary(p => p.Day);
        // Today is read once for the whole range, so every day is judged against the same present
        // moment even if the loop crosses midnight.
        var today = calendar().DayOf(clock.Effective);

        // Sized to the inclusive day count, so a range of one day gives one entry; the loop below
        // adds exactly one fact per calendar day from the start to the end.
        var days = new List<DayFact>(to.DayNumber - from.DayNumber + 1);
        for (var day = from; day <= to; day = day.AddDays(1))
        {
            // Only the first mark for the day is used; all punches and holiday rows go in and the
            // resolver picks what applies to this day.
            var resolved = DayResolver.Resolve(day, today, service, currentRules,
                marks.FirstOrDefault(m => m.Day == day), punches, rows);
            // A day already covered by a payslip keeps what it was paid as, so recomputing a range
            // does not pay the same day twice at a different figure.
            days.Add(paidClaims.TryGetValue(day, out var claim)
                ? resolved.Fact with { AsPaid = claim.AsPaid }
                : resolved.Fact);
        }

        return new PayInput(staffUid, NameOf(user), person, currentRules, from, to, days);
    }

    /// <summary>
    /// The name printed on a payslip — the full name when one is on the account, and for the rest
    /// the display name, else the username.
    /// </summary>
    public static string NameOf(User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        // An empty name falls through to the next choice; the username is the last resort whatever
        // it holds.
        return user.FullName.Length > 0 ? user.FullName
            : user.DisplayName.Length > 0 ? user.DisplayName
            : user.Username.Display;
    }
}
