/*
 * Lists purchase orders for a query by handing it unchanged to the reads source, declaring to the
 * guarded base class the PurchaseView permission and blocking while locked.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
namespace TalroVia.Application.Procurement;
public sealed class ViewPurchaseOrdersOperation : GuardedOperation<PurchaseOrderQuery, PurchaseOrderListPage>
{
    private readonly IPurchaseOrderReads reads;
    public ViewPurchaseOrdersOperation(IPurchaseOrderReads reads, IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid) { ArgumentNullException.ThrowIfNull(reads); this.reads = reads; }
    protected override PermissionKey RequiredPermission => Permissions.PurchaseView;
    /// <summary>
    /// Listing only reads, so nothing originates here.
    /// </summary>
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.PurchaseOrder;
    protected override Task<PurchaseOrderListPage> ExecuteAsync(UserActor actor, PurchaseOrderQuery request, CancellationToken cancellationToken)
    {
        // A null query throws before the reads source is touched.
        ArgumentNullException.ThrowIfNull(request);
        // The page is fetched synchronously, so it is wrapped in a completed task.
        return Task.FromResult(reads.List(request));
    }
}
