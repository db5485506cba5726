using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// Sets one person's arrival/departure pairs for one day in ONE written step: the pairs given
/// become the day's times, and a pair the day had that is not given is taken back. A past day is
/// checked against the person and the actor's permissions like a mark, and a late change names
/// the payslip the day already sits on.
/// </summary>
[EditionFeature(Feature.PayrollStaffPay)]
public sealed class SetDayTimesOperation
    : GuardedOperation<SetDayTimes, StaffPayOutcome>
{
    private readonly StaffPayServices _services;
    private readonly IAuditWriter _audit;
    private readonly Guid _branchUid;
    private readonly Func<Guid?> _registerUid;
    private readonly BranchRoleSource? _branchRole;

    public SetDayTimesOperation(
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
        UserActor actor, SetDayTimes request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Pairs);

        if (await StaffPayChecks.IsClientAsync(_branchRole, cancellationToken).ConfigureAwait(false))
            return StaffPayOutcome.Refused(StaffPayVerdict.NotCoordinator);

        // Times are held to the pairs a day can carry and to minutes within two days, and a
        // departure must come after its arrival.
        if (request.Pairs.Count > StaffPayLimits.PairsPerDay
            || request.Pairs.Any(static p => !InRange(p.InMinute) || !InRange(p.OutMinute)
                || (p.InMinute is { } inMinute && p.OutMinute is { } outMinute && outMinute <= inMinute)))
            return StaffPayOutcome.Refused(StaffPayVerdict.InvalidTimes);

        var person = _services.Users.Find(request.StaffUid);
        if (person is null) return StaffPayOutcome.Refused(StaffPayVerdict.UnknownPerson);
        if (StaffPayChecks.ServiceVerdict(person, request.Day) is { } refused)
            return StaffPayOutcome.Refused(refused);

        var today = _services.Today();
        // Times make a day worked, which a day still to come cannot be.
        if (request.Day > today && request.Pairs.Any(static p => p.InMinute is not null || p.OutMinute is not null))
            return StaffPayOutcome.Refused(StaffPayVerdict.FutureDayNotPresent);

        if (StaffPayChecks.PastDayVerdict(actor, request.StaffUid, request.Day, today) is { } hardRefused)
        {
            await AuditAsync(
                actor, AuditAction.OperationRefused, AuditEntityType.Attendance, null,
                AuditValue.Absent,
                AuditValue.FromText(hardRefused == StaffPayVerdict.OwnPastDay
                    ? "own_past_day"
                    : Permissions.AttendanceEditPast.Name),
                cancellationToken).ConfigureAwait(false);
            return StaffPayOutcome.Refused(hardRefused);
        }

        var afterTheDay = request.Day < today;
        var onPayslip = afterTheDay
            ? StaffPayChecks.PayslipOf(_services.Coverage.PaidDays(request.StaffUid, request.Day, request.Day))
            : null;

        var existing = _services.Attendance.LatestPunches(request.StaffUid, request.Day, request.Day)
            .Where(p => p.Day == request.Day)
            .ToList();
        var standing = existing
            .Where(static p => p.Minute is not null)
            .GroupBy(static p => (p.Slot, p.Kind))
            .ToDictionary(static g => g.Key, static g => g.First().Minute);

        // Pair i is slot i. A slot or side the day had and the request leaves empty is written
        // without a minute, which takes it back.
        var lastSlot = Math.Max(request.Pairs.Count - 1, existing.Count == 0 ? -1 : existing.Max(static p => p.Slot));
        var punches = new List<PunchWrite>();
        for (var slot = 0; slot <= lastSlot; slot++)
        {
            var pair = slot < request.Pairs.Count ? request.Pairs[slot] : default;
            Add(punches, standing, slot, PunchKind.In, pair.InMinute);
            Add(punches, standing, slot, PunchKind.Out, pair.OutMinute);
        }

        var result = _services.Attendance.AppendPunches(new PunchesWrite(
            request.StaffUid, request.Day, punches, afterTheDay, actor.UserUid, request.RequestUid));

        if (result.Step == WriteStep.Replayed)
            return new StaffPayOutcome(StaffPayVerdict.Replayed, result.FirstUid, 0, null, 0);
        if (result.Step == WriteStep.NoChange)
            return new StaffPayOutcome(StaffPayVerdict.NoChange, Guid.Empty, 0, null, 0);

        var before = AttendanceTimes.Describe(
            AttendanceTimes.PairsOf(existing).Select(static p => (p.inMinute, p.outMinute)));
        var after = AttendanceTimes.Describe(
            request.Pairs.Where(static p => p.InMinute is not null || p.OutMinute is not null)
                .Select(static p => (p.InMinute, p.OutMinute)))
            + (onPayslip is null ? string.Empty : $";on_payslip={onPayslip.DocumentNumber}");

        await _audit.WriteAsync(new AuditEvent
        {
            // An after-the-day correction is named for what it is.
            Action = afterTheDay ? AuditAction.AttendanceChangedAfterTheDay : AuditAction.AttendancePunchRecorded,
            EntityType = AuditEntityType.Attendance, EntityUid = result.Written > 0 ? result.FirstUid : null,
            ActorUid = actor.UserUid, BranchUid = _branchUid, RegisterUid = _registerUid(),
            BeforeValue = AuditValue.FromText(StaffPayChecks.Describe(request.StaffUid, request.Day, before)),
            AfterValue = AuditValue.FromText(StaffPayChecks.Describe(request.StaffUid, request.Day, after)),
        }, cancellationToken).ConfigureAwait(false);

        return new StaffPayOutcome(StaffPayVerdict.Applied, result.FirstUid, result.Written, onPayslip, 0);
    }

    private static bool InRange(int? minute) =>
        minute is null || minute.Value is >= 0 and <= StaffPayLimits.LatestMinute;

    /// <summary>
    /// Adds the punch when it carries a minute, or when it takes back one the day has.
    /// </summary>
    private static void Add(
        List<PunchWrite> punches, Dictionary<(int Slot, PunchKind Kind), int?> standing,
        int slot, PunchKind kind, int? minute)
    {
        if (minute is not null || standing.ContainsKey((slot, kind)))
        {
            punches.Add(new PunchWrite(slot, kind, minute));
        }
    }
}
