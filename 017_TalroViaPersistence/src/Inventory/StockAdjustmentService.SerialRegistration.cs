/*
 * Registers a batch of serialised units as a single stock-increasing adjustment document. A
 * settled result already stored for the plan's client key is returned first. Otherwise the plan is
 * refused if it has no units, uses a reason not allowed for new documents, has no numbering
 * series, or names any unknown product. It then builds one single-unit movement and document line
 * per serial, plus one summed adjustment line per product, and commits them all together with an
 * optional audit step. A constraint failure during the commit comes back as a conflicted refusal
 * instead of an exception.
 */
using TalroVia.Application.Inventory;
using TalroVia.Application.Numbering;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;

namespace TalroVia.Persistence.Inventory;

public sealed partial class StockAdjustmentService
{
    /// <summary>
    /// Every exit returns a SerialIntakeWrite, and each refusal carries default document values
    /// with an empty unit list.
    /// </summary>
    private async Task<SerialIntakeWrite> RegisterSerialsCoreAsync(Guid actorUid, Guid? registerUid, SerialIntakePlan plan,
        CancellationToken cancellationToken)
    {
        var replay = Replay(plan.ClientKey);

        // A replay returns before any id is drawn or any row is built, and its units are read back
        // from the stored document rather than taken from this plan.
        if (replay is { } settled)
            return new SerialIntakeWrite(settled, UnitsOf(settled.DocumentUid), false);

        if (plan.Units.Count == 0)
            return new SerialIntakeWrite(
                new AdjustmentOutcome(AdjustmentVerdict.RefusedNoLines, default, string.Empty, 0, -1, false, null), [], false);

        if (!AdjustmentReasons.PermitsForNewDocument(plan.Reason))
            return new SerialIntakeWrite(
                new AdjustmentOutcome(AdjustmentVerdict.RefusedReason, default, string.Empty, 0, -1, false, null), [], false);

        var series = ResolveSeries();

        if (series is not (var definition, var reserved))
            return new SerialIntakeWrite(
                new AdjustmentOutcome(AdjustmentVerdict.RefusedNoNumberingSeries, default, string.Empty, 0, -1, false, null), [], false);

        // Duplicates collapse here, so each product is looked up and valued once however many
        // serials it has.
        var productUids = plan.Units.Select(static unit => unit.ProductUid).Distinct().ToArray();
        var catalogue = new Dictionary<Guid, StockedProduct>(productUids.Length);

        foreach (var productUid in productUids)
        {
            // One unknown product refuses the whole plan, before a document id is allocated.
            if (products.Find(productUid) is not { } product)
                return new SerialIntakeWrite(
                    new AdjustmentOutcome(AdjustmentVerdict.RefusedUnknownProduct, default, string.Empty, 0, -1, false, null), [], false);

            catalogue[productUid] = product;
        }

        var documentUid = ids.NewId();

        var magnitudes = new Dictionary<Guid, Money?>(productUids.Length);

        // A plan-wide ReceivedCost overrides valuation for every product, and ValuedCostOf is
        // consulted only when it is null, so a magnitude may itself still be null.
        foreach (var productUid in productUids)
            magnitudes[productUid] = plan.ReceivedCost
                ?? ValuedCostOf(productUid, plan.LocationUid, catalogue[productUid]);

        var movements = new List<StockMovementRequest>(plan.Units.Count);
        var lines = new List<DocumentLine>(plan.Units.Count);

        foreach (var unit in plan.Units)
        {
            var product = catalogue[unit.ProductUid];

            // The unit's own cost when it arrived with one, otherwise the valuation
            // magnitude fixed for its product above.
            var cost = unit.Cost ?? magnitudes[unit.ProductUid];

            movements.Add(new StockMovementRequest(
                ProductUid: unit.ProductUid,
                LocationUid: plan.LocationUid,
                Quantity: Quantity.FromDecimal(1m, product.BaseUnit),
                Direction: MovementDirection.Increase,
                Reason: plan.Reason,
                SourceType: StockSourceType.Adjustment,
                SourceUid: documentUid,
                UnitCost: cost,
                SerialUid: unit.Uid));

            // LineNo is 1-based and RequestLine is 0-based, both read before this Add. The
            // third unit gets line 3, which points at movements[2]. This pairing holds only while
            // each loop pass adds one movement and one line in the same order.
            lines.Add(new DocumentLine(
                Uid: ids.NewId(),
                LineNo: lines.Count + 1,
                RequestLine: lines.Count,
                ProductUid: unit.ProductUid,
                Delta: Quantity.FromDecimal(1m, product.BaseUnit),
                BatchUid: null,
                SerialUid: unit.Uid,
                UnitCost: cost));
        }

        var productLines = new List<AdjustmentLineRequest>(productUids.Length);

        foreach (var productUid in productUids)
        {
            var product = catalogue[productUid];
            // With three units of product A and one of product B, A gets a delta of 3 and B a
            // delta of 1 in its base unit.
            var count = plan.Units.Count(unit => unit.ProductUid == productUid);

            // These product lines carry no serial ids, so the per-serial detail reaches the commit
            // only through movements and lines.
            productLines.Add(new AdjustmentLineRequest(
                ProductUid: productUid,
                Delta: Quantity.FromDecimal(count, product.BaseUnit),
                BatchUid: null,
                SerialUids: null,
                ZeroOut: false));
        }

        var draft = new NewAdjustment(
            LocationUid: plan.LocationUid,
            Reason: plan.Reason,
            Note: plan.Note ?? string.Empty,
            Lines: productLines,
            ClientKey: plan.ClientKey);

        try
        {
            // The audit step is built only when the plan supplies AuditWithin and withinAudit is
            // set. It writes the entries for the committed document number, using the commit's
            // timestamps, on the commit's own connection, and adds no finalisation rows.
            var entriesOf = plan.AuditWithin;
            var appender = entriesOf is not null ? withinAudit : null;

            Func<DatastoreConnection, AdjustmentCommitted, IReadOnlyList<FinalisationRow>>? executorWithin =
                entriesOf is not null && appender is not null
                    ? (connection, committed) =>
                    {
                        foreach (var entry in entriesOf(committed.DocumentNumber))
                            appender.Append(connection, entry, committed.Instant.Timestamps);

                        return Array.Empty<FinalisationRow>();
                    }
                    : null;

            var outcome = await CommitAsync(
                    actorUid,
                    registerUid,
                    documentUid,
                    draft,
                    (definition, reserved),
                    movements,
                    lines,
                    plan,
                    executorWithin,
                    cancellationToken)
                .ConfigureAwait(false);

            // A replay detected inside CommitAsync reports the serials stored under the earlier
            // document instead of this plan's units.
            var uids = outcome.Replayed
                ? UnitsOf(outcome.DocumentUid)
                : [.. plan.Units.Select(each => each.Uid)];

            return new SerialIntakeWrite(outcome, uids, false);
        }
        catch (SqliteOperationException exception) when (exception.ResultCode == Constraint)
        {
            // A constraint violation becomes RefusedStockMoved with Conflicted set, unlike the
            // other refusals above, which leave it false.
            return new SerialIntakeWrite(
                new AdjustmentOutcome(AdjustmentVerdict.RefusedStockMoved, default, string.Empty, 0, -1, false, null), [], Conflicted: true);
        }
    }
}
