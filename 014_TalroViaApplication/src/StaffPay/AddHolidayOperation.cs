/*
 * Adds a payroll holiday and audits it. The flow runs in order: the branch-role check, then name
 * and date-range validation, then one write to the holiday store keyed by the request, and finally
 * an audit entry. The audit entry is written only when the store reports a new insertion. Replayed
 * or unchanged writes return the store's holiday uid with a count of 0 and write no audit.
 */
using System;
using System.Threading.Tasks;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Security;
using TalroVia.Application.Security;

namespace TalroVia.Application.StaffPay;

[EditionFeature(Feature.Payroll)]
public sealed class AddHolidayOperation : GuardedOperation<AddHoliday, StaffPayOutcome>
{
    private readonly IPayHolidayStore holidays;
    private readonly IAuditWriter audit;
    private readonly System.Guid branchUid;
    /// <summary>
    /// Kept as a function and called only when the audit event is built, so the register uid is
    /// read at write time rather than at construction.
    /// </summary>
    private readonly Func<System.Guid?> registerUid;
    private readonly BranchRoleSource? branchRole;

    public AddHolidayOperation(IPayHolidayStore holidays, IAuditWriter audit, System.Guid branchUid,
        Func<System.Guid?> registerUid, BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(holidays);
        this.holidays = holidays;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
        this.branchRole = branchRole;
    }

    protected override PermissionKey RequiredPermission => Permissions.PaySetup;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.PaySettings;

    protected override async Task<StaffPayOutcome> ExecuteAsync(UserActor actor, AddHoliday request, System.Threading.CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        if (await StaffPayChecks.IsClientAsync(branchRole, cancellationToken).ConfigureAwait(false))
        {
            return StaffPayOutcome.Refused(StaffPayVerdict.NotCoordinator);
        }

        // A null name becomes empty, so it fails the length check below instead of throwing.
        var name = (request.Name ?? string.Empty).Trim();
        // A missing last day makes this a single-day holiday.
        var last = request.LastDay ?? request.FirstDay;
        // The span may run from 1 to 31 days inclusive. For example, Jan 1 to Jan 31 gives a
        // DayNumber difference of 30 and is accepted, while Jan 1 to Feb 1 gives 31 and is
        // refused. A last day before the first day is also refused.
        if (name.Length == 0 || name.Length > 200 || last < request.FirstDay
            || last.DayNumber - request.FirstDay.DayNumber >= 31)
        {
            return StaffPayOutcome.Refused(StaffPayVerdict.InvalidHoliday);
        }

        // The request uid travels with the write, and the store reports a repeated request as the
        // Replayed step.
        var result = holidays.Add(new HolidayWrite(
            name, request.FirstDay, last, actor.UserUid, request.RequestUid));
        if (result.Step == WriteStep.Replayed)
        {
            return new StaffPayOutcome(StaffPayVerdict.Replayed, result.Uid, 0);
        }

        if (result.Step == WriteStep.NoChange)
        {
            return new StaffPayOutcome(StaffPayVerdict.NoChange, result.Uid, 0);
        }

        // Dates are formatted invariantly as yyyy-MM-dd, and the trimmed holiday name is recorded
        // as the reason.
        await this.audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.HolidayAdded,
            EntityType = AuditEntityType.PaySettings,
            EntityUid = result.Uid,
            BeforeValue = AuditValue.Absent,
            AfterValue = AuditValue.FromText(System.FormattableString.Invariant(
                $"first={request.FirstDay:yyyy-MM-dd};last={last:yyyy-MM-dd}")),
            Reason = name,
            ActorUid = actor.UserUid,
            BranchUid = branchUid,
            RegisterUid = registerUid(),
        }, cancellationToken).ConfigureAwait(false);

        return new StaffPayOutcome(StaffPayVerdict.Applied, result.Uid, 1);
    }
}
