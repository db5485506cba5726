using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Sales;

/// <summary>
/// The unit price under a <b>group</b>'s wholesale terms, <b>floored at core
/// cost</b>. The floor is applied on <b>both</b> ways a group price is
/// derived:
/// <para/>
/// <b>The set price (<see cref="ForSetPrice"/>)</b> - a fixed price for a
/// line. A price exactly at the cost floor is accepted, one below is held at
/// the floor, and a <c>null</c> cost means no floor.
/// <para/>
/// <b>The wholesale percentage (<see cref="ForPercentage"/>)</b> - a
/// percentage off the price the tier <b>already</b> gives, never the list
/// price, then floored at core cost.
/// </summary>
public static class GroupUnitPrice
{
    /// <summary>
    /// A group's fixed <b>set price</b> for a line, floored at the line's core
    /// cost. <paramref name="minimum"/> is the unit's cost; <c>null</c> means
    /// no floor is in force, <b>not</b> a zero floor. The second value tells
    /// whether the price was held at the floor.
    /// </summary>
    public static (Money Price, bool Held) ForSetPrice(Money setPrice, Money? minimum)
    {
        // A price equal to the floor is not below it, so it passes unchanged with Held false; a
        // null minimum skips the check.
        return minimum is { } floor && setPrice < floor
            ? (floor, true)
            : (setPrice, false);
    }

    /// <summary>
    /// A group's <b>wholesale percentage</b> off the price the tier already
    /// gives, then floored at core cost. <paramref name="scaledPercentage"/>
    /// is in <c>0..1 000 000</c>; zero returns the price unchanged and not
    /// held.
    /// </summary>
    public static (Money Price, bool Held) ForPercentage(
        Money price,
        long scaledPercentage,
        Money? minimum,
        RoundingMode mode)
    {
        // The range is 0 to 1 000 000 ppm, so 1 000 000 takes the whole price off and the floor
        // then decides the result.
        ArgumentOutOfRangeException.ThrowIfNegative(scaledPercentage);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(scaledPercentage, 1_000_000L);

        // Zero returns the price as given, without rounding and without checking the floor.
        if (scaledPercentage == 0)
        {
            // No discount at all: the resolved price is the group's own.
            return (price, false);
        }

        // The price is rounded first so the discount works from the same figure the line shows,
        // and that rounded figure is what HoldAtFloor compares against.
        var resolvedFrom = price.RoundLineTotal(mode).Value;
        // Example: 10.00 at 75 000 ppm is 10.00 x 0.925 = 9.25, then rounded with the same mode.
        var resolved = resolvedFrom
            .Multiply(decimal.One - scaledPercentage / 1_000_000m, mode)
            .RoundLineTotal(mode).Value;

        // The floor is rounded in the same mode as the price so the two compare on the same scale.
        return CartCalculator.HoldAtFloor(resolved, resolvedFrom, minimum?.RoundLineTotal(mode).Value);
    }
}
