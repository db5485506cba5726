/*
 * Lists, for one supplier uid, the products that supplier has supplied along with their cost
 * figures. The uid is passed straight to the goods-receipt reads, and the base GuardedOperation is
 * given the audit writer, branch and register, and the settings below.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Procurement;

/// <summary>Lists the products a supplier has supplied this shop, with their cost figures.</summary>
public sealed class ViewSupplierProductsOperation(
    IGoodsReceiptReads reads, IAuditWriter audit, Guid branchUid, Guid? registerUid)
    : GuardedOperation<SupplierReference, IReadOnlyList<SupplierProduct>>(audit, branchUid, registerUid)
{
    /// <summary>
    /// A null reads source fails at construction, so ExecuteAsync needs no null check.
    /// </summary>
    readonly IGoodsReceiptReads reads = reads ?? throw new ArgumentNullException(nameof(reads));

    protected override PermissionKey RequiredPermission => Permissions.ProductViewCost;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.PriceList;

    /// <summary>
    /// The read is synchronous. Task.FromResult wraps its list, and the cancellation token is not
    /// consulted.
    /// </summary>
    protected override Task<IReadOnlyList<SupplierProduct>> ExecuteAsync(
        UserActor actor, SupplierReference request, CancellationToken cancellationToken)
        => Task.FromResult(reads.SupplierProducts(request.SupplierUid));
}
