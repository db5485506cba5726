using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Sales;

/// <summary>Scales a line's figures down to a fraction of its sale.</summary>
public static class ReturnProportion
{
    /// <summary>
    /// Each item's amount exactly as billed — the unit price stated on the receipt
    /// times the quantity returned, rounded half away from zero to money. Recomputing it from
    /// the item price later pairs a receipt's amount with an item price that may have moved
    /// since the sale, or is missing altogether.
    /// </summary>
    public static Money OfStatedPrice(Quantity quantity, Money unitPrice)
    {
        // Both the price and the quantity are multiplied in their scaled form, so one rounding
        // happens at the end, not one per unit.
        var scaled = quantity.ScaledUnits;
        if (scaled <= 0)
        {
            // Same guard as Of: a return of nothing is refused rather than priced.
            throw new ArgumentOutOfRangeException(nameof(quantity), scaled,
                "A return of nothing is not a return.");
        }

        return Money.FromScaledUnits(Multiply(unitPrice.ScaledUnits, scaled), unitPrice.Currency);
    }

    /// <summary>
    /// What `units` out of the line's sold quantity is worth, as seen by a return
    /// that already gave `returnedBefore` back.
    ///
    /// Proportional shares are taken off the *cumulative* fraction through every return against
    /// the line rather than each one on its own — taken independently they can come to one
    /// money unit over the whole. The tax is divided from what was charged, not
    /// from the discounted goods.
    ///
    /// A return is not capped at the sold quantity — only at what is left of it once
    /// what came back before is taken out.
    /// </summary>
    public static (Money Discount, Money Tax, Money Net, Money Gross) Of(
        Quantity soldQuantity,
        Quantity alreadyReturned,
        Quantity returningQuantity,
        Money soldNet,
        Money soldDiscount,
        Money soldTax)
    {
        // Every check and share below works in scaled units, so fractional quantities divide
        // exactly like whole ones.
        var sold = soldQuantity.ScaledUnits;
        var before = alreadyReturned.ScaledUnits;
        var units = returningQuantity.ScaledUnits;

        if (sold <= 0)
        {
            // Dividing by this would answer "0.00" where a refusal is what is meant.
            throw new ArgumentOutOfRangeException(nameof(soldQuantity), sold,
                "A line that sold nothing cannot have anything returned against it.");
        }

        if (units <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(returningQuantity), units,
                "A return of nothing is not a return.");
        }

        if (before < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(alreadyReturned), before,
                "What has already come back cannot be negative.");
        }

        // Written as sold - units rather than before + units > sold, so the sum is never formed
        // before it has been checked against the line.
        if (before > sold - units)
        {
            // A second return never sells back what the first already handed over.
            throw new ArgumentOutOfRangeException(nameof(returningQuantity), units,
                "More would come back than the line sold (POS-243).");
        }

        var after = before + units;

        // Net is shared out from net plus discount. Discount is shared on its own, so the two come
        // from separate cumulative roundings.
        var net = Share(soldNet + soldDiscount, before, after, sold);
        var tax = Share(soldTax, before, after, sold);

        // Gross is built from the rounded net and tax, so it always equals their sum exactly.
        return (Discount: Share(soldDiscount, before, after, sold), Tax: tax, Net: net, Gross: net + tax);
    }

    // What this return is worth: the cumulative share after it less the cumulative share
    // before it, each rounded to money.
    static Money Share(Money whole, long before, long after, long sold) =>
        Cumulative(whole, after, sold) - Cumulative(whole, before, sold);

    // What this many units out of the line's sold quantity are worth, rounded to money —
    // taken as a fraction of the whole rather than per unit, so it comes out the same
    // whether the line is returned in one go or in pieces.
    static Money Cumulative(Money whole, long units, long sold) =>
        units == sold
            ? whole
            : Money.FromScaledUnits(Proportion(whole.ScaledUnits, units, sold), whole.Currency);

    // Each amount exactly as it was billed: one unit's price against the units
    // returned, scaled back down once and then rounded half away from zero to money, rather
    // than rounding a per-unit factor first and multiplying afterwards.
    static long Multiply(long priceScaled, long quantityScaled) =>
        (long)Round(
            (System.Int128)priceScaled * quantityScaled,
            1_000_000);

    // What a line's figures scale to: the whole is taken as a single fraction of the sold
    // quantity before rounding, rather than rounding each unit's share first.
    static long Proportion(long amountScaled, long part, long whole) =>
        (long)Round((System.Int128)amountScaled * part, whole);

    // Half away from zero: a negative amount (a discount taken off a line) rounds the same
    // way a positive one does, rather than being truncated toward zero as integer division
    // does.
    static System.Int128 Round(System.Int128 numerator, System.Int128 denominator)
    {
        // Int128 division truncates toward zero, and the remainder takes the numerator's sign,
        // hence Abs.
        var quotient = numerator / denominator;
        var remainder = System.Int128.Abs(numerator % denominator);

        // Example: -7/2 gives -3 with a remainder of 1. Since 1*2 is not below 2, the result moves
        // away from zero to -4.
        if (remainder * 2 < denominator)
        {
            return quotient;
        }

        return numerator < 0 ? quotient - 1 : quotient + 1;
    }
}
