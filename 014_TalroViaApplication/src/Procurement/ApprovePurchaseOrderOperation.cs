/*
 * Two guarded operations that each send one act for an order to the writer, audit it only when the
 * writer reports the act applied, and return the writer's outcome either way. Approval sends a
 * zero amount in the configured currency and records the caller as approver. Sharing sends the
 * threshold delegate's current value and records the order's document number.
 */
namespace TalroVia.Application.Procurement;

using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

/// <summary>
/// Records an explicit approval of an order, apart from
/// <see cref="SendPurchaseOrderOperation"/>; the approver is audited as the
/// secondary user.
/// </summary>
public sealed class ApprovePurchaseOrderOperation(
    IPurchaseOrderWriter orders, IAuditWriter audit, Currency currency, Guid branchUid, Guid? registerUid)
    : GuardedOperation<PurchaseOrderReference, PurchaseOrderOutcome>(audit, branchUid, registerUid)
{
    /// <summary>
    /// These overrides configure the inherited guard; approving needs the approve permission, while
    /// sharing, cancelling, reopening and sending need the create permission.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.PurchaseOrderApprove;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.PurchaseOrder;

    private readonly IPurchaseOrderWriter orders = orders
        ?? throw new ArgumentNullException(nameof(orders));

    protected override async Task<PurchaseOrderOutcome> ExecuteAsync(
        UserActor actor, PurchaseOrderReference request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The act carries an empty reason, no approver and a zero amount in the configured
        // currency; the acting user's ID goes separately as the first argument.
        var outcome = await orders.ActAsync(
            actor.UserUid,
            new PurchaseOrderAct(
                request.OrderUid, PurchaseOrderActKind.Approve, string.Empty, null,
                Money.Zero(currency)),
            cancellationToken).ConfigureAwait(false);
        if (outcome.Applied)
        {
            // Passing the caller as approverUid makes one user both actor and approver in the
            // entry, and the after value is the total the writer returned, not the zero amount
            // sent.
            await AuditAsync(
                actor, AuditAction.PurchaseOrderApproved, AuditEntityType.PurchaseOrder,
                outcome.OrderUid,
                before: AuditValue.Absent, after: AuditValue.FromMoney(outcome.Total),
                cancellationToken, approverUid: actor.UserUid).ConfigureAwait(false);
        }

        return outcome;
    }
}

/// <summary>
/// Marks an order as shared with its vendor and audits the order's document
/// number.
/// </summary>
public sealed class SharePurchaseOrderOperation(
    IPurchaseOrderWriter orders, Func<Money> threshold, IAuditWriter audit, Guid branchUid, Guid? registerUid)
    : GuardedOperation<PurchaseOrderReference, PurchaseOrderOutcome>(audit, branchUid, registerUid)
{
    protected override PermissionKey RequiredPermission => Permissions.PurchaseOrderCreate;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.PurchaseOrder;

    private readonly IPurchaseOrderWriter orders = orders
        ?? throw new ArgumentNullException(nameof(orders));
    private readonly Func<Money> threshold = threshold
        ?? throw new ArgumentNullException(nameof(threshold));

    protected override async Task<PurchaseOrderOutcome> ExecuteAsync(
        UserActor actor, PurchaseOrderReference request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Unlike approval, the act's amount is the threshold delegate's value, read fresh on each
        // call.
        var outcome = await orders.ActAsync(
            actor.UserUid,
            new PurchaseOrderAct(
                request.OrderUid, PurchaseOrderActKind.MarkShared, string.Empty, null,
                threshold()),
            cancellationToken).ConfigureAwait(false);
        if (outcome.Applied)
        {
            // The document number is taken from the writer's outcome rather than from the request.
            await AuditAsync(
                actor, AuditAction.PurchaseOrderShared, AuditEntityType.PurchaseOrder,
                outcome.OrderUid, before: AuditValue.Absent,
                after: AuditValue.FromText(outcome.DocumentNumber), cancellationToken).ConfigureAwait(false);
        }

        return outcome;
    }
}
