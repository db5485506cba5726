using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// Voiding a goods receipt - Receipt.Void is the power, this is the permission and the audit.
/// A written reason is required; it is the sentence the void's audit row carries.
/// </summary>
public sealed class VoidGoodsReceiptOperation : GuardedOperation<VoidGoodsReceipt, GoodsReceiptVoidOutcome>
{
    private readonly IGoodsReceiptWriter receipts;
    /// <summary>
    /// Used only for the reason refusal, which is returned before any receipt is loaded and so has
    /// no receipt currency to report.
    /// </summary>
    private readonly Currency currency;

    public VoidGoodsReceiptOperation(
        IGoodsReceiptWriter receipts, IAuditWriter audit, Currency currency, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(receipts);
        this.receipts = receipts;
        this.currency = currency;
    }

    protected override PermissionKey RequiredPermission => Permissions.PurchaseBillVoid;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.GoodsReceipt;

    protected override async Task<GoodsReceiptVoidOutcome> ExecuteAsync(
        UserActor actor, VoidGoodsReceipt request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // No reason, no void.
        var reason = (request.Reason ?? string.Empty).Trim();
        // A reason made only of spaces trims to empty and is refused the same as a missing one,
        // before any call to the writer.
        if (reason.Length == 0)
        {
            return GoodsReceiptVoidOutcome.Refused(GoodsReceiptVoidVerdict.ReasonRequired, currency, string.Empty);
        }

        // The trimmed reason is the one passed on, so the stored void and its audit row carry the
        // same sentence.
        var outcome = await receipts.VoidAsync(actor.UserUid, request with { Reason = reason }, cancellationToken)
            .ConfigureAwait(false);

        // The reason is the sentence; the movement ids are their own column's job and stay in the domain.
        if (outcome.Applied)
        {
            // The old value is the voided total and the new value is absent, because the receipt
            // stops counting. A refused void writes no row here.
            await AuditAsync(actor, AuditAction.GoodsReceiptVoided, AuditEntityType.GoodsReceipt, request.ReceiptUid,
                AuditValue.FromMoney(outcome.Total), AuditValue.Absent, cancellationToken, null, reason)
                .ConfigureAwait(false);
        }

        return outcome;
    }
}
