using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Inventory;

/// <summary>
/// Replays inventory movements, in the order given, into the valuation of each product at each location and the
/// cost each movement contributes to cost of sales. The results are summed per day and product and compared
/// with the cost the device recorded.
///
/// A reversal is valued from the movement it corrects when that movement has already been folded. A reversal
/// whose original cannot be found is valued at the cost the device recorded for it and counted as unresolved.
/// </summary>
public static class CostFold
{
    /// <summary>
    /// Movements must arrive in ledger order, because a reversal finds its original only if that
    /// original was replayed earlier in this list. An original that comes later leaves the reversal
    /// unresolved or costed by fallback.
    /// </summary>
    public static CostFoldResult Run(IReadOnlyList<FoldMovement> movements, Currency currency, RoundingMode mode = default)
    {
        ArgumentNullException.ThrowIfNull(movements);

        // Stock is keyed by product and location, and day is not part of the key. The valuation
        // therefore carries over from one day to the next, while the lines start fresh each day.
        Dictionary<(Guid Product, Guid Location), StockValuation> valuations = new();
        Dictionary<(int Day, Guid Product, Guid Location), LineAccumulator> lines = new();
        Dictionary<Guid, Money> foldedEffects = new();
        Dictionary<Guid, Money> recordedEffects = new();
        List<CostFoldMovementEffect> effects = new();
        int unresolvedReversals = 0;

        foreach (FoldMovement movement in movements)
        {
            (Guid Product, Guid Location) stockKey = (movement.ProductUid, movement.LocationUid);
            if (!valuations.TryGetValue(stockKey, out StockValuation valuation))
            {
                valuation = StockValuation.Empty(movement.BaseUnit, currency);
            }

            (StockValuationChange change, bool resolved) = Replay(valuation, movement, foldedEffects, recordedEffects, currency, mode);
            valuations[stockKey] = change.Result;
            // Both effects are stored for every movement, including those that post no cost of
            // sales, so that any later reversal can find them. A repeated ledger uid overwrites
            // the earlier entry.
            foldedEffects[movement.StockLedgerUid] = change.CostEffect;
            recordedEffects[movement.StockLedgerUid] = movement.RecordedCostEffect;
            // Only the positive and negative reversal paths can return false, so this counts
            // reversals whose original was not found.
            if (!resolved)
            {
                unresolvedReversals++;
            }

            // Movements that post no cost of sales still change the valuation above, but they add
            // no effect and no line.
            if (movement.PostsCostOfSales)
            {
                effects.Add(new CostFoldMovementEffect(movement.StockLedgerUid, movement.BusinessDay, movement.ProductUid, movement.LocationUid, change.CostEffect, change.Basis));
                (int Day, Guid Product, Guid Location) lineKey = (movement.BusinessDay, movement.ProductUid, movement.LocationUid);
                if (!lines.TryGetValue(lineKey, out LineAccumulator line))
                {
                    line = LineAccumulator.Empty(movement.BaseUnit, currency);
                }

                lines[lineKey] = line.Add(movement, change);
            }
        }

        return Assemble(lines, effects, currency, unresolvedReversals);
    }

    /// <summary>
    /// Sums one day, product and location. Movements counts the movements that post cost of sales,
    /// and Uncosted counts those whose basis was Uncosted.
    /// </summary>
    private readonly record struct LineAccumulator(
        Quantity Quantity,
        Money Folded,
        Money Recorded,
        CostBasis Basis,
        int Movements,
        int Uncosted)
    {
        public static LineAccumulator Empty(Unit baseUnit, Currency currency) =>
            new(
                Quantity: Quantity.Zero(baseUnit),
                Folded: Money.Zero(currency),
                Recorded: Money.Zero(currency),
                Basis: CostBasis.Receipt,
                Movements: 0,
                Uncosted: 0);

        public LineAccumulator Add(FoldMovement movement, StockValuationChange change) =>
            new(
                Quantity: Quantity + change.QuantityDelta,
                Folded: Folded - change.CostEffect,
                Recorded: Recorded - movement.RecordedCostEffect,
                Basis: Worst(Basis, change.Basis),
                Movements: Movements + 1,
                Uncosted: Uncosted + (change.Basis == CostBasis.Uncosted ? 1 : 0));

        public CostFoldLine ToLine(int day, Guid product, Guid location) =>
            new(
                BusinessDay: day,
                ProductUid: product,
                LocationUid: location,
                Quantity: Quantity,
                FoldedCost: Folded,
                RecordedCost: Recorded,
                Delta: Folded - Recorded,
                Basis: Basis);

        /// <summary>
        /// The least precise basis a figure rests on. One unknown cost is enough to make the sum an estimate,
        /// and that has to survive into the day and the total rather than be averaged away.
        /// </summary>
        private static CostBasis Worst(CostBasis left, CostBasis right) => Rank(left) >= Rank(right) ? left : right;

        /// <summary>
        /// Receipt and SpecificUnit tie at 0, and any other value also ranks 0. On a tie, Worst
        /// keeps the left basis, which is the one already accumulated.
        /// </summary>
        private static int Rank(CostBasis basis)
        {
            return basis switch
            {
                CostBasis.Receipt => 0,
                CostBasis.SpecificUnit => 0,
                CostBasis.WeightedAverage => 1,
                CostBasis.Fallback => 2,
                CostBasis.Uncosted => 3,
                _ => 0,
            };
        }
    }

    /// <summary>Applies one movement and reports the cost it contributes and the basis it stood on.</summary>
    /// <remarks>
    /// The flag is false when the movement reverses another one whose effect could not be found, in which case
    /// the cost the device recorded is used instead.
    /// </remarks>
    private static (StockValuationChange, bool Resolved) Replay(
        StockValuation valuation,
        FoldMovement movement,
        Dictionary<Guid, Money> foldedEffects,
        Dictionary<Guid, Money> recordedEffects,
        Currency currency,
        RoundingMode mode)
    {
        if (movement.QuantityDelta.ScaledUnits > 0)
        {
            // A reversal takes back exactly the cost its original was folded at.
            if (movement.CorrectsUid is Guid overturned)
            {
                if (foldedEffects.TryGetValue(overturned, out Money taken))
                {
                    // The original's folded effect is negated, so the reversal puts back exactly
                    // what was taken out. For example, an original folded at -8.50 comes back in
                    // at 8.50.
                    return (valuation.ReceiveAtTotalCost(movement.QuantityDelta, -taken, mode), true);
                }

                // The reversal is still applied at the recorded cost, so the stock quantity stays
                // right while the value is only as good as the device's figure.
                return (valuation.ReceiveAtTotalCost(movement.QuantityDelta, movement.RecordedCostEffect, mode), false);
            }

            return (valuation.ReceiveAtTotalCost(movement.QuantityDelta, movement.RecordedCostEffect, mode), true);
        }

        if (movement.QuantityDelta.ScaledUnits < 0)
        {
            // A specifically identified unit leaves at the cost the device recorded for it.
            if (movement.Basis == CostBasis.SpecificUnit && movement.RecordedCostEffect.IsNegative)
            {
                return (valuation.IssueAtTotalCost(-movement.QuantityDelta, -movement.RecordedCostEffect, mode, CostBasis.SpecificUnit), true);
            }

            // A reversal that exactly mirrors a folded receipt takes back what that receipt was folded at; one
            // whose original is unknown leaves at the cost the device recorded for it.
            if (movement.CorrectsUid is Guid origin)
            {
                if (foldedEffects.TryGetValue(origin, out Money foldedEffect)
                    && recordedEffects.TryGetValue(origin, out Money recordedEffect))
                {
                    // The reversal is used only when its recorded effect is the exact negation of
                    // the original's recorded effect and the original was folded at a non-negative
                    // amount. Any other case falls through to the fallback unit cost, and it is
                    // reported as resolved.
                    if (movement.RecordedCostEffect.ScaledUnits == -recordedEffect.ScaledUnits
                        && !foldedEffect.IsNegative)
                    {
                        return (valuation.IssueAtTotalCost(-movement.QuantityDelta, foldedEffect, mode, CostBasis.Receipt), true);
                    }
                }
                else if (movement.RecordedCostEffect.IsNegative)
                {
                    return (valuation.IssueAtTotalCost(-movement.QuantityDelta, -movement.RecordedCostEffect, mode, CostBasis.Receipt), false);
                }
            }

            return (valuation.Issue(-movement.QuantityDelta, movement.FallbackUnitCost, mode), true);
        }

        // A zero quantity only revalues the stock by the recorded effect and contributes zero cost
        // of sales.
        StockValuation result = valuation.Apply(movement.QuantityDelta, movement.RecordedCostEffect);
        return (new StockValuationChange(result, movement.QuantityDelta, Money.Zero(currency), movement.RecordedCostEffect, CostBasis.Receipt), true);
    }

    private static CostFoldResult Assemble(
        Dictionary<(int Day, Guid Product, Guid Location), LineAccumulator> lines,
        IReadOnlyList<CostFoldMovementEffect> effects,
        Currency currency,
        int unresolvedReversals)
    {
        List<CostFoldLine> ordered = new();
        // Lines are sorted by day, then product, then location. GroupBy keeps this order, so the
        // days also come out in ascending order.
        foreach (KeyValuePair<(int Day, Guid Product, Guid Location), LineAccumulator> entry in lines.OrderBy(entry => entry.Key.Day).ThenBy(entry => entry.Key.Product).ThenBy(entry => entry.Key.Location))
        {
            (int day, Guid product, Guid location) = entry.Key;
            ordered.Add(entry.Value.ToLine(day, product, location));
        }

        List<CostFoldDay> days = new();
        Money gross = Money.Zero(currency);
        Money recorded = Money.Zero(currency);
        int uncosted = 0;
        foreach (IGrouping<int, CostFoldLine> group in ordered.GroupBy(line => line.BusinessDay))
        {
            Money foldedDay = Money.Zero(currency);
            Money recordedDay = Money.Zero(currency);
            int movementsDay = 0;
            int uncostedDay = 0;
            foreach (CostFoldLine line in group)
            {
                foldedDay += line.FoldedCost;
                recordedDay += line.RecordedCost;
                // The counts are not carried on CostFoldLine, so they are read back from the
                // accumulators under the same key.
                movementsDay += lines[(line.BusinessDay, line.ProductUid, line.LocationUid)].Movements;
                uncostedDay += lines[(line.BusinessDay, line.ProductUid, line.LocationUid)].Uncosted;
            }

            days.Add(new CostFoldDay(group.Key, foldedDay, recordedDay, foldedDay - recordedDay, movementsDay, uncostedDay));
            gross += foldedDay;
            recorded += recordedDay;
            uncosted += uncostedDay;
        }

        // The totals are the sums of the days, so the total variance equals the sum of the daily
        // variances.
        return new CostFoldResult(ordered, effects, days, gross, recorded, gross - recorded, uncosted, unresolvedReversals);
    }
}
