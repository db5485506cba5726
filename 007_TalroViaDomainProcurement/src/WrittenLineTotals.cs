using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Procurement;

/// <summary>
/// A supplier bill often carries its own per-line cost and total, and something downstream has to decide which of the
/// figures to trust. The written total is the document, so it wins and the unit cost is reconciled to it rather than the
/// other way round - otherwise a one-cent rounding in the bill would move the unit cost and the landed cost with it.
///
/// A written total the quantity cannot explain is refused.
/// </summary>
public enum WrittenTotalFault
{
    None,
    Negative,
    TotalWithoutQuantity,
    DisagreesWithUnitCost,
}

public static class WrittenLineTotals
{
    public static WrittenTotalFault Check(Money? written, Money unitCost, Quantity quantity)
    {
        if (written is not { } total)
        {
            return WrittenTotalFault.None;
        }

        if (total.IsNegative)
        {
            return WrittenTotalFault.Negative;
        }

        // An unspecified quantity is treated as zero units.
        var units = quantity.IsSpecified ? quantity.ToBase().ToDecimal() : 0m;
        if (units <= 0)
        {
            // With no units, only a zero total is accepted; any other total has nothing to divide
            // over.
            return total.IsZero ? WrittenTotalFault.None : WrittenTotalFault.TotalWithoutQuantity;
        }

        // Compared in scaled units: e.g. unit cost 1.33 over 3 units expects 399 against a written
        // 4.00, a gap of 1 within the 1.5 allowed.
        var expected = unitCost.ScaledUnits * units;
        var scaled = total.ScaledUnits;

        // The unit cost is itself rounded once, so the product is only as exact as that rounding times the quantity.
        var tolerance = units / 2m;

        if (Math.Abs(scaled - expected) > tolerance)
        {
            return WrittenTotalFault.DisagreesWithUnitCost;
        }

        return WrittenTotalFault.None;
    }

    /// <summary>
    /// The unit cost a written total implies.
    /// </summary>
    public static Money DerivedUnitCost(Money total, Quantity quantity)
    {
        var units = quantity.IsSpecified ? quantity.ToBase().ToDecimal() : 0m;
        // With no units the total itself is returned rather than dividing by zero.
        return units <= 0 ? total : total.Divide(units);
    }
}
