using TalroVia.Application.Security;
using TalroVia.Core;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// Everything the purchase-order workspace draws, read once: the order's lifecycle, money story
/// (what it costs, what has arrived, what is still to come) and arrivals.
/// Immutable.
/// </summary>
public sealed record PurchaseOrderDetail(
    Guid OrderUid,
    string DocumentNumber,
    PurchaseOrderStatus Status,
    Guid SupplierUid,
    string SupplierName,
    Guid LocationUid,
    DateOnly OrderDate,
    DateOnly? ExpectedDate,
    string Note,
    Money Total,
    Money Arrived,
    Money StillToCome,
    IReadOnlyList<PurchaseOrderLineView> Lines,
    IReadOnlyList<PurchaseOrderReceipt> Receipts,
    DocumentAct Created,
    DocumentAct Edited,
    DocumentAct Approved,
    DocumentAct Sent,
    DocumentAct Shared,
    DocumentAct Ended,
    string EndReason)
{
    /// <summary>
    /// Set by init rather than passed positionally, so a detail built without it reads as not
    /// needing approval.
    /// </summary>
    public bool NeedsApproval { get; init; }

    /// <summary>
    /// Lines with nothing to pay against yet (a demand-list line, or one with no
    /// supplier price).
    /// </summary>
    public int UnpricedLines => Lines?.Count(line => !line.IsPriced) ?? 0;

    /// <summary>A want-list, not a commitment yet — no supplier has been chosen.</summary>
    public bool IsDemandList => SupplierUid == Guid.Empty;
}

/// <summary>
/// The approval request a purchase order runs through, stated once, in one place.
/// </summary>
public static class PurchaseOrderApprovals
{
    /// <summary>
    /// The requested units are the order's value: the request is judged on that
    /// alone. A null document number becomes an empty reference.
    /// </summary>
    public static ApprovalRequest For(Money total, string documentNumber) => new(
        ApprovableOperation.PurchaseOrder,
        Permissions.PurchaseOrderCreate,
        Permissions.PurchaseOrderApprove,
        RequestedScaledUnits: total.ScaledUnits,
        OriginalAmount: null,
        ProposedAmount: total,
        SubjectDescription: documentNumber ?? string.Empty);
}

/// <summary>
/// Saving one purchase-order draft — a new order, or new content for an editable one.
/// The audit entry names the number, the size, the unpriced lines and whether a
/// supplier has been chosen.
/// </summary>
public sealed class SavePurchaseOrderDraftOperation
    : GuardedOperation<PurchaseOrderDraft, PurchaseOrderOutcome>
{
    private readonly IPurchaseOrderWriter orders;
    private readonly IPurchaseOrderReads reads;

    public SavePurchaseOrderDraftOperation(
        IPurchaseOrderWriter orders,
        IPurchaseOrderReads reads,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid, branchRole: null)
    {
        // Both collaborators are checked here so a missing one fails at construction rather than
        // on the first save.
        ArgumentNullException.ThrowIfNull(orders);
        ArgumentNullException.ThrowIfNull(reads);
        this.orders = orders;
        this.reads = reads;
    }

    /// <summary>
    /// The same create permission is the requester permission in the approval request, so whoever
    /// may save a draft may also ask for its approval.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.PurchaseOrderCreate;

    /// <summary>
    /// Saving a draft moves no stock.
    /// </summary>
    protected override OriginationClass Originates => OriginationClass.None;

    /// <summary>
    /// Ordering decides what was ordered and from whom, so it is refused while locked.
    /// </summary>
    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.PurchaseOrder;

    protected override async Task<PurchaseOrderOutcome> ExecuteAsync(
        UserActor actor, PurchaseOrderDraft request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // The prior state is read before the save overwrites it; a new order has no uid and so no
        // before value, which the audit records as absent.
        var before = request.OrderUid is { } orderUid ? reads.Find(orderUid) : null;

        var outcome = await orders
            .SaveDraftAsync(actor.UserUid, request, cancellationToken)
            .ConfigureAwait(false);
        // A save the writer did not apply, or one it recognised as a replay of an earlier save,
        // writes no audit entry, so a repeated request leaves a single record.
        if (!outcome.Applied || outcome.Replayed)
        {
            return outcome;
        }

        // Create versus edit is decided by whether the request carried an order uid, not by
        // whether the earlier read found the order.
        await AuditAsync(
            actor,
            request.OrderUid is null ? AuditAction.PurchaseOrderCreated : AuditAction.PurchaseOrderDraftEdited,
            AuditEntityType.PurchaseOrder,
            entityUid: outcome.OrderUid,
            before == null
                ? AuditValue.Absent
                : AuditValue.FromText(Describe(
                    before.DocumentNumber, before.Lines.Count, before.Total,
                    before.UnpricedLines, before.IsDemandList)),
            AuditValue.FromText(Describe(
                outcome.DocumentNumber, request.Lines.Count, outcome.Total,
                request.Lines.Count(line => !line.IsPriced), request.SupplierUid == Guid.Empty)),
            cancellationToken).ConfigureAwait(false);

        return outcome;
    }

    // Stated in one place, because "before" and "after" must mean the same kind
    // of thing. The unpriced count and the no-supplier flag say what a bare
    // number would hide.
    internal static string Describe(string number, int lines, Money total,
        int unpriced = 0, bool noSupplier = false)
        => FormattableString.Invariant($"{number} lines={lines} total_e4={total.ScaledUnits}")
            + (unpriced > 0 ? FormattableString.Invariant($" unpriced={unpriced}") : string.Empty)
            + (noSupplier ? " supplier=none" : string.Empty);
}
