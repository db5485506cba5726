/*
 * Reads one purchase return by its identity, passing the reference's ReturnUid to the read port's
 * Find and returning the answer in an already completed task. Gating comes from GuardedOperation,
 * built over the audit writer, branch and register. This class only declares the settings: the
 * PurchaseReturnGoods permission, no origination, blocked while locked, and Bill as the entity
 * type for refusals.
 */
namespace TalroVia.Application.Procurement;

using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

/// <summary>
/// Reads one purchase return by its identity, read-only, with gate and branch scoping.
/// </summary>
[EditionFeature(Feature.PurchaseReturns)]
public sealed class ViewPurchaseReturnOperation(
    IPurchaseReturnReads reads,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid)
    : GuardedOperation<PurchaseReturnReference, PurchaseReturnDetail>(audit, branchUid, registerUid)
{
    /// <summary>
    /// A null port throws when the operation is built, not at its first read.
    /// </summary>
    private readonly IPurchaseReturnReads reads = reads ?? throw new ArgumentNullException(nameof(reads));

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.PurchaseReturnGoods;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Bill;

    /// <inheritdoc />
    protected override Task<PurchaseReturnDetail> ExecuteAsync(
        UserActor actor, PurchaseReturnReference request, CancellationToken cancellationToken) =>
        Task.FromResult(reads.Find(request.ReturnUid));
}
