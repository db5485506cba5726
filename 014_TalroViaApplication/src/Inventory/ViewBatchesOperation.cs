using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Application.Security;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// What has came in, and what it is. Operational, and deliberately not
/// audited: looking at a batch list is the till doing its job.
/// </summary>
[EditionFeature(Feature.Inventory)]
public sealed class ViewBatchesOperation : GuardedOperation<BatchQuery, IReadOnlyList<Batch>>
{
    private readonly IBatchStore batches;

    public ViewBatchesOperation(
        IBatchStore batches,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(batches);
        this.batches = batches;
    }

    /// <summary>
    /// Listing needs only the view permission, while creating and editing need the batch-manage
    /// permission.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.InventoryView;
    protected override OriginationClass Originates => OriginationClass.None;

    /// <summary>
    /// An open shift reconciles against the batches that were on its books
    /// (<c>d11</c>), so a list taken mid-count while the shelf underneath it
    /// moves would be a number nobody can stand behind.
    /// </summary>
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Batch;

    protected override Task<IReadOnlyList<Batch>> ExecuteAsync(
        UserActor actor,
        BatchQuery request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // The store's list comes back as is; any filtering by the query is left to the store.
        return Task.FromResult(batches.List(request));
    }
}
