/*
 * Lists purchase returns by handing the page's query to the read port's List. The same gate
 * settings as the single-return read apply: the PurchaseReturnGoods permission, no origination,
 * blocked while locked, and Bill as the refused entity type.
 */
namespace TalroVia.Application.Procurement;

using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

/// <summary>
/// Lists recent purchase returns by query, read-only — <see cref="GuardedOperation"/>
/// gives gate and branch scoping.
/// </summary>
[EditionFeature(Feature.PurchaseReturns)]
public sealed class ViewPurchaseReturnsOperation(
    IPurchaseReturnReads reads,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid)
    : GuardedOperation<PurchaseReturnQuery, PurchaseReturnListPage>(audit, branchUid, registerUid)
{
    /// <summary>
    /// A null port fails at construction rather than on the first list request.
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
    protected override Task<PurchaseReturnListPage> ExecuteAsync(
        UserActor actor, PurchaseReturnQuery request, CancellationToken cancellationToken)
    {
        // A null query throws before the port is reached; a non-null query goes to the port
        // unchanged.
        ArgumentNullException.ThrowIfNull(request);
        // List runs synchronously, so the cancellation token is never consulted.
        return Task.FromResult(reads.List(request));
    }
}
