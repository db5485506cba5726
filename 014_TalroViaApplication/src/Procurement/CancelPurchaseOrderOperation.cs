/*
 * Cancels a purchase order through the order writer and writes one audit entry only when the
 * writer applies the act. The reason is null-coalesced to empty and trimmed, and that same value
 * goes into both the Cancel act and the audit reason, so a null or whitespace-only reason becomes
 * an empty string in both.
 */
namespace TalroVia.Application.Procurement;

using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

/// <summary>
/// Cancels an order with its reason; the trimmed reason also goes to the
/// audit trail.
/// </summary>
public sealed class CancelPurchaseOrderOperation(
    IPurchaseOrderWriter orders,
    IAuditWriter audit,
    Currency currency,
    Guid branchUid,
    Guid? registerUid)
    : GuardedOperation<EndPurchaseOrder, PurchaseOrderOutcome>(audit, branchUid, registerUid)
{
    protected override PermissionKey RequiredPermission => Permissions.PurchaseOrderCreate;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.PurchaseOrder;

    private readonly IPurchaseOrderWriter orders = orders
        ?? throw new ArgumentNullException(nameof(orders));

    protected override async Task<PurchaseOrderOutcome> ExecuteAsync(
        UserActor actor, EndPurchaseOrder request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        var outcome = await orders.ActAsync(
            actor.UserUid,
            new PurchaseOrderAct(
                request.OrderUid, PurchaseOrderActKind.Cancel, (request.Reason ?? string.Empty).Trim(),
                null, Money.Zero(currency)),
            cancellationToken).ConfigureAwait(false);
        // A cancel the writer did not apply returns here with no audit entry.
        if (!outcome.Applied)
        {
            return outcome;
        }

        // The before value stays absent because the prior state is never read; the after value is
        // the resulting status cast to a number.
        await AuditAsync(
            actor, AuditAction.PurchaseOrderCancelled, AuditEntityType.PurchaseOrder,
            outcome.OrderUid,
            before: AuditValue.Absent,
            after: AuditValue.FromNumber((long)outcome.Status), cancellationToken,
            reason: (request.Reason ?? string.Empty).Trim()).ConfigureAwait(false);
        return outcome;
    }
}
