using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;
namespace TalroVia.Application.Procurement;
/// <summary>
/// Closes a supplier order short with a required reason, writing one audit entry only when the
/// writer reports the act applied.
/// </summary>
public sealed class ClosePurchaseOrderShortOperation : GuardedOperation<EndPurchaseOrder, PurchaseOrderOutcome>
{
    private readonly IPurchaseOrderWriter orders;
    private readonly Currency currency;
    public ClosePurchaseOrderShortOperation(IPurchaseOrderWriter orders, IAuditWriter audit, Currency currency, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    { ArgumentNullException.ThrowIfNull(orders); this.orders = orders; this.currency = currency; }
    protected override PermissionKey RequiredPermission => Permissions.PurchaseOrderCreate;
    // closing a goods order short is not a stock write — no goods are received here.
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.PurchaseOrder;
    protected override async Task<PurchaseOrderOutcome> ExecuteAsync(UserActor actor, EndPurchaseOrder request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        // A short close gives the remainder up — a permanent act wearing a reason. A silent one would be hard to
        // account for: whoever let the order be read out of stock could point at "no reason given" and nothing else.
        var reason = (request.Reason ?? string.Empty).Trim();
        // Null, empty and whitespace-only reasons all trim to length zero and are refused as
        // ReasonRequired before the writer is called.
        if (reason.Length == 0) return PurchaseOrderOutcome.Refused(PurchaseOrderVerdict.ReasonRequired, currency);

        // No price and a zero amount in the order's currency, since closing short receives
        // nothing.
        var result = await orders.ActAsync(actor.UserUid, new PurchaseOrderAct(request.OrderUid, PurchaseOrderActKind.CloseShort, reason, null, Money.Zero(currency)), cancellationToken)
                                 .ConfigureAwait(false);
        // A refused or unapplied act writes no audit entry; the outcome is returned either way.
        if (result.Applied)
            // The Status written is the resulting one, so the entry reads "closed short" rather than the
            // general verdict code.
            await AuditAsync(actor, AuditAction.PurchaseOrderClosedShort, AuditEntityType.PurchaseOrder, result.OrderUid,
                             before: AuditValue.FromNumber((int)PurchaseOrderStatus.PartReceived), after: AuditValue.FromNumber((int)result.Status),
                             cancellationToken, reason: reason).ConfigureAwait(false);
        return result;
    }
}
