/*
 * Holds the own-pay rule and its audit. An actor settling their own pay is refused unless they are
 * the last active administrator, and callers then write the refusal with AuditRefusalAsync.
 */
using System;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Security;
using TalroVia.Application.Security;

namespace TalroVia.Application.StaffPay;

/// <summary>Marks the one pay decision nobody may take about themselves.</summary>
[EditionFeature(Feature.Payroll)]
internal static class StaffPayOwn
{
    /// <summary>True when the actor is the person being settled and cannot be.</summary>
    public static bool IsRefused(StaffPayServices services, UserActor actor, System.Guid staffUid)
        => actor.UserUid == staffUid && !services.Users.IsLastActiveAdministrator(actor.UserUid);

    /// <summary>
    /// Records an OperationRefused event with no entity uid, an absent before value and "own_pay"
    /// as the after value. The caller passes the register uid already resolved.
    /// </summary>
    public static System.Threading.Tasks.Task AuditRefusalAsync(IAuditWriter audit, UserActor actor, AuditEntityType entityType,
        System.Guid branchUid, System.Guid? registerUid, System.Threading.CancellationToken cancellationToken)
        => audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.OperationRefused,
            EntityType = entityType,
            ActorUid = actor.UserUid,
            BranchUid = branchUid,
            RegisterUid = registerUid,
            BeforeValue = AuditValue.Absent,
            AfterValue = AuditValue.FromText("own_pay"),
        }, cancellationToken);
}
