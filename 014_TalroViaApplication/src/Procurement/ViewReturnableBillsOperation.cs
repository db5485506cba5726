namespace TalroVia.Application.Procurement;

using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

/// <summary>
/// Lists a supplier's recent bills the clerk may tick as the bill a return references, read-only —
/// <see cref="GuardedOperation"/> gives gate and branch scoping. The limit is clamped to 1..200.
/// </summary>
[EditionFeature(Feature.PurchaseReturns)]
public sealed class ViewReturnableBillsOperation(
    IPurchaseReturnReads reads,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid)
    : GuardedOperation<ReturnableBillsQuery, IReadOnlyList<ReturnableBillChoice>>(audit, branchUid, registerUid)
{
    /// <summary>
    /// A null port is refused at construction, so a broken bill-list read surfaces when the surface
    /// is built.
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
    protected override Task<IReadOnlyList<ReturnableBillChoice>> ExecuteAsync(
        UserActor actor, ReturnableBillsQuery request, CancellationToken cancellationToken) =>
        Task.FromResult(reads.BillsOf(request.SupplierUid, Math.Clamp(request.Limit, 1, 200)));
}
