/*
 * Static checks and formatting helpers for staff pay marks: whether a day lies outside a person's
 * service period, whether an actor may mark a past day, whether hourly pay governs a day, and
 * invariant text for log-style descriptions, plus records for a mark write and its result.
 */
using TalroVia.Application.Security;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.StaffPay)]
static class StaffPayChecks {

    public static async Task<bool> IsClientAsync(BranchRoleSource? branchRole, CancellationToken cancellationToken) => branchRole is not null
        && await branchRole(cancellationToken).ConfigureAwait(false) == TalroVia.Application.Network.BranchRole.Client;

    public static StaffPayVerdict? ServiceVerdict(TalroVia.Domain.Security.User person, DateOnly day) {
        if (person.StartsOn is { } starts && day.DayNumber < starts) return StaffPayVerdict.BeforeJoining;
        // For a departed person the end day is inclusive and required: with no EndsOn, every day
        // from the start on is AfterLeaving; for others, only a set EndsOn before the day counts,
        // e.g. EndsOn N gives null for day N in both branches.
        return person.Status == TalroVia.Domain.Security.UserStatus.Departed
            ? person.EndsOn is { } endsOnce && day.DayNumber <= endsOnce ? null : StaffPayVerdict.AfterLeaving
            : person.EndsOn is { } endsActive && day.DayNumber > endsActive ? StaffPayVerdict.AfterLeaving : null;
    }

    public static StaffPayVerdict? PastDayVerdict(UserActor actor, Guid staffUid, DateOnly day, DateOnly today) {
        // Today and later days pass; the self check below comes first, so the actor's own past day
        // is refused even with the permission.
        if (day >= today) return null;
        if (actor.UserUid == staffUid) return StaffPayVerdict.OwnPastDay;
        return actor.Permissions.Has(Permissions.AttendanceEditPast) ? null : StaffPayVerdict.PastDayNeedsPermission;
    }

    public static bool IsPaidByTheHourOn(StaffPayServices services, Guid staffUid, DateOnly day) {
        // The governing basis is the latest one effective on or before the day; with bases from
        // Jan 1 (monthly) and Mar 1 (hourly), Feb 10 uses monthly and returns false, and no such
        // basis also returns false.
        PayBasisRecord? governing = services.Profiles.StandingBases(staffUid).Where(basis => basis.EffectiveFrom <= day).OrderBy(basis => basis.EffectiveFrom).LastOrDefault();
        return governing is not null && governing.Kind == PayBasisKind.Hourly;
    }

    /// <summary>
    /// Only the first covered day's payslip is reported.
    /// </summary>
    public static PayslipReference? PayslipOf(IReadOnlyList<PaidDay> covered) => covered.Count == 0 ? null : covered[0].Payslip;

    public static string Describe(Guid staffUid, DateOnly day, string rest) =>
        FormattableString.Invariant($"staff={staffUid:D};day={day:yyyy-MM-dd};{rest}");

    /// <summary>
    /// Null and any status not listed map to "none".
    /// </summary>
    public static string Token(DayStatus? status) => status switch {
        DayStatus.Present => "present",
        DayStatus.HalfDay => "half_day",
        DayStatus.Absent => "absent",
        DayStatus.PaidLeave => "paid_leave",
        _ => "none"
    };

    /// <summary>
    /// Minutes after midnight become two-digit hours and minutes, e.g. 75 gives "01:15".
    /// </summary>
    public static string Hm(int? minute) => minute is not { } value ? "none" : FormattableString.Invariant($"{value / 60:00}:{value % 60:00}");
}

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.StaffPay)]
public sealed record MarkWrite(Guid StaffUid, DateOnly Day, DayStatus Status, string? Note, bool AfterTheDay, Guid ActorUid, Guid RequestKey);

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.StaffPay)]
public sealed record MarkWriteResult(WriteStep Step, Guid Uid, DayStatus? PreviousStatus, string? PreviousNote);

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.StaffPay)]
public sealed record MarkedPerson(Guid StaffUid, Guid Uid);
