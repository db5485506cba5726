namespace TalroVia.Application.Procurement;

using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

/// <summary>
/// Reads one returnable bill with its lines and what each can still go back — read-only, the page's
/// view of the bill a return is built against. An unknown bill yields the default value.
/// </summary>
[EditionFeature(Feature.PurchaseReturns)]
public sealed class ViewReturnableBillOperation(
    IPurchaseReturnStore returnable,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid)
    : GuardedOperation<ReturnableBillReference, ReturnableBill>(audit, branchUid, registerUid)
{
    /// <summary>
    /// This read goes through the returnable-bill store, not the read port, because the store
    /// answers what each line can still return.
    /// </summary>
    private readonly IPurchaseReturnStore returnable =
        returnable ?? throw new ArgumentNullException(nameof(returnable));

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.PurchaseReturnGoods;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Bill;

    /// <inheritdoc />
    protected override Task<ReturnableBill> ExecuteAsync(
        UserActor actor, ReturnableBillReference request, CancellationToken cancellationToken) =>
        Task.FromResult(returnable.ReturnableFor(request.BillUid).GetValueOrDefault());
}
