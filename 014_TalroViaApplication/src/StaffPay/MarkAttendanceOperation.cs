using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Finance.StaffPay;
using DomainUsers = TalroVia.Domain.Security;

namespace TalroVia.Application.StaffPay;

/// <summary>Stamp one day's attendance.</summary>
[EditionFeature(Feature.PayrollStaffPay)]
public sealed record MarkAttendance(
    Guid StaffUid, DateOnly Day, DayStatus Status, string? Note = null, Guid RequestUid = default);

/// <summary>Stamp one day present for everyone who left it blank.</summary>
[EditionFeature(Feature.PayrollStaffPay)]
public sealed record MarkEveryonePresent(DateOnly Day, Guid RequestUid = default);

/// <summary>
/// Stamp a person's own arrival OR departure in ONE written step — the single
/// tap an employee gets at the door.
/// </summary>
[EditionFeature(Feature.PayrollStaffPay)]
public sealed record RecordPunchNow(Guid StaffUid, PunchKind Kind, Guid RequestUid = default);

/// <summary>
/// One arrival/departure pair in branch-local wall-clock MINUTES on the
/// request's day. A pair with either side empty is a half-finished mark.
/// </summary>
[EditionFeature(Feature.PayrollStaffPay)]
public readonly record struct DayPair(int? InMinute, int? OutMinute);

/// <summary>Set the person's own times for one day in ONE written step.</summary>
[EditionFeature(Feature.PayrollStaffPay)]
public sealed record SetDayTimes(
    Guid StaffUid, DateOnly Day, IReadOnlyList<DayPair> Pairs, Guid RequestUid = default);

/// <summary>
/// Stamping one day's attendance. A SOURCE operation — the branch is a parameter.
/// A future day may not be marked present or paid; a past day is checked against
/// the person and the actor's permissions, and a late mark names the payslip it
/// already sits on.
/// </summary>
[EditionFeature(Feature.PayrollStaffPay)]
public sealed class MarkAttendanceOperation
    : GuardedOperation<MarkAttendance, StaffPayOutcome>
{
    private readonly StaffPayServices _services;
    private readonly IAuditWriter _audit;
    private readonly Guid _branchUid;
    private readonly Func<Guid?> _registerUid;
    private readonly BranchRoleSource? _branchRole;

    public MarkAttendanceOperation(
        StaffPayServices services, IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, null)
    {
        ArgumentNullException.ThrowIfNull(services);
        _services = services;
        _audit = audit;
        _branchUid = branchUid;
        _registerUid = registerUid;
        _branchRole = branchRole;
    }

    protected override PermissionKey RequiredPermission => Permissions.AttendanceMark;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Attendance;

    protected override async Task<StaffPayOutcome> ExecuteAsync(
        UserActor actor, MarkAttendance request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Client-role users are refused before any lookup, with no audit row.
        if (await StaffPayChecks.IsClientAsync(_branchRole, cancellationToken).ConfigureAwait(false))
            return StaffPayOutcome.Refused(StaffPayVerdict.NotCoordinator);
        // Rejects numeric values cast to DayStatus that have no named member.
        if (!Enum.IsDefined(request.Status))
            return StaffPayOutcome.Refused(StaffPayVerdict.InvalidStatus);

        // A null note becomes empty and is trimmed before the 200-character limit, so surrounding
        // spaces never count toward it.
        var note = (request.Note ?? string.Empty).Trim();
        if (note.Length > 200)
            return StaffPayOutcome.Refused(StaffPayVerdict.NoteTooLong);

        var person = _services.Users.Find(request.StaffUid);
        if (person is null) return StaffPayOutcome.Refused(StaffPayVerdict.UnknownPerson);

        // A person outside their service period on this day is refused before any date checks.
        if (StaffPayChecks.ServiceVerdict(person, request.Day) is { } refused)
            return StaffPayOutcome.Refused(refused);

        // Today is read once and reused, so the future check, past check and late flag all agree
        // even across midnight.
        var today = _services.Today();
        // A future day may still take other statuses, so leave or absence can be booked ahead.
        if (request.Day > today && request.Status is DayStatus.Present)
            return StaffPayOutcome.Refused(StaffPayVerdict.FutureDayNotPresent);

        // The past-day check runs after the future-day check and records a denial in the audit,
        // naming either the own-past-day rule or the missing permission.
        if (StaffPayChecks.PastDayVerdict(actor, request.StaffUid, request.Day, today) is { } hardRefused)
        {
            // Denied attempts are audited with no entity uid because nothing was written.
            await AuditAsync(
                actor, AuditAction.OperationRefused, AuditEntityType.Attendance, null,
                AuditValue.Absent,
                AuditValue.FromText(hardRefused == StaffPayVerdict.OwnPastDay
                    ? "own_past_day"
                    : Permissions.AttendanceEditPast.Name),
                cancellationToken).ConfigureAwait(false);
            return StaffPayOutcome.Refused(hardRefused);
        }

        // Only a strictly earlier day counts as late; today's marks are ordinary sets and skip the
        // payslip lookup.
        var afterTheDay = request.Day < today;
        // The payslip is looked up before the write so the late-mark audit and the outcome can
        // name the document the day is already paid on.
        var onPayslip = afterTheDay
            ? StaffPayChecks.PayslipOf(_services.Coverage.PaidDays(request.StaffUid, request.Day, request.Day))
            : null;

        var result = _services.Attendance.AppendMark(new MarkWrite(
            request.StaffUid, request.Day, request.Status, note,
            afterTheDay, actor.UserUid, request.RequestUid));

        // A replay returns the uid of the earlier write so the caller gets the same answer as the
        // first attempt, and no second audit row is written.
        if (result.Step == WriteStep.Replayed)
            return new StaffPayOutcome(StaffPayVerdict.Replayed, result.Uid, 0, null, 0);
        // An identical status on the same day writes nothing and audits nothing; Guid.Empty
        // signals that no row was created.
        if (result.Step == WriteStep.NoChange)
            return new StaffPayOutcome(StaffPayVerdict.NoChange, Guid.Empty, 0, null, 0);

        // The payslip number is appended only when the day is already covered, so an after text
        // without on_payslip means no payslip held it at write time.
        var after = StaffPayChecks.Describe(
            request.StaffUid, request.Day, "status=" + StaffPayChecks.Token(request.Status))
            + (onPayslip is null ? string.Empty : $";on_payslip={onPayslip.DocumentNumber}");

        await _audit.WriteAsync(new AuditEvent
        {
            // An after-the-day correction is named for what it IS — a late mark.
            Action = afterTheDay ? AuditAction.AttendanceChangedAfterTheDay : AuditAction.AttendanceMarked,
            EntityType = AuditEntityType.Attendance, EntityUid = result.Uid,
            ActorUid = actor.UserUid, BranchUid = _branchUid, RegisterUid = _registerUid(),
            BeforeValue = AuditValue.FromText(StaffPayChecks.Describe(
                request.StaffUid, request.Day, "status=" + StaffPayChecks.Token(result.PreviousStatus))),
            AfterValue = AuditValue.FromText(after),
            Reason = note,
        }, cancellationToken).ConfigureAwait(false);

        return new StaffPayOutcome(
            StaffPayVerdict.Applied, result.Uid, 1, onPayslip, 0);
    }
}

/// <summary>
/// Everyone left marked as present at the close of a day, where they had been
/// left blank. A PAST day needs <see cref="Permissions.AttendanceEditPast"/> —
/// refused rather than downgraded.
/// </summary>
[EditionFeature(Feature.PayrollStaffPay)]
public sealed class MarkEveryonePresentOperation
    : GuardedOperation<MarkEveryonePresent, StaffPayOutcome>
{
    private readonly StaffPayServices _services;
    private readonly IAuditWriter _audit;
    private readonly Guid _branchUid;
    private readonly Func<Guid?> _registerUid;
    private readonly BranchRoleSource? _branchRole;

    public MarkEveryonePresentOperation(
        StaffPayServices services, IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, null)
    {
        ArgumentNullException.ThrowIfNull(services);
        _services = services;
        _audit = audit;
        _branchUid = branchUid;
        _registerUid = registerUid;
        _branchRole = branchRole;
    }

    protected override PermissionKey RequiredPermission => Permissions.AttendanceMark;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Attendance;

    protected override async Task<StaffPayOutcome> ExecuteAsync(
        UserActor actor, MarkEveryonePresent request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        if (await StaffPayChecks.IsClientAsync(_branchRole, cancellationToken).ConfigureAwait(false))
            return StaffPayOutcome.Refused(StaffPayVerdict.NotCoordinator);

        var today = _services.Today();
        // Any future day is refused, not just a present status, because this operation only ever
        // writes Present.
        if (request.Day > today) return StaffPayOutcome.Refused(StaffPayVerdict.FutureDayNotPresent);

        var afterTheDay = request.Day < today;
        // Unlike the single mark, there is no person-specific past-day rule here beyond the
        // permission; the actor's own day is excluded inside the loop instead.
        if (afterTheDay && !actor.Permissions.Has(Permissions.AttendanceEditPast))
        {
            await AuditAsync(
                actor, AuditAction.OperationRefused, AuditEntityType.Attendance, null,
                AuditValue.Absent, AuditValue.FromText(Permissions.AttendanceEditPast.Name),
                cancellationToken).ConfigureAwait(false);
            return StaffPayOutcome.Refused(StaffPayVerdict.PastDayNeedsPermission);
        }

        // Rules, patterns, marks and punches are read once before the loop so every person is
        // resolved against the same snapshot of the day.
        var rules = _services.Rules.Current;
        var patterns = _services.Profiles.WorkingPatterns();
        var marks = _services.Attendance.LatestMarks(null, request.Day, request.Day);
        var punches = _services.Attendance.LatestPunches(null, request.Day, request.Day);
        // Loaded ALL so a holiday switched off today still bounds an older day —
        // DayResolver reads the flag itself.
        var holidays = _services.Holidays.List(false);

        var writes = new List<MarkWrite>();
        var skipped = 0;
        foreach (var person in _services.Users.List())
        {
            // People outside their service on this day are left out entirely and are not counted
            // as skipped.
            if (StaffPayChecks.ServiceVerdict(person, request.Day) is not null) continue;

            // Marks and punches were loaded once for the whole branch above; here they are
            // narrowed to this person, so the loop costs no extra query per employee.
            var resolved = DayResolver.Resolve(
                request.Day, today,
                ServicePattern.Of(
                    person, patterns.FirstOrDefault(p => p.StaffUid == person.Uid), rules),
                rules,
                marks.FirstOrDefault(m => m.StaffUid == person.Uid),
                punches.Where(p => p.StaffUid == person.Uid),
                holidays);

            // Only the genuinely unmarked — existing marks are untouched, and on
            // a past day the actor's own day is never stamped.
            if (resolved.Kind != AttendanceDayKind.NotMarked) continue;
            // On a past day the actor's own row is skipped silently, without counting it as
            // skipped, so the result count can be lower than the blank rows seen.
            if (afterTheDay && person.Uid == actor.UserUid) continue;
            // A paid hour has no in-time to stamp; skipping is the honest answer,
            // and the count makes the omission visible.
            if (resolved.FirstInMinute is null
                && StaffPayChecks.IsPaidByTheHourOn(_services, person.Uid, request.Day))
            {
                skipped++;
                continue;
            }
            writes.Add(new MarkWrite(
                person.Uid, request.Day, DayStatus.Present, string.Empty,
                afterTheDay, actor.UserUid, request.RequestUid));
        }

        // Nothing to write returns NoChange with the skipped count, so a day where only hourly
        // staff were blank still shows how many were left out.
        if (writes.Count == 0)
            return new StaffPayOutcome(
                StaffPayVerdict.NoChange, Guid.Empty, 0, null, skipped);

        // Each INSERT guarded by "no row yet", so a second coordinator's mark
        // that landed first is never overwritten.
        var result = _services.Attendance.AppendMarksWhereUnmarked(writes);
        // A replayed request writes no audit rows, so retrying with the same RequestUid never
        // duplicates the trail; the skipped count is still reported.
        if (result.Replayed)
            return new StaffPayOutcome(
                StaffPayVerdict.Replayed, Guid.Empty, 0, null, skipped);

        foreach (var marked in result.Marked)
            await _audit.WriteAsync(new AuditEvent
            {
                Action = afterTheDay ? AuditAction.AttendanceChangedAfterTheDay : AuditAction.AttendanceMarked,
                EntityType = AuditEntityType.Attendance, EntityUid = marked.Uid,
                ActorUid = actor.UserUid, BranchUid = _branchUid, RegisterUid = _registerUid(),
                BeforeValue = AuditValue.FromText(
                    StaffPayChecks.Describe(marked.StaffUid, request.Day, "status=none")),
                AfterValue = AuditValue.FromText(StaffPayChecks.Describe(
                    marked.StaffUid, request.Day, "status=present;bulk=1")),
            }, cancellationToken).ConfigureAwait(false);

        // Every row may lose its race to a concurrent mark, leaving Marked empty; that is reported
        // as NoChange rather than Applied with zero.
        return result.Marked.Count > 0
            ? new StaffPayOutcome(
                StaffPayVerdict.Applied, Guid.Empty, result.Marked.Count, null, skipped)
            : new StaffPayOutcome(
                StaffPayVerdict.NoChange, Guid.Empty, 0, null, skipped);
    }
}
