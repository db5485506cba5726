/*
 * Records one arrival or departure for a person at the current minute of today. The operation
 * first refuses client branches, kinds with no named member, unknown people and people not in
 * service. It then pairs today's punches and finds the last pair that has an arrival but no
 * departure. An arrival takes the next slot, and a departure closes that open pair. The day's
 * standing punches and the new punch go to the store in one append. An audit row is written only
 * when the store reports neither a replay nor no change.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// Stamps a person's arrival or departure at the clock's now, on today, in ONE written step. An
/// arrival opens the next pair of the day; a departure closes the last pair still open.
/// </summary>
[EditionFeature(Feature.PayrollStaffPay)]
public sealed class RecordPunchNowOperation
    : GuardedOperation<RecordPunchNow, StaffPayOutcome>
{
    private readonly StaffPayServices _services;
    private readonly IAuditWriter _audit;
    private readonly Guid _branchUid;
    /// <summary>
    /// This is read when the audit row is built, so the row takes the register current at that time
    /// rather than at construction.
    /// </summary>
    private readonly Func<Guid?> _registerUid;
    private readonly BranchRoleSource? _branchRole;

    public RecordPunchNowOperation(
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
        UserActor actor, RecordPunchNow request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // This refusal comes before any person or punch is read.
        if (await StaffPayChecks.IsClientAsync(_branchRole, cancellationToken).ConfigureAwait(false))
            return StaffPayOutcome.Refused(StaffPayVerdict.NotCoordinator);
        // A kind cast from a number with no named member is neither an arrival nor a departure.
        if (!Enum.IsDefined(request.Kind))
            return StaffPayOutcome.Refused(StaffPayVerdict.InvalidTimes);

        var person = _services.Users.Find(request.StaffUid);
        if (person is null) return StaffPayOutcome.Refused(StaffPayVerdict.UnknownPerson);

        var today = _services.Today();
        if (StaffPayChecks.ServiceVerdict(person, today) is { } refused)
            return StaffPayOutcome.Refused(refused);

        var minute = _services.MinuteOfDayNow();
        // The range is today to today, and rows are filtered to today again, so only today's
        // punches shape the pairs.
        var existing = _services.Attendance.LatestPunches(request.StaffUid, today, today)
            .Where(p => p.Day == today)
            .ToList();
        var pairs = AttendanceTimes.PairsOf(existing);
        // With no open pair this yields the default tuple, whose arrival minute is null, so isOpen
        // is false.
        var open = pairs.LastOrDefault(static p => p.inMinute is not null && p.outMinute is null);
        var isOpen = open.inMinute is not null;

        int slot;
        if (request.Kind == PunchKind.In)
        {
            // One arrival at a time: a second tap while the entry is open says so rather than
            // opening another pair.
            if (isOpen) return StaffPayOutcome.Refused(StaffPayVerdict.AlreadyIn);
            // The slot is one past the highest slot today holds, so a lower slot is not reused.
            // Slots 0 and 2 give slot 3.
            slot = existing.Count == 0 ? 0 : existing.Max(static p => p.Slot) + 1;
            if (slot >= StaffPayLimits.PairsPerDay)
                return StaffPayOutcome.Refused(StaffPayVerdict.InvalidTimes);
        }
        else
        {
            if (!isOpen) return StaffPayOutcome.Refused(StaffPayVerdict.NotIn);
            // A departure at the same minute as its arrival is allowed, and only an earlier one is
            // refused.
            if (minute < open.inMinute!.Value)
                return StaffPayOutcome.Refused(StaffPayVerdict.InvalidTimes);
            // The departure is written into the open pair's own slot, so it closes that pair.
            slot = open.slot;
        }

        // The day as it stands plus the new punch: the store applies only what is not there yet.
        var punches = existing
            .Where(static p => p.Minute is not null)
            .GroupBy(static p => (p.Slot, p.Kind))
            .Select(static g => new PunchWrite(g.Key.Slot, g.Key.Kind, g.First().Minute))
            .Append(new PunchWrite(slot, request.Kind, minute))
            .ToList();

        var result = _services.Attendance.AppendPunches(new PunchesWrite(
            request.StaffUid, today, punches, false, actor.UserUid, request.RequestUid));

        // A replay hands back the store's first uid and writes no second audit row.
        if (result.Step == WriteStep.Replayed)
            return new StaffPayOutcome(StaffPayVerdict.Replayed, result.FirstUid, 0, null, 0);
        if (result.Step == WriteStep.NoChange)
            return new StaffPayOutcome(StaffPayVerdict.NoChange, Guid.Empty, 0, null, 0);

        // This text appears only in the audit's after value, next to the slot and the time.
        var kind = request.Kind == PunchKind.In ? "in" : "out";
        await _audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.AttendancePunchRecorded,
            EntityType = AuditEntityType.Attendance, EntityUid = result.FirstUid,
            ActorUid = actor.UserUid, BranchUid = _branchUid, RegisterUid = _registerUid(),
            BeforeValue = AuditValue.FromText(StaffPayChecks.Describe(
                request.StaffUid, today,
                AttendanceTimes.Describe(pairs.Select(static p => (p.inMinute, p.outMinute))))),
            AfterValue = AuditValue.FromText(StaffPayChecks.Describe(
                request.StaffUid, today,
                FormattableString.Invariant($"slot={slot};{kind}={StaffPayChecks.Hm(minute)}"))),
        }, cancellationToken).ConfigureAwait(false);

        // Written is the store's count of punches it applied, which can be fewer than the punches
        // sent.
        return new StaffPayOutcome(StaffPayVerdict.Applied, result.FirstUid, result.Written, null, 0);
    }
}
