/*
 * Opens one goods receipt with its lines for a caller who holds the purchase view permission, and
 * declares itself blocked while locked. The constructor passes the audit writer and the branch and
 * register uids to the base operation. ExecuteAsync returns whatever the read side's Find gives
 * for the requested uid.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>The receipt to open, by its uid.</summary>
public readonly record struct GoodsReceiptReference(Guid ReceiptUid);

/// <summary>One receipt with its lines - purchase.view.</summary>
public sealed class ViewGoodsReceiptOperation : GuardedOperation<GoodsReceiptReference, GoodsReceiptDetail>
{
    private readonly IGoodsReceiptReads reads;

    public ViewGoodsReceiptOperation(IGoodsReceiptReads reads, IAuditWriter audit,
        Guid branchUid, Guid? registerUid) : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reads); this.reads = reads;
    }

    protected override PermissionKey RequiredPermission => Permissions.PurchaseView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.GoodsReceipt;

    /// <summary>
    /// Find runs synchronously and Task.FromResult wraps its result, so the returned task is
    /// already complete.
    /// </summary>
    protected override Task<GoodsReceiptDetail> ExecuteAsync(UserActor actor, GoodsReceiptReference request,
        CancellationToken cancellationToken) => Task.FromResult(reads.Find(request.ReceiptUid));
}
