/*
 * Three guarded operations move a stock count sheet between states: marking it counted, cancelling
 * it, and reopening flagged products for a recount. Each one takes a CountTransition and loads the
 * sheet from IStockCountStore. If the sheet is missing or in the wrong state, it returns a refused
 * outcome with a verdict. Otherwise it changes the store first and then writes an audit entry
 * through the shared FinishCountingOperation.WriteAuditAsync helper. Permission, lock and refusal
 * settings are given as overrides to GuardedOperation, and each constructor hands the base the
 * same audit writer, branch and register.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>Move to review — counting stops, no more counts and no more edits.</summary>
[EditionFeature(Feature.StockCount)]
public sealed class MarkCountReviewedOperation
    : GuardedOperation<CountTransition, StockCountOutcome>
{
    private readonly IStockCountStore counts;
    private readonly IAuditWriter audit;
    /// <summary>
    /// Branch and register go to the base constructor and are also kept here, because the audit
    /// helper takes them as arguments on every successful transition.
    /// </summary>
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    public MarkCountReviewedOperation(
        IStockCountStore counts,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(counts);
        ArgumentNullException.ThrowIfNull(audit);
        this.counts = counts;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    /// <summary>
    /// Marking reviewed needs the review permission and is blocked while locked; refusals name
    /// StockCount as their entity type.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.InventoryCountReview;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockCount;

    protected override async Task<StockCountOutcome> ExecuteAsync(
        UserActor actor, CountTransition request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Lookup is by CountUid alone; a missing sheet is refused as UnknownCount, and the
        // requested uid is echoed back to the caller.
        var sheet = counts.Find(request.CountUid);
        if (sheet is null)
        {
            return StockCountOutcome.Refused(StockCountVerdict.UnknownCount, request.CountUid);
        }

        // Only InProgress passes, so a sheet that is already Counted, or in any other status, is
        // refused as NotOpen, and a repeated call writes no second audit entry.
        if (sheet.Status != StockCountStatus.InProgress)
        {
            return StockCountOutcome.Refused(StockCountVerdict.NotOpen, request.CountUid);
        }

        counts.MoveTo(request.CountUid, StockCountStatus.Counted, actor.UserUid);

        // The target status is passed explicitly rather than read from sheet, which was loaded
        // before the store moved it.
        await FinishCountingOperation.WriteAuditAsync(
            audit, actor, sheet, StockCountStatus.Counted, branchUid, registerUid, cancellationToken)
            .ConfigureAwait(false);

        // The last three slots are left at Guid.Empty, an empty string and zero; only
        // RecountOperation fills the count slot.
        return new StockCountOutcome(
            StockCountVerdict.Applied, sheet.Uid, sheet.DocumentNumber, Guid.Empty, string.Empty, 0);
    }
}

/// <summary>Cancel a count that has not been applied — counted numbers are thrown away,
/// stock is untouched. A counted sheet can still be cancelled: in a retail general-purpose
/// app everything is optional.</summary>
[EditionFeature(Feature.StockCount)]
public sealed class CancelStockCountOperation
    : GuardedOperation<CountTransition, StockCountOutcome>
{
    private readonly IStockCountStore counts;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    public CancelStockCountOperation(
        IStockCountStore counts,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(counts);
        ArgumentNullException.ThrowIfNull(audit);
        this.counts = counts;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    /// <summary>
    /// Cancelling is gated by the create permission, not the review permission the other two
    /// transitions use.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.InventoryCountCreate;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockCount;

    protected override async Task<StockCountOutcome> ExecuteAsync(
        UserActor actor, CountTransition request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        var sheet = counts.Find(request.CountUid);
        if (sheet is null)
        {
            return StockCountOutcome.Refused(StockCountVerdict.UnknownCount, request.CountUid);
        }

        // Unlike the other two operations, this check delegates to sheet.IsOpen instead of
        // comparing statuses here.
        if (!sheet.IsOpen)
        {
            return StockCountOutcome.Refused(StockCountVerdict.NotOpen, request.CountUid);
        }

        // Cancel takes no actor uid, unlike MoveTo and OpenRecount, so the actor is recorded only
        // through the audit entry that follows.
        counts.Cancel(request.CountUid);

        await FinishCountingOperation.WriteAuditAsync(
            audit, actor, sheet, StockCountStatus.Cancelled, branchUid, registerUid, cancellationToken)
            .ConfigureAwait(false);

        return new StockCountOutcome(
            StockCountVerdict.Applied, sheet.Uid, sheet.DocumentNumber, Guid.Empty, string.Empty, 0);
    }
}

/// <summary>Send flagged lines back to <see cref="StockCountStatus.InProgress"/> and count them
/// again. Everything else goes back to counting — a recount sheet is tiny, which is the
/// point of the flow.</summary>
[EditionFeature(Feature.StockCount)]
public sealed class RecountOperation
    : GuardedOperation<CountTransition, StockCountOutcome>
{
    private readonly IStockCountStore counts;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    public RecountOperation(
        IStockCountStore counts,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(counts);
        ArgumentNullException.ThrowIfNull(audit);
        this.counts = counts;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    protected override PermissionKey RequiredPermission => Permissions.InventoryCountReview;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockCount;

    protected override async Task<StockCountOutcome> ExecuteAsync(
        UserActor actor, CountTransition request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        var sheet = counts.Find(request.CountUid);
        if (sheet is null)
        {
            return StockCountOutcome.Refused(StockCountVerdict.UnknownCount, request.CountUid);
        }

        // Both InProgress and Counted are accepted, so a recount can start mid-count or after
        // MarkCountReviewedOperation has moved the sheet to Counted.
        if (sheet.Status
            is not (StockCountStatus.InProgress or StockCountStatus.Counted))
        {
            return StockCountOutcome.Refused(StockCountVerdict.NotOpen, request.CountUid);
        }

        // An empty flagged list is refused as NoDifferences before the store is touched, so a
        // sheet is never reopened with nothing to count.
        if (request.FlaggedProducts.Count == 0)
        {
            return StockCountOutcome.Refused(StockCountVerdict.NoDifferences, request.CountUid);
        }

        // OpenRecount returns a number that becomes the outcome's final field; for example, a
        // return of 3 reaches the caller as 3, where the other transitions report 0.
        var cleared = counts.OpenRecount(request.CountUid, request.FlaggedProducts, actor.UserUid);

        // The audit records InProgress because the flagged products go back to counting, whatever
        // status the sheet had before.
        await FinishCountingOperation.WriteAuditAsync(
            audit, actor, sheet, StockCountStatus.InProgress, branchUid, registerUid, cancellationToken)
            .ConfigureAwait(false);

        return new StockCountOutcome(
            StockCountVerdict.Applied, sheet.Uid, sheet.DocumentNumber, Guid.Empty, string.Empty, cleared);
    }
}
