/*
 * Reopens a purchase order and audits the change with a description of the order taken before the
 * act. The prior state is read first through the reads interface, then the Reopen act is sent with
 * an empty reason and a zero amount. The audit entry is written only when the writer applies the
 * act, and its after value is the new status as a number.
 */
namespace TalroVia.Application.Procurement;

using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

/// <summary>
/// Reopens an order; the audit entry describes the order as it stood before.
/// </summary>
public sealed class ReopenPurchaseOrderOperation(
    IPurchaseOrderWriter orders,
    IPurchaseOrderReads reads,
    IAuditWriter audit,
    Currency currency,
    Guid branchUid,
    Guid? registerUid)
    : GuardedOperation<PurchaseOrderReference, PurchaseOrderOutcome>(audit, branchUid, registerUid)
{
    protected override PermissionKey RequiredPermission => Permissions.PurchaseOrderCreate;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.PurchaseOrder;

    private readonly IPurchaseOrderWriter orders = orders
        ?? throw new ArgumentNullException(nameof(orders));
    private readonly IPurchaseOrderReads reads = reads
        ?? throw new ArgumentNullException(nameof(reads));

    protected override async Task<PurchaseOrderOutcome> ExecuteAsync(
        UserActor actor, PurchaseOrderReference request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Read before the act, so the audit's before value describes the order as it stood prior
        // to reopening.
        var previous = reads.Find(request.OrderUid);
        var outcome = await orders.ActAsync(
            actor.UserUid,
            new PurchaseOrderAct(
                request.OrderUid, PurchaseOrderActKind.Reopen, string.Empty,
                null, Money.Zero(currency)),
            cancellationToken).ConfigureAwait(false);
        // When the writer does not apply the act, the earlier read is discarded and nothing is
        // audited.
        if (!outcome.Applied)
        {
            return outcome;
        }

        await AuditAsync(
            actor, AuditAction.PurchaseOrderReopen, AuditEntityType.PurchaseOrder,
            outcome.OrderUid,
            before: previous is null
                ? AuditValue.FromNumber(2)
                : AuditValue.FromText(SavePurchaseOrderDraftOperation.Describe(
                    previous.DocumentNumber, previous.Lines.Count, previous.Total, previous.UnpricedLines, false)),
            after: AuditValue.FromNumber((long)outcome.Status), cancellationToken).ConfigureAwait(false);
        return outcome;
    }
}
