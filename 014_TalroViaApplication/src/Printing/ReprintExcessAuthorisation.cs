using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Printing;

/// <summary>
/// Authorises one copy beyond the free limit. Kept apart from the reprint itself
/// (`sales.reprint.excess`) so a shop can grant reprints to the cashier without also granting
/// unlimited printing. Each authorisation is audited in its own right.
/// </summary>
public sealed class ReprintExcessAuthorisation : GuardedOperation<ReprintRequest, bool>
{
    public ReprintExcessAuthorisation(
        IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
    }

    protected override PermissionKey RequiredPermission => Permissions.SalesReprintExcess;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Sale;

    /// <summary>
    /// This carries no reprint itself; passing the guard is the authorisation, and true is the only
    /// value returned.
    /// </summary>
    protected override async Task<bool> ExecuteAsync(UserActor actor, ReprintRequest request, CancellationToken cancellationToken)
    {
        // Audited before returning so that every granted excess copy leaves its own entry,
        // independent of whether the reprint then succeeds.
        await AuditAsync(actor, AuditAction.ReceiptReprintedBeyondLimit, AuditEntityType.Sale, request.DocumentUid,
                AuditValue.Absent, AuditValue.FromText(request.BusinessNumber), cancellationToken).ConfigureAwait(false);
        return true;
    }
}
