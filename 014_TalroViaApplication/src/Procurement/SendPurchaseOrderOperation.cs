/*
 * Sends a purchase order, optionally with a named approver whose approval is checked before the
 * writer is called. The threshold delegate is read once per call, and that one value is both the
 * amount checked by the approval attestation and the amount carried by the Send act. When the act
 * applies, an approval entry is written first if an approver was named, then the send entry, so a
 * refused approval or a refused act leaves no audit entry.
 */
namespace TalroVia.Application.Procurement;

using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

public sealed class SendPurchaseOrderOperation(
    IPurchaseOrderWriter orders,
    ApprovalAttestation approvals,
    Func<Money> threshold,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid)
    : GuardedOperation<SendPurchaseOrder, PurchaseOrderOutcome>(audit, branchUid, registerUid)
{
    protected override PermissionKey RequiredPermission => Permissions.PurchaseOrderCreate;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.PurchaseOrder;

    private readonly IPurchaseOrderWriter orders = orders
        ?? throw new ArgumentNullException(nameof(orders));
    private readonly ApprovalAttestation approvals = approvals
        ?? throw new ArgumentNullException(nameof(approvals));
    private readonly Func<Money> threshold = threshold
        ?? throw new ArgumentNullException(nameof(threshold));

    protected override async Task<PurchaseOrderOutcome> ExecuteAsync(
        UserActor actor, SendPurchaseOrder request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Reading the delegate once keeps the checked amount and the sent amount identical even if
        // the delegate's value changes during the call.
        var total = threshold();
        if (request.ApprovedBy is { } approver)
        {
            var verdict = approvals.Check(
                actor, approver, ApprovableOperation.PurchaseOrder,
                Permissions.PurchaseOrderApprove, total.ScaledUnits);
            if (verdict != ApprovalAttestationVerdict.Honoured)
            {
                // An approval that is not honoured is refused before any I/O;
                // an approver ID that names the caller counts as self-approval.
                var reason = approver == actor.UserUid
                    ? PurchaseOrderVerdict.CreatorCannotApprove
                    : PurchaseOrderVerdict.ApproverNotEntitled;
                // The locally built refusal carries the threshold value's currency.
                return PurchaseOrderOutcome.Refused(reason, total.Currency);
            }
        }

        // ApprovedBy is passed through unchanged, so the writer sees null when no approver was
        // named.
        var outcome = await orders.ActAsync(
            actor.UserUid,
            new PurchaseOrderAct(
                request.OrderUid, PurchaseOrderActKind.Send, string.Empty,
                request.ApprovedBy, total),
            cancellationToken).ConfigureAwait(false);
        if (!outcome.Applied)
        {
            return outcome;
        }

        if (request.ApprovedBy is { } named)
        {
            // Here the named approver, not the caller, is recorded as approverUid, unlike
            // ApprovePurchaseOrderOperation, which records the caller.
            await AuditAsync(
                actor, AuditAction.PurchaseOrderApproved,
                AuditEntityType.PurchaseOrder, outcome.OrderUid,
                before: AuditValue.Absent,
                after: AuditValue.FromMoney(outcome.Total),
                cancellationToken, approverUid: named).ConfigureAwait(false);
        }

        // The send entry uses a fixed before value of 1 and the resulting status as its after
        // value.
        await AuditAsync(
            actor, AuditAction.PurchaseOrderSent,
            AuditEntityType.PurchaseOrder, outcome.OrderUid,
            before: AuditValue.FromNumber(1),
            after: AuditValue.FromNumber((long)outcome.Status),
            cancellationToken).ConfigureAwait(false);
        return outcome;
    }
}
