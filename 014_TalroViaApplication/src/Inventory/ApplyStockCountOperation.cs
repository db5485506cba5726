using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

// A count becomes stock through ONE adjustment. For a counted line the agreed
// quantity is corrected by the MOVEMENT between the snapshot and that line's own
// count, so a sale between count and apply is not reversed by an entry that
// nobody counted.

/// <summary>
/// What the count entry posted as, and the adjustment it posted through.
/// </summary>
[EditionFeature(Feature.StockCounts)]
public sealed class ApplyStockCountOperation
    : GuardedOperation<ApplyStockCount, StockCountOutcome>
{
    /// <summary>
    /// How often the apply is tried while the adjustment is refused for insufficient
    /// stock, because the level may move between the validation of the change and its
    /// posting.
    /// </summary>
    private const int MaximumAttempts = 3;

    private readonly IStockCountStore counts;
    private readonly ICountApplyWriter closer;
    private readonly ApprovalAttestation approvals;
    private readonly IStockLedgerQuery ledger;
    private readonly IStockedProductQuery products;
    private readonly IAuditWriter audit;
    private readonly TalroVia.Core.Monetary.Currency currency;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    /// <param name="closer">
    /// Omitted, it falls back to <see cref="SeparateCountApply"/> over the adjustment
    /// writer.
    /// </param>
    public ApplyStockCountOperation(
        IStockCountStore counts,
        IAdjustmentWriter adjustments,
        ApprovalAttestation approvals,
        IStockLedgerQuery ledger,
        IStockedProductQuery products,
        IAuditWriter audit,
        TalroVia.Core.Monetary.Currency currency,
        Guid branchUid,
        Guid? registerUid,
        ICountApplyWriter? closer = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(counts);
        ArgumentNullException.ThrowIfNull(adjustments);
        ArgumentNullException.ThrowIfNull(approvals);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(audit);

        this.counts = counts;
        // Without a closer it falls back to a SeparateCountApply over the adjustment writer. In
        // that case the adjustment and the closing of the sheet are written separately.
        this.closer = closer ?? new SeparateCountApply(adjustments);
        this.approvals = approvals;
        this.ledger = ledger;
        this.products = products;
        this.audit = audit;
        this.currency = currency;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    protected override PermissionKey RequiredPermission
        => Permissions.InventoryCountApply;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockCount;

    /// <summary>
    /// The magnitude gate, evaluated BEFORE the handler. Nothing is gated here when an
    /// approver is named, because the handler checks that attestation itself; otherwise
    /// it is the value the count would move.
    /// </summary>
    protected override long? RequestedScaledUnits(ApplyStockCount request)
        => request.ApprovedBy is { } ? null : ValueOf(request);

    /// <summary>
    /// The VALUE this apply would move, or <c>null</c> when the count is not there.
    /// Taken on the count with the apply's own choice about uncounted lines, so the gate
    /// weighs the count that will be APPLIED, not the one that was RECORDED.
    /// </summary>
    private long? ValueOf(ApplyStockCount request)
    {
        // The count is read again here, apart from the read in ExecuteAsync. The gate and the
        // handler therefore each see the sheet as it stood at their own read.
        var sheet = counts.Find(request.CountUid);

        return sheet is null
            ? null
            : Math.Abs(Chosen(sheet, request).NetValue(currency).ScaledUnits);
    }

    /// <summary>
    /// The count with the apply's own choice applied. THE function, so the count the GATE
    /// measures and the count the handler applies can never be two different counts.
    /// </summary>
    private static StockCount Chosen(StockCount sheet, ApplyStockCount request)
        => request.UncountedToZero is { } requested
            ? sheet with { UncountedToZero = requested }
            : sheet;

    /// <summary>
    /// The movement on a line's product under a location, between the snapshot and the
    /// moment this line was counted, in BASE units. This is the whole of what corrects
    /// the agreed quantity, and it is Zero when nothing has moved.
    /// </summary>
    /// <param name="line">
    /// The line BEING FILLED. Its own count is the moment bounding the window, and its
    /// snapshot is the one taken at the row level.
    /// </param>
    private Quantity MovementUnder(StockCountLine line, Guid locationUid)
    {
        // An uncounted line gives Zero in its expected unit, not in the base unit.
        if (line.CountedAt is not { } countedAt)
        {
            // A line that was never counted has no window, so no movement, in the
            // line's OWN unit.
            return Quantity.Zero(line.Expected.Unit);
        }
        // Movement is asked for in the product's current base unit. If the product is no longer
        // found, the snapshot's unit is used instead.
        var baseUnit = products.Find(line.ProductUid)?.BaseUnit;

        // A product that has left the catalogue since the count was taken. The unit
        // carried on the SNAPSHOT stands in for its base unit.
        if (baseUnit is null)
        {
            baseUnit = line.Expected.Unit;
        }

        return ledger.MovementBetween(
            line.ProductUid, locationUid, line.BatchUid, line.SnapshotAt, countedAt, baseUnit);
    }

    protected override async Task<StockCountOutcome> ExecuteAsync(
        UserActor actor, ApplyStockCount request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        var uid = request.CountUid;
        // A missing or closed sheet is refused before any approval check, ledger query or write.
        // Nothing changes on these paths.
        var sheet = counts.Find(uid);

        if (sheet is null)
        {
            return StockCountOutcome.Refused(StockCountVerdict.UnknownCount, uid);
        }

        if (!sheet.IsOpen)
        {
            return StockCountOutcome.Refused(StockCountVerdict.NotOpen, uid);
        }

        // The choice is resolved ONCE, and the SHEET below is the one it is applied to.
        // It is also what is recorded on the closed sheet.
        var sheetBeingApplied = Chosen(sheet, request);

        // The need to approve is decided on the SIZE of what is about to be applied,
        // which is known before anything is written, so a refusal leaves the sheet in
        // exactly the status the caller had it in.
        if (request.ApprovedBy is { } approver)
        {
            // The amount checked is the absolute net value, so a large loss and a large gain need
            // the same approval. For example, a net of -12000 scaled units is checked as 12000.
            var verdict = approvals.Check(
                actor,
                approver,
                ApprovableOperation.StockAdjustment,
                Permissions.ApproveStockCount,
                Math.Abs(sheetBeingApplied.NetValue(currency).ScaledUnits));

            if (verdict is not ApprovalAttestationVerdict.Honoured)
            {
                return StockCountOutcome.Refused(StockCountVerdict.ApproverNotEntitled, uid);
            }
        }

        // The counted quantities as entered, with what moved on the product in every
        // counted line under the count's place netted off, so the quantity AGREED is
        // what was there at the counting, not what is there a day later.
        var lines = new List<AdjustmentLineRequest>(sheetBeingApplied.Sheet.Count);

        // Which product each posted line is FOR, in posting order, so a refused change
        // is named by PRODUCT rather than by its index alone.
        var productOfLine = new List<string>(sheetBeingApplied.Sheet.Count);

        foreach (var line in sheetBeingApplied.Sheet)
        {
            // An uncounted line is a reading that was never taken. It posts only when
            // the count decided to zero such lines, and then the difference is taken
            // from the snapshot.
            if (line.Counted is not { } counted)
            {
                // A zero expected quantity would post a zero change, so such lines are skipped
                // even when uncounted lines are zeroed. The final flag marks the line as an
                // uncounted one.
                if (sheetBeingApplied.UncountedToZero && !line.Expected.IsZero)
                {
                    lines.Add(new AdjustmentLineRequest(line.ProductUid, line.DifferenceFor(true), line.BatchUid, null, true));
                    productOfLine.Add(line.ProductName);
                }

                continue;
            }

            // The movement is measured under the sheet's location and only up to this line's own
            // CountedAt. A line counted early is corrected by less movement than one counted late.
            var movement = MovementUnder(line, sheetBeingApplied.LocationUid);
            var delta = line.AppliedDeltaFor(sheetBeingApplied.UncountedToZero, movement);

            // Zero for every line the count settled without a change.
            if (!delta.IsZero)
            {
                lines.Add(new AdjustmentLineRequest(line.ProductUid, delta, line.BatchUid, null, false, line.UnitCost));
                productOfLine.Add(line.ProductName);
            }
        }

        // Counted lines that all came out at zero change, and uncounted lines that were not
        // zeroed, leave nothing to post. The sheet then stays open and no adjustment is written.
        if (lines.Count == 0)
        {
            return StockCountOutcome.Refused(StockCountVerdict.NoDifferences, uid);
        }

        // The count's own uid is the adjustment's idempotency key.
        var newPosting = new NewAdjustment(
            sheetBeingApplied.LocationUid,
            MovementReason.CountAdjustment,
            sheetBeingApplied.DocumentNumber,
            lines,
            request.ApprovedBy,
            ClientKey: request.CountUid);

        // When the closer can do it, the adjustment and the closing of the sheet are
        // written together. Otherwise the adjustment's own idempotency is what keeps a
        // repeat down to one.
        var statusBefore = sheet.Status;
        // The closure carries the audit rows as a callback, so a closer that closes the sheet in
        // the same write can also record them. When it does, it reports Audited and the rows are
        // not written again below.
        var closure = new CountClosure(
            request.CountUid,
            request.ApprovedBy,
            sheetBeingApplied.UncountedToZero,
            counts,
            outcome => AuditRows(actor, newPosting, outcome, sheetBeingApplied, statusBefore));

        // MaximumAttempts is above zero, so the loop always runs at least once and this default is
        // always replaced before it is read.
        var attempt = default(CountApplyOutcome);

        // Only an InsufficientStock refusal is tried again, and at most MaximumAttempts times. Any
        // other verdict, including a success, ends the loop on the first pass. After three
        // refusals the last outcome is reported as a refused line.
        for (var attempts = 0; attempts < MaximumAttempts; attempts++)
        {
            attempt = await closer.ApplyCountAsync(
                actor.UserUid, registerUid, newPosting, closure, cancellationToken)
                .ConfigureAwait(false);

            if (attempt.Adjustment.Verdict is not AdjustmentVerdict.RefusedStockShort)
            {
                break;
            }
        }

        var outcome = attempt.Adjustment;

        // The change did not post; it is reported as the count no longer being open.
        if (outcome.Verdict is AdjustmentVerdict.RefusedCountNotOpen)
        {
            return StockCountOutcome.Refused(StockCountVerdict.NotOpen, uid);
        }

        if (!outcome.Applied)
        {
            // NAME THE PRODUCT THAT REFUSED, not the ordinal.
            var name = outcome.RefusedLine >= 0 && outcome.RefusedLine < productOfLine.Count
                ? productOfLine[outcome.RefusedLine]
                : string.Empty;

            return StockCountOutcome.Refused(StockCountVerdict.RefusedByAdjustment, uid, outcome.Verdict, name);
        }

        // MarkApplied runs only after the adjustment has been applied, so a refused or lapsed
        // posting never closes the sheet.
        if (!attempt.SheetClosed)
        {
            // The closer did not close the sheet itself.
            counts.MarkApplied(request.CountUid, outcome.DocumentUid, request.ApprovedBy, sheetBeingApplied.UncountedToZero);
        }

        // Closing the sheet is an operator act and is recorded as one, linked to the change.
        if (!attempt.Audited)
        {
            foreach (var row in AuditRows(actor, newPosting, outcome, sheetBeingApplied, statusBefore))
            {
                // A replayed change already has its own posted row.
                if (row.Action == AuditAction.StockAdjusted && outcome.Replayed)
                {
                    continue;
                }

                await audit.WriteAsync(row, cancellationToken).ConfigureAwait(false);
            }
        }

        return new StockCountOutcome(
            StockCountVerdict.Applied,
            uid,
            sheetBeingApplied.DocumentNumber,
            outcome.DocumentUid,
            outcome.DocumentNumber,
            outcome.MovedLines);
    }

    /// <summary>
    /// The rows the apply writes: the adjustment's own row and the count's. The count's
    /// row records the net value as well (<see cref="StockCount.NetValue"/>).
    /// </summary>
    private List<AuditEvent> AuditRows(
        UserActor actor,
        NewAdjustment posting,
        AdjustmentOutcome adjustment,
        StockCount sheet,
        StockCountStatus statusBefore)
    {
        return
        [
            CreateAdjustmentOperation.AdjustedEvent(
                actor, posting, adjustment, branchUid, registerUid),

            new AuditEvent
            {
                Action = AuditAction.StockCountApplied,
                EntityType = AuditEntityType.StockCount,
                EntityUid = sheet.Uid,
                ActorUid = actor.UserUid,
                ApproverUid = posting.ApprovedBy,
                BranchUid = branchUid,
                RegisterUid = registerUid,
                BeforeValue = AuditValue.FromText(FormattableString.Invariant($"{sheet.DocumentNumber} status={(int)statusBefore}")),
                AfterValue = AuditValue.FromText(FormattableString.Invariant(
                    $"{sheet.DocumentNumber} -> {adjustment.DocumentNumber} lines={adjustment.MovedLines} uncounted_to_zero={sheet.UncountedToZero} net_e4={sheet.NetValue(currency).ScaledUnits}"))
            }
        ];
    }
}
