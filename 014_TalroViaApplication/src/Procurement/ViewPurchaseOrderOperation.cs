using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;
namespace TalroVia.Application.Procurement;
public sealed class ViewPurchaseOrderOperation : GuardedOperation<PurchaseOrderReference, PurchaseOrderDetail>
{
    private readonly IPurchaseOrderReads reads;
    private readonly Func<Money> threshold;
    public ViewPurchaseOrderOperation(IPurchaseOrderReads reads, Func<Money> threshold, IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid) { ArgumentNullException.ThrowIfNull(reads); ArgumentNullException.ThrowIfNull(threshold); this.reads = reads; this.threshold = threshold; }
    protected override PermissionKey RequiredPermission => Permissions.PurchaseView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.PurchaseOrder;
    /// <summary>
    /// Returns null when the order is not found, so callers must handle a missing order.
    /// </summary>
    protected override Task<PurchaseOrderDetail?> ExecuteAsync(UserActor actor, PurchaseOrderReference request, CancellationToken cancellationToken)
    {
        // The threshold delegate is called on each read, so the current limit always applies.
        var d = reads.Find(request.OrderUid);
        // Computed on read, with the live threshold and the approval the order actually carries — nothing is stored,
        // so a changed limit reclassifies every open order rather than the ones that happened to be read.
        return Task.FromResult(d is null ? null
            : d with { NeedsApproval = PurchaseOrderThreshold.NeedsApproval(d.Total, threshold(), d.Approved is not null, d.UnpricedLines) && d.Status == PurchaseOrderStatus.Sent });
    }
}
