using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Finance;

/// <summary>
/// OPERATION - view money transfers, no COMMAND. The base enforces
/// <see cref="Permissions.FinanceView"/>, the locked-session block
/// (<c>BlockedWhileLocked</c>) and the verified business and branch scope.
///
/// Read-only on every input, no outward event. The store read is capped at
/// <see cref="Limit"/> rows.
/// </summary>
public sealed class ViewMoneyTransfersOperation : GuardedOperation<DateRange, TransferList>
{
    /// <summary>The page cap.</summary>
    private const int Limit = 200;

    /// <summary>
    /// Only read from, never written, so this operation emits no events.
    /// </summary>
    private readonly ITransferStore transfers;

    public ViewMoneyTransfersOperation(
        ITransferStore transfers,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid, null)
    {
        // Fails at construction so a missing store surfaces before any guarded call runs.
        ArgumentNullException.ThrowIfNull(transfers);
        this.transfers = transfers;
    }

    /// <summary>
    /// Qualified with the namespace so the permission set is used rather than any member named
    /// Permissions.
    /// </summary>
    protected override PermissionKey RequiredPermission => Security.Permissions.FinanceView;

    // A read-only operation without own events.
    protected override OriginationClass Originates => OriginationClass.None;

    // Blocked while the session is locked.
    protected override bool BlockedWhileLocked => true;

    // The refused row's entity type.
    protected override AuditEntityType RefusedEntityType => AuditEntityType.AccountTransfer;

    /// <summary>
    /// Returns a completed task because the store read is synchronous; a cancelled token throws
    /// before the read, not during it.
    /// </summary>
    protected override Task<TransferList> ExecuteAsync(UserActor actor, DateRange request, CancellationToken cancellationToken)
    {
        // The base supplies the actor, yet a null here is still refused outright rather than
        // reaching the store.
        ArgumentNullException.ThrowIfNull(actor);
        cancellationToken.ThrowIfCancellationRequested();

        // A READ: the base already enforced actor + permission + currentness,
        // the business/branch scope and the locked-session block BEFORE any
        // store read runs.
        return Task.FromResult(transfers.Read(request, Limit));
    }
}
