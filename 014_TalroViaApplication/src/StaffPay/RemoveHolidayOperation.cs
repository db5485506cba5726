/*
 * Removes a payroll holiday and audits it. The flow is the branch-role check, an optional reason
 * capped at 200 characters, then one store removal. The store's verdict decides the result, and an
 * audit entry is written only after an applied removal. That entry records the removed holiday's
 * date range as its before value.
 */
using System;
using System.Threading.Tasks;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Security;
using TalroVia.Application.Security;

namespace TalroVia.Application.StaffPay;

[EditionFeature(Feature.Payroll)]
public sealed class RemoveHolidayOperation : GuardedOperation<RemoveHoliday, StaffPayOutcome>
{
    private readonly IPayHolidayStore holidays;
    private readonly IAuditWriter audit;
    private readonly System.Guid branchUid;
    private readonly Func<System.Guid?> registerUid;
    private readonly BranchRoleSource? branchRole;

    public RemoveHolidayOperation(IPayHolidayStore holidays, IAuditWriter audit, System.Guid branchUid,
        Func<System.Guid?> registerUid, BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid)
    {
        // Only the holiday store is null-checked here; the audit writer and register source go to
        // the base constructor as well.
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

    protected override async Task<StaffPayOutcome> ExecuteAsync(UserActor actor, RemoveHoliday request, System.Threading.CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        if (await StaffPayChecks.IsClientAsync(branchRole, cancellationToken).ConfigureAwait(false))
        {
            return StaffPayOutcome.Refused(StaffPayVerdict.NotCoordinator);
        }

        // Unlike voiding a payslip, a blank reason is allowed here; only the length is capped.
        var reason = (request.Reason ?? string.Empty).Trim();
        if (reason.Length > 200)
        {
            return StaffPayOutcome.Refused(StaffPayVerdict.NoteTooLong);
        }

        // The store returns a verdict together with the removed holiday, whose dates feed the
        // audit.
        var result = holidays.Remove(request.HolidayUid, reason, actor.UserUid);
        // A non-applied verdict, or an applied one with no holiday returned, is passed back as a
        // refusal carrying the store's verdict.
        if (result.Verdict != StaffPayVerdict.Applied || result.Holiday is null)
        {
            return StaffPayOutcome.Refused(result.Verdict);
        }

        // The before value records the removed holiday's first and last day, formatted invariantly
        // as yyyy-MM-dd.
        await this.audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.HolidayRemoved,
            EntityType = AuditEntityType.PaySettings,
            EntityUid = request.HolidayUid,
            BeforeValue = AuditValue.FromText(System.FormattableString.Invariant(
                $"first={result.Holiday.FirstDay:yyyy-MM-dd};last={result.Holiday.LastDay:yyyy-MM-dd}")),
            AfterValue = AuditValue.FromText("removed"),
            Reason = reason,
            ActorUid = actor.UserUid,
            BranchUid = branchUid,
            RegisterUid = registerUid(),
        }, cancellationToken).ConfigureAwait(false);

        // The count of 1 marks the single holiday removed.
        return new StaffPayOutcome(StaffPayVerdict.Applied, request.HolidayUid, 1);
    }
}
