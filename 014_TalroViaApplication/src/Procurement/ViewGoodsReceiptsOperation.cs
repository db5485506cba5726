/*
 * Lists goods receipts for a caller who holds the purchase view permission, with the same lock and
 * refusal settings as the single-receipt view. The constructor passes the audit writer and the
 * branch and register uids to the base operation. ExecuteAsync writes nothing and hands the query
 * straight to the read side's List.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>Listing receipts - purchase.view. Nothing is written; this only reads.</summary>
public sealed class ViewGoodsReceiptsOperation : GuardedOperation<GoodsReceiptQuery, GoodsReceiptListPage>
{
    private readonly IGoodsReceiptReads reads;

    public ViewGoodsReceiptsOperation(IGoodsReceiptReads reads, IAuditWriter audit,
        Guid branchUid, Guid? registerUid) : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reads); this.reads = reads;
    }

    protected override PermissionKey RequiredPermission => Permissions.PurchaseView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.GoodsReceipt;

    protected override Task<GoodsReceiptListPage> ExecuteAsync(UserActor actor, GoodsReceiptQuery request,
        CancellationToken cancellationToken)
    {
        // A null query throws here before List is called; the single-receipt view has no such
        // check.
        ArgumentNullException.ThrowIfNull(request);
        // List runs synchronously and Task.FromResult wraps the page it returns in an already
        // completed task.
        return Task.FromResult(reads.List(request));
    }
}
