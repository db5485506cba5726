using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Catalog;

/// <summary>A figure's breakdown: the whole packs it fills at each level, and what is left over.</summary>
public sealed record PackBreakdownResult(IReadOnlyList<PackShare> Levels, Quantity Remainder);

/// <summary>
/// Converting a stock figure into the product's pack levels (render only).
/// </summary>
public static class PackBreakdown
{
    // The figure is taken down to its base-unit count i64: a fraction quantity in a
    // selling unit reduces to a whole base count, which is what the levels divide.
    // A figure too large to hold in base units (an i64 of base units) is itself the
    // whole breakdown: it is returned undivided at once rather than divided further.
    public static PackBreakdownResult Of(Quantity onHand, IReadOnlyList<PackLevel> levels)
        => Of(onHand, levels, onHand.Unit);

    // Breaking a figure into a product's levels is only meaningful when the figure and
    // the product share one base: a count and the same count in grams, or in a unit
    // reduced through dozens, break into the same packs. A figure measured in an
    // unrelated unit (a count against a weight base) has no place among those packs, so
    // it is rejected with an ArgumentException.
    /// <param name="productUnit">The product's unit code: a level counts whole packs
    /// only as a multiple of that unit's base, never of the stock figure's unit. The
    /// figure's unit and the product's unit must share one base; otherwise
    /// an <see cref="ArgumentException"/> is thrown.</param>
    public static PackBreakdownResult Of(
        Quantity onHand,
        IReadOnlyList<PackLevel> levels,
        Unit productUnit)
    {
        ArgumentNullException.ThrowIfNull(levels);
        ArgumentNullException.ThrowIfNull(productUnit);

        // A count and the same count in grams are the same packs; a count against a
        // weight base are not, so such a pairing is refused.
        if (!onHand.Unit.SharesBaseWith(productUnit))
            throw new ArgumentException(
                FormattableString.Invariant($"A stock figure in '{onHand.Unit.Code}' cannot be broken into the levels of a product measured in '{productUnit.Code}': they reduce to different bases (CAT-UOM-005)."),
                nameof(productUnit));

        // A zero or negative figure fills no pack, so it comes back whole as its own remainder and
        // no level is tried.
        if (onHand.ScaledUnits <= 0)
            return new PackBreakdownResult(Array.Empty<PackShare>(), onHand);

        // ToBase can overflow for a figure whose base count does not fit in an i64; that figure is
        // returned undivided as the remainder with no shares.
        long remaining;
        try
        {
            // The count the levels divide, reduced through the unit once, outside the loop.
            var toBase = onHand.ToBase();
            remaining = toBase.ScaledUnits;
        }
        catch (OverflowException)
        {
            return new PackBreakdownResult(Array.Empty<PackShare>(), onHand);
        }

        // Only levels with whole packs get a share; a level that fills none is left out rather
        // than listed at zero.
        var shares = new List<PackShare>();
        foreach (var level in levels
            .Where(candidate => !candidate.IsArchived && PackLevel.IsValidFactor(candidate.Factor))
            // Largest first, a deterministic order (largest factor, then id).
            .OrderByDescending(candidate => candidate.Factor)
            .ThenBy(candidate => candidate.Uid))
        {
            // The level's reference quantity in base units (factorBase x factor x 10^6,
            // the same 10^6 factor every ToBase uses).
            if (!PackLevel.TryGetRootFactor(level.Factor, productUnit, out var rootFactor)) continue;
            // Cannot overflow: TryGetRootFactor already capped the root factor at long.MaxValue /
            // 10^6, so this product stays within an i64.
            var stride = rootFactor * 1_000_000;

            // Integer division floors, so with a stride of 10_000_000 (a strip of 10 pieces) a
            // remaining 125_000_000 gives 12 whole strips and leaves 5_000_000.
            var whole = remaining / stride;
            if (whole == 0) continue;
            shares.Add(new PackShare(level, whole));
            // Taking the larger levels first means each smaller level divides only what the larger
            // ones left.
            remaining -= whole * stride;
        }

        // The remainder is always under the smallest applied stride, and in the base unit's scaled
        // steps until RemainderIn renders it.
        return new PackBreakdownResult(shares, RemainderIn(remaining, productUnit));
    }

    // The base-unit remainder in the product's unit whenever that is possible: a
    // count level's remainder renders as the count in that unit (530 pieces, 530 pcs),
    // not in grams; only a remainder that does not divide evenly into the unit or its
    // decimal places falls back to the base unit.
    private static Quantity RemainderIn(long remainingRoot, Unit productUnit)
    {
        // The remainder is in the base unit's scaled steps; dividing by the unit's factor base
        // gives the product unit's scaled steps when it divides evenly.
        var factorBase = productUnit.FactorToBase;
        if (remainingRoot % factorBase == 0)
        {
            var scaled = remainingRoot / factorBase;
            // The step of the unit's last decimal place on the six-place scale:
            // a whole-number unit needs a multiple of 1_000_000.
            long factor = 1;
            // For a unit with 2 decimal places this loops for places 2 through 5, giving 10^4, the
            // scaled step of its last place; a 0-place unit gets 10^6.
            for (var place = productUnit.DecimalPlaces; place < 6; place++)
                factor *= 10;
            // A remainder finer than the unit's last decimal place cannot be held in that unit, so
            // it falls through to the base unit.
            if (scaled % factor == 0)
                return Quantity.FromScaledUnits(scaled, productUnit);
        }
        return Quantity.FromScaledUnits(remainingRoot, productUnit.BaseUnit);
    }
}
