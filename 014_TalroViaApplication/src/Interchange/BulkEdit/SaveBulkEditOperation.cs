using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>
/// Save the bulk edit of a grid's changes as ONE press.
///
/// <para>Every refusal surfaces BEFORE a single thing is written — a wrong permission or an unfinished approval is never a half-applied edit. The refusals are named inside the outcome rather than flattened onto one message.</para>
///
/// <para>Write permission is per column: the column's edition feature, view grant and edit grant must all be held.</para>
///
/// <para>A column a price or a stock change writes is not also written as a plain change — that double write would be two contradicting instructions in one press.</para>
/// </summary>
[EditionFeature(Feature.BulkEdits)]
public sealed class SaveBulkEditOperation : GuardedOperation<SaveBulkEditRequest, SaveBulkEditOutcome>
{
    private readonly IBulkEditWriter writer;
    private readonly IStockedProductQuery products;
    private readonly IStockPositionQuery positions;
    private readonly ApprovalAttestation approvals;
    private readonly Currency currency;
    private readonly Func<Guid?> registerUid;

    /// <summary>Create an operation.</summary>
    public SaveBulkEditOperation(
        IBulkEditWriter writer,
        IStockedProductQuery products,
        IStockPositionQuery positions,
        ApprovalAttestation approvals,
        IAuditWriter audit,
        Currency currency,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(positions);
        ArgumentNullException.ThrowIfNull(approvals);

        this.writer = writer;
        this.products = products;
        this.positions = positions;
        this.approvals = approvals;
        this.currency = currency;
        this.registerUid = registerUid;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.ProductBulkEdit;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.BulkEdit;

    /// <inheritdoc />
    protected override async Task<SaveBulkEditOutcome> ExecuteAsync(
        UserActor actor,
        SaveBulkEditRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // A stock change that moves nothing is no change at all.
        var stock = request.StockChanges.Where(change => !change.Delta.IsZero).ToArray();

        // Nothing to commit is not an error — an empty press reads as nothing done rather than a failure.
        if (request.Changes.Count == 0 && stock.Length == 0)
        {
            return new SaveBulkEditOutcome(false, null, 0, 0, Array.Empty<string>(), null, Array.Empty<BulkEditRefusal>());
        }

        var refusals = new List<BulkEditRefusal>();
        foreach (var change in request.Changes)
        {
            if (ColumnRefusal(actor, change.Key.Column) is { } reason)
            {
                refusals.Add(new BulkEditRefusal(change.ProductUid, change.Key, reason));
            }
        }

        // A category told to be created is gated on the product edit permission, and a provisional value anywhere else names nothing that exists.
        var categories = NewCategoryRefusals(actor, request.Changes, refusals).ToArray();
        refusals.AddRange(categories);

        // Stock reason rules run on the nonzero changes only, so a zero delta can never draw a
        // refusal.
        var reasons = BulkEditStockReasonRules.Refusals(stock);

        var kinds = BulkEditKindRules.Refusals(request.Changes, stock);
        refusals.AddRange(kinds);
        // Kind refusals go in before reason refusals, so the reported list keeps that order for a
        // given request.
        refusals.AddRange(reasons);

        // The stock permission and approval check runs only once the reason and kind rules allow the write.
        if (reasons.Count == 0 && kinds.Count == 0)
        {
            refusals.AddRange(StockRefusals(actor, request, stock));
        }

        // Any refusal at all stops the whole press; the writer is reached only with an empty
        // refusal list.
        if (refusals.Count > 0)
        {
            return new SaveBulkEditOutcome(false, null, 0, 0, Array.Empty<string>(), null, refusals);
        }

        // The register is read at save time through the delegate, not when the operation is built.
        return await this.writer.SaveAsync(actor.UserUid, this.registerUid(), request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// What one bulk edit column refuses right now, or null when the actor may write it. An unwritable catalogue column (a derived column, one written as a price or a stock change) refuses as NotEditable.
    /// </summary>
    internal static BulkEditRefusalReason? ColumnRefusal(UserActor actor, BulkEditColumn column)
    {
        // Derived and excluded columns are not part of any grid, so a change naming one is refused whatever the actor holds — a press the grid cannot produce reads as not editable, not as a permission short.
        if (BulkEditColumns.IsDerived(column)
            || BulkEditColumns.IsWrittenAsPrice(column)
            || BulkEditColumns.IsWrittenAsStock(column)
            || column == BulkEditColumn.OnHand
            || !Enum.IsDefined(column))
        {
            return BulkEditRefusalReason.NotEditable;
        }

        // An edition that does not carry the column's feature refuses the same as a missing grant.
        if (!EditionFeatures.Has(BulkEditColumns.EditionFeature(column)))
        {
            return BulkEditRefusalReason.NotPermitted;
        }

        // Then the view and edit grants the column carries — both must be held.
        if (BulkEditColumns.ViewGrant(column) is { } view && !actor.Permissions.Has(view))
        {
            return BulkEditRefusalReason.NotPermitted;
        }

        return BulkEditColumns.EditGrant(column) is { } edit && !actor.Permissions.Has(edit)
            ? BulkEditRefusalReason.NotPermitted
            : null;
    }

    private static IEnumerable<BulkEditRefusal> NewCategoryRefusals(UserActor actor, IReadOnlyList<BulkEditChange> changes, IReadOnlyList<BulkEditRefusal> already)
    {
        foreach (var change in changes)
        {
            // A product the column refusal above already named is not asked about again — one problem reads as one refusal.
            if (!BulkEditNewCategories.HoldsProvisional(change.After) || already.Any(each => each.ProductUid == change.ProductUid && each.Key == change.Key))
            {
                continue;
            }

            // A provisional value belongs only to a pending category cell; anywhere else it names nothing that exists.
            if (change.Key.Column != BulkEditColumn.Category || !BulkEditNewCategories.IsPending(change.After))
            {
                yield return new BulkEditRefusal(change.ProductUid, change.Key, BulkEditRefusalReason.UnknownReference);
            }
            else if (!actor.Permissions.Has(Permissions.ProductEdit))
            {
                yield return new BulkEditRefusal(change.ProductUid, change.Key, BulkEditRefusalReason.NotPermitted);
            }
        }
    }

    /// <summary>One group of stock changes per reason, checked against the cashier's own approval limit the way a single adjustment is.</summary>
    private IEnumerable<BulkEditRefusal> StockRefusals(UserActor actor, SaveBulkEditRequest request, BulkEditStockChange[] stock)
    {
        if (stock.Length == 0)
        {
            yield break;
        }

        // Every stock refusal is reported on the OnHand key with no second part, whatever the
        // change's own batch.
        var column = new BulkEditColumnKey(BulkEditColumn.OnHand, null);
        // A missing view or edit grant on OnHand refuses every stock change in the request at
        // once, and no valuation runs.
        if (BulkEditColumns.ViewGrant(BulkEditColumn.OnHand) is { } view && !actor.Permissions.Has(view)
            || BulkEditColumns.EditGrant(BulkEditColumn.OnHand) is { } edit && !actor.Permissions.Has(edit))
        {
            foreach (var change in stock)
            {
                yield return new BulkEditRefusal(change.ProductUid, column, BulkEditRefusalReason.NotPermitted);
            }

            yield break;
        }

        // Permissions that carry no limits read as NotHeld, and each group is then held to that
        // limit.
        var limits = actor.Permissions as IPermissionLimits;
        var limit = limits?.LimitFor(Permissions.InventoryAdjust) ?? PermissionLimit.NotHeld;

        // One adjustment is one reason, so its value is one reason's lines; valuing one group per reason is exactly valuing the adjustment the document will carry.
        foreach (var group in stock.GroupBy(change => change.Reason))
        {
            // Only the request's ApprovedBy is passed as the approver, and a missing note becomes
            // an empty string.
            var adjustment = new NewAdjustment(
                request.LocationUid,
                group.Key,
                request.StockNote ?? string.Empty,
                [.. group.Select(change => new AdjustmentLineRequest(change.ProductUid, change.Delta, change.BatchUid, null, false))],
                request.ApprovedBy,
                null,
                null);

            // The value is in this operation's currency and priced from the product and position
            // queries at check time.
            var value = AdjustmentValuation.ValueScaledUnits(this.products, this.positions, adjustment, this.currency);
            // A reason that always needs a second person asks the approver for StockLoss; any
            // other reason asks for StockAdjustment, with the same value.
            var alwaysApproval = AdjustmentReasons.AlwaysNeedsSecondPerson(group.Key);

            // Big enough that only a second person may move it, and no approval given; or an approval given that does not hold for this group.
            var big = request.ApprovedBy is null && (alwaysApproval || !limit.Permits(value));
            // A given approval is checked even for a group within the cashier's own limit, so a
            // dishonoured approval refuses the group all the same.
            var unmet = request.ApprovedBy is { } approved
                && this.approvals.Check(actor, approved, alwaysApproval ? ApprovableOperation.StockLoss : ApprovableOperation.StockAdjustment, Permissions.ApproveStockAdjustment, value)
                    != ApprovalAttestationVerdict.Honoured;

            if (big || unmet)
            {
                // One group's refusal names only that group's products; other reasons' groups are
                // judged on their own.
                foreach (var change in group)
                {
                    yield return new BulkEditRefusal(change.ProductUid, column, BulkEditRefusalReason.ApprovalNeeded);
                }
            }
        }
    }
}
