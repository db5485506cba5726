using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Application.Security;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Reclassifies a batch — mostly <see cref="BatchState.Quarantined"/> ↔
/// <see cref="BatchState.Active"/>. The number and the product are left
/// as they were: they are what lets a recall be traced.
/// </summary>
[EditionFeature(Feature.Inventory)]
public sealed class EditBatchOperation : GuardedOperation<Batch, bool>
{
    private readonly IBatchWriter batches;

    public EditBatchOperation(
        IBatchWriter batches,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(batches);
        this.batches = batches;
    }

    protected override PermissionKey RequiredPermission => Permissions.InventoryBatchManage;
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Batch;

    /// <summary>
    /// Returns false only when no batch with that uid exists; otherwise the update and the audit
    /// entry both happen.
    /// </summary>
    protected override async Task<bool> ExecuteAsync(
        UserActor actor,
        Batch request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        if (batches.Find(request.Uid) is not { } current)
        {
            return false;
        }

        // The identity travels over unchanged: a recall has to trace
        // "every sale of this batch".
        var next = request with { ProductUid = current.ProductUid, BatchNo = current.BatchNo };
        batches.Update(next);
        await AuditAsync(
            actor,
            AuditAction.BatchChanged,
            AuditEntityType.Batch,
            request.Uid,
            AuditValue.FromText(CreateBatchOperation.Describe(current)),
            AuditValue.FromText(CreateBatchOperation.Describe(next)),
            cancellationToken).ConfigureAwait(false);
        return true;
    }
}
