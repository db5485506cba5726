using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// What an adjustment's lines WOULD do, computed before any of it is written:
/// the verdict, the line that stopped the document (-1 when none did), and
/// every row the document would apply.
/// </summary>
public readonly record struct AdjustmentPlan(
    AdjustmentVerdict Verdict,
    int RefusedLine,
    IReadOnlyList<PlannedAdjustmentLine> Lines)
{
    /// <summary>Whether the whole document may be applied.</summary>
    public bool Resolved => Verdict is AdjustmentVerdict.Applied;

    /// <summary>
    /// A refused plan carries no rows, so nothing partial can be applied.
    /// </summary>
    internal static AdjustmentPlan Refuse(AdjustmentVerdict verdict, int line) =>
        new(verdict, line, Array.Empty<PlannedAdjustmentLine>());
}

/// <summary>
/// One line of an <see cref="AdjustmentPlan"/> — the quantity in BASE units,
/// plus whichever sub-ledger the line was resolved to.
/// </summary>
public readonly record struct PlannedAdjustmentLine(
    int RequestLine,
    Guid ProductUid,
    Quantity Delta,
    Guid? BatchUid,
    Guid? SerialUid);

/// <summary>
/// Resolves an adjustment's lines into the rows they will write: a named batch
/// for a batch line, a split across batches for a negative expiry line with no
/// batch named, and one row per named unit for a serial line.
/// </summary>
public sealed class AdjustmentLinePlanner
{
    private readonly IStockedProductQuery products;
    private readonly IBatchStore batches;
    private readonly IBatchPositionQuery batchPositions;
    private readonly ISerialStore serials;

    public AdjustmentLinePlanner(
        IStockedProductQuery products, IBatchStore batches, IBatchPositionQuery batchPositions,
        ISerialStore serials)
    {
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(batches);
        ArgumentNullException.ThrowIfNull(batchPositions);
        ArgumentNullException.ThrowIfNull(serials);
        this.products = products;
        this.batches = batches;
        this.batchPositions = batchPositions;
        this.serials = serials;
    }

    /// <summary>What the document WOULD do, plus — where the document cannot be
    /// resolved at all — the verdict and the line that stopped it.</summary>
    public AdjustmentPlan Plan(NewAdjustment request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // On a recount, lines without a named batch post a batchless row even for tracked
        // products.
        bool bagOpening = request.Reason is MovementReason.CountAdjustment;

        var planned = new List<PlannedAdjustmentLine>(request.Lines.Count);
        // Running balance per batch across all lines of this document, so each line sees what
        // earlier lines took.
        var remaining = new Dictionary<Guid, Quantity>();
        var namedUnits = new HashSet<Guid>();
        for (int index = 0; index < request.Lines.Count; index++)
        {
            AdjustmentLineRequest line = request.Lines[index];
            if (products.Find(line.ProductUid) is not StockedProduct product)
                return AdjustmentPlan.Refuse(AdjustmentVerdict.RefusedUnknownProduct, index);

            // Services post no inventory and a zero quantity is nothing — no row in
            // either case.
            if (product.Type is ProductType.Service or ProductType.NonStocked || line.Delta.IsZero)
                continue;

            // All checks and rows work in base units, so a line entered in a larger unit is
            // compared against batch positions correctly.
            Quantity delta = line.Delta.ToBase();
            IReadOnlyList<Guid> units = line.SerialUids ?? [];
            bool itemized = product.SerialCaptureMode is not SerialCaptureMode.Off;
            bool batchTracked = product.BatchTracked || product.ExpiryTracked;

            // Naming serial units on a product that captures none refuses the whole document.
            if (units.Count > 0 && !itemized)
                return AdjustmentPlan.Refuse(AdjustmentVerdict.RefusedSerialNotInStockHere, index);

            if (itemized)
            {
                AdjustmentVerdict verdict = PlanSerialLine(
                    request, index, line, product, delta, units, namedUnits, remaining, planned);
                if (verdict is not AdjustmentVerdict.Applied)
                    return AdjustmentPlan.Refuse(verdict, index);
                continue;
            }

            if (line.BatchUid is Guid uid)
            {
                AdjustmentVerdict verdict = TakeFrom(
                    request.LocationUid, line.ProductUid, uid, product, delta, remaining);
                if (verdict is not AdjustmentVerdict.Applied)
                    return AdjustmentPlan.Refuse(verdict, index);
                planned.Add(new PlannedAdjustmentLine(
                    index, line.ProductUid, delta, uid, SerialUid: null));
            }
            // An untracked product, or any product on a recount, takes a row with
            // no batch.
            else if (!batchTracked || bagOpening)
                planned.Add(new PlannedAdjustmentLine(
                    index, line.ProductUid, delta, BatchUid: null, SerialUid: null));
            // A batch-tracked product needs a named batch; an expiry-tracked one
            // may only leave it out when taking stock away.
            else if (product.BatchTracked || !delta.IsNegative)
                return AdjustmentPlan.Refuse(AdjustmentVerdict.RefusedBatchShort, index);
            // A negative expiry line with no batch named splits across batches.
            else if (!SplitEarliestExpiryFirst(
                         request.LocationUid, index, line.ProductUid, product, delta, remaining, planned))
                return AdjustmentPlan.Refuse(AdjustmentVerdict.RefusedBatchShort, index);
        }
        // Any refusal above returns at once with no rows, so a plan either holds every row or
        // none.
        return new AdjustmentPlan(AdjustmentVerdict.Applied, RefusedLine: -1, planned);
    }

    // MARK: Serial lines

    /// <summary>
    /// A serial line only takes units out, names each unit once and exactly as
    /// many units as its quantity; every unit must be available at the location
    /// and becomes its own row of one base unit.
    /// </summary>
    private AdjustmentVerdict PlanSerialLine(
        NewAdjustment request, int index, AdjustmentLineRequest line, StockedProduct product,
        Quantity delta, IReadOnlyList<Guid> units,
        HashSet<Guid> namedUnits, Dictionary<Guid, Quantity> remaining,
        List<PlannedAdjustmentLine> planned)
    {
        if (!delta.IsNegative)
            return AdjustmentVerdict.RefusedSerialIncrease;

        Quantity unitStep = Quantity.FromDecimal(1m, product.BaseUnit);
        // The unit count must equal the base quantity taken out: a delta of -3 base units needs
        // exactly three distinct units, and a fractional delta such as -2.5 matches no count and
        // is refused.
        if (units.Count == 0 || units.Distinct().Count() != units.Count || -delta.ToDecimal() != units.Count)
            return AdjustmentVerdict.RefusedSerialRequired;

        {
            Guid? batchUid = line.BatchUid;
            // On a batch- or expiry-tracked product the units come out of a batch:
            // the named one, or else the first one that still holds enough.
            if (product.BatchTracked || product.ExpiryTracked)
            {
                if (batchUid is Guid existing)
                {
                    AdjustmentVerdict verdict = TakeFrom(
                        request.LocationUid, line.ProductUid, existing, product, delta, remaining);
                    if (verdict is not AdjustmentVerdict.Applied)
                        return verdict;
                }
                else
                {
                    if (product.BatchTracked)
                        return AdjustmentVerdict.RefusedBatchShort;
                    // A batch qualifies only if it alone still covers the whole line; stock is
                    // never split across batches for serial units.
                    BatchStock? fallback = batchPositions.AtLocation(
                            line.ProductUid, request.LocationUid, product.BaseUnit)
                        .Where(each => Held(each.BatchUid, each.Quantity, remaining) >= -delta)
                        .Select(each => (BatchStock?)each)
                        .FirstOrDefault();
                    if (fallback is not BatchStock batch)
                        return AdjustmentVerdict.RefusedBatchShort;
                    batchUid = batch.BatchUid;
                    // The fallback batch is charged the whole line at once, so later lines in the
                    // same document see the reduced amount rather than the stored position.
                    remaining[batch.BatchUid] = Held(batch.BatchUid, batch.Quantity, remaining) + delta;
                }
            }

            foreach (Guid unit in units)
            {
                // namedUnits spans the whole document, so a unit named twice on one line or on two
                // lines is refused here.
                if (!namedUnits.Add(unit))
                    return AdjustmentVerdict.RefusedSerialNotInStockHere; // the same unit named on two lines
                Serial? stock = serials.Find(unit);
                if (stock is null || stock.ProductUid != line.ProductUid
                    || stock.State is not (SerialState.InStock or SerialState.ToCheck)
                    || stock.LocationUid != request.LocationUid)
                    return AdjustmentVerdict.RefusedSerialNotInStockHere;
                // Each unit becomes its own row of minus one base unit, carrying the batch it came
                // out of, or none when the product is not batch- or expiry-tracked.
                planned.Add(new PlannedAdjustmentLine(
                    index, line.ProductUid, -unitStep, batchUid, unit));
            }
        }
        return AdjustmentVerdict.Applied;
    }

    // MARK: Batch lines

    /// <summary>
    /// Takes a line's quantity from a named batch of the line's product,
    /// refusing an unknown batch or one that would fall below zero.
    /// </summary>
    private AdjustmentVerdict TakeFrom(
        Guid locationUid, Guid productUid, Guid batchUid, StockedProduct product, Quantity delta,
        Dictionary<Guid, Quantity> remaining)
    {
        Batch? batch = batches.Find(batchUid);
        if (batch is null || batch.ProductUid != productUid)
            return AdjustmentVerdict.RefusedUnknownBatch;
        // A batch already drawn on by an earlier line is checked against what that line left, not
        // against the stored position, so two lines cannot both spend the same stock.
        Quantity held = remaining.TryGetValue(batchUid, out Quantity planned)
            ? planned
            : batchPositions.At(batchUid, locationUid, product.BaseUnit);
        Quantity after = held + delta;
        // A positive delta always passes here; only a take that would go below zero is refused.
        if (after.IsNegative)
            return AdjustmentVerdict.RefusedBatchShort;
        // Recorded only on success, so a refused line leaves the running balance as it was.
        remaining[batchUid] = after;
        return AdjustmentVerdict.Applied;
    }

    /// <summary>
    /// One line becomes one row per batch it crosses, in the order the batch
    /// positions are listed.
    /// </summary>
    private bool SplitEarliestExpiryFirst(
        Guid locationUid, int index, Guid productUid, StockedProduct product, Quantity delta,
        Dictionary<Guid, Quantity> remaining, List<PlannedAdjustmentLine> planned)
    {
        IReadOnlyList<BatchStock> bands = batchPositions.AtLocation(productUid, locationUid, product.BaseUnit);
        Quantity missing = -delta;
        var parts = new List<PlannedAdjustmentLine>();
        foreach (BatchStock band in bands)
        {
            if (missing.IsZero)
                break;
            Quantity held = Held(band.BatchUid, band.Quantity, remaining);
            // A batch already at or below zero, on disk or after earlier lines, gives nothing and
            // is skipped.
            if (held.IsNegative || held.IsZero)
                continue;
            // Take the smaller of what the batch holds and what is still missing: with -7 wanted
            // and batches of 4 and 5, the rows are -4 and -3, leaving 2 in the second batch.
            Quantity take = held < missing ? held : missing;
            parts.Add(new PlannedAdjustmentLine(
                index, productUid, -take, band.BatchUid, SerialUid: null));
            remaining[band.BatchUid] = held - take;
            missing -= take;
        }
        // Too little stock across all batches refuses the line; the collected rows are dropped,
        // though remaining has already been lowered for them.
        if (!missing.IsZero)
            return false;
        planned.AddRange(parts);
        return true;
    }

    private static Quantity Held(Guid batchUid, Quantity onDisk, Dictionary<Guid, Quantity> remaining) =>
        remaining.TryGetValue(batchUid, out Quantity planned) ? planned : onDisk;
}
