using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Inventory;

/// <summary>
/// One product's stock position at one location: the quantity on hand in the product's base unit and
/// the value it is carried at. The average unit cost is the value over the quantity, so every receipt
/// and issue moves the position by weighted average. A <c>default</c> position names no unit and is
/// not <see cref="IsSpecified"/>.
/// </summary>
/// <param name="TotalQuantity">The quantity on hand, in the base unit; negative after an oversell.</param>
/// <param name="TotalValue">The value the quantity on hand is carried at.</param>
public readonly record struct StockValuation(Quantity TotalQuantity, Money TotalValue)
{
    /// <summary>Whether the position names a unit; a <c>default</c> position does not.</summary>
    public bool IsSpecified => TotalQuantity.IsSpecified;

    /// <summary>
    /// The value of one base unit on hand; <see langword="null"/> when nothing is on hand, since a
    /// zero or negative quantity has no average.
    /// </summary>
    public Money? AverageUnitCost => IsSpecified && TotalQuantity.ScaledUnits > 0
        ? TotalValue.Divide(TotalQuantity.ToBase().ToDecimal(), RoundingMode.HalfAwayFromZero)
        : null;

    /// <summary>An empty position: nothing on hand, carried at zero.</summary>
    public static StockValuation Empty(Unit baseUnit, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(baseUnit);
        return new StockValuation(Quantity.Zero(baseUnit), Money.Zero(currency));
    }

    /// <summary>A position as the datastore keeps it: value at the money scale, quantity at the quantity scale.</summary>
    public static StockValuation FromStored(long totalValueScaled, long totalQuantityScaled, Unit baseUnit, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(baseUnit);
        return new StockValuation(
            Quantity.FromScaledUnits(totalQuantityScaled, baseUnit),
            Money.FromScaledUnits(totalValueScaled, currency));
    }

    /// <summary>
    /// Stock received at <paramref name="unitCost"/> for each unit of <paramref name="quantity"/>'s own
    /// unit; the total is rounded to the money scale by <paramref name="mode"/>.
    /// </summary>
    public StockValuationChange Receive(Quantity quantity, Money unitCost, RoundingMode mode = default) =>
        ReceiveAtTotalCost(quantity, unitCost.Multiply(quantity.ToDecimal(), mode), mode);

    /// <summary>
    /// Stock received at <paramref name="totalCost"/> for the whole <paramref name="quantity"/>: both are
    /// added to the position as they are, so a written total is never re-derived from a unit cost.
    /// </summary>
    public StockValuationChange ReceiveAtTotalCost(Quantity quantity, Money totalCost, RoundingMode mode = default)
    {
        Quantity delta = quantity.ToBase();
        return new StockValuationChange(Apply(delta, totalCost), delta, totalCost, totalCost, CostBasis.Receipt);
    }

    /// <summary>
    /// Stock issued at the position's weighted average. Issuing everything on hand takes the whole value,
    /// so no residue is left behind. What goes beyond the quantity on hand is costed at
    /// <paramref name="fallbackUnitCost"/> (per base unit) when there is one, else at the average held;
    /// with neither, the issue is uncosted and takes no value.
    /// </summary>
    /// <param name="quantity">The quantity leaving, as a positive figure.</param>
    /// <param name="fallbackUnitCost">The unit cost for a quantity the position cannot cover.</param>
    /// <param name="mode">How a proportional value is brought to the money scale.</param>
    public StockValuationChange Issue(Quantity quantity, Money? fallbackUnitCost, RoundingMode mode = default)
    {
        Quantity issued = quantity.ToBase();
        long wanted = issued.ScaledUnits;
        long held = TotalQuantity.ScaledUnits;
        Money value;
        CostBasis basis;
        if (held > 0 && wanted <= held)
        {
            value = wanted == held
                ? TotalValue
                : TotalValue.Multiply((decimal)wanted / held, mode);
            basis = CostBasis.WeightedAverage;
        }
        else
        {
            // The part on hand leaves with all the value it carries; the rest needs a unit cost.
            long covered = held > 0 ? held : 0;
            Money onHand = held > 0 ? TotalValue : Money.Zero(TotalValue.Currency);
            decimal excess = (wanted - covered) / Quantity.ScaleFactor;
            if (fallbackUnitCost is { } fallback)
            {
                value = onHand + fallback.Multiply(excess, mode);
                basis = CostBasis.Fallback;
            }
            else if (AverageUnitCost is { } average)
            {
                value = onHand + average.Multiply(excess, mode);
                basis = CostBasis.WeightedAverage;
            }
            else
            {
                value = onHand;
                basis = CostBasis.Uncosted;
            }
        }

        return IssueAtTotalCost(issued, value, mode, basis);
    }

    /// <summary>
    /// Stock issued at a known <paramref name="totalCost"/> for the whole <paramref name="quantity"/>
    /// (a positive figure), standing on <paramref name="basis"/>.
    /// </summary>
    public StockValuationChange IssueAtTotalCost(Quantity quantity, Money totalCost, RoundingMode mode, CostBasis basis)
    {
        Quantity delta = -quantity.ToBase();
        Money effect = -totalCost;
        return new StockValuationChange(Apply(delta, effect), delta, effect, effect, basis);
    }

    /// <summary>
    /// The position moved by a signed <paramref name="quantityDelta"/> and a signed
    /// <paramref name="valueDelta"/>, exactly as given: a ledger row's own effect.
    /// </summary>
    public StockValuation Apply(Quantity quantityDelta, Money valueDelta) =>
        new(TotalQuantity + quantityDelta.ToBase(), TotalValue + valueDelta);
}
