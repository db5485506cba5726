using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Catalog;

/// <summary>
/// One pack level a product is stocked and sold in: a unit that
/// is an exact whole number of the product's base unit. 24 bottles may be "a case" costing
/// more than selling 24 separately (a volume price), so a level's factor is a whole count
/// the formats' quantities carry at their scaled steps.
/// </summary>
public sealed record PackLevel(
    Guid Uid,
    Guid ProductUid,
    string UnitCode,
    long Factor,
    Money? SellPrice,
    Money? Cost,
    bool IsSold,
    bool IsBought,
    bool IsDefaultSell,
    bool IsDefaultBuy,
    bool IsArchived,
    int Ordinal)
{
    /// <summary>The smallest legal level: two of the base unit (a pack of one is the unit itself).</summary>
    public const long MinimumFactor = 2;

    /// <summary>The largest legal level.</summary>
    public const long MaximumFactor = 1_000_000;

    // The largest root factor whose reference quantity still fits in an i64 once
    // scaled by the 10^6 every quantity carries.
    private const long MaximumRootFactorBeforeScale = long.MaxValue / 1_000_000;

    /// <summary>
    /// The check runs in the field initializer, so constructing with an out-of-range Factor throws
    /// before the record can be used.
    /// </summary>
    private readonly long _factor = IsValidFactor(Factor)
        ? Factor
        : throw new ArgumentOutOfRangeException(nameof(Factor), Factor,
            FormattableString.Invariant($"A pack level holds a whole number from {MinimumFactor} to {MaximumFactor:N0} of its product's unit (BR3); {Factor} is outside that."));

    /// <summary>
    /// The whole number of the product's base unit this level is (2..1,000,000).
    /// </summary>
    public long Factor
    {
        get => _factor;
        // A with-expression goes through this init, so it applies the same range check as the
        // constructor.
        init => _factor = IsValidFactor(value)
            ? value
            : throw new ArgumentOutOfRangeException(nameof(Factor), value,
                FormattableString.Invariant($"A pack level holds a whole number from {MinimumFactor} to {MaximumFactor:N0} of its product's unit (BR3); {value} is outside that."));
    }

    /// <summary>Whether a value is a legal level factor (2..1,000,000).</summary>
    public static bool IsValidFactor(long factor)
        => factor is >= MinimumFactor and <= MaximumFactor;

    /// <summary>
    /// A level's reference quantity in the product's base unit: the level factor times the
    /// unit's factor base. False when the factor or the unit's factor base is
    /// below one, or when that reference, scaled by 10^6, would not fit in an i64.
    /// </summary>
    /// <remarks>
    /// The root-quantity-fits check every compose path respects: a level that fails it
    /// would store its own reference quantity as the stock no on-hand figure fits in.
    /// </remarks>
    public static bool TryGetRootFactor(long levelFactor, Unit productUnit, out long rootFactor)
    {
        ArgumentNullException.ThrowIfNull(productUnit);
        rootFactor = 0;
        // A zero or negative factor base would make the root factor zero or negative, and
        // PackBreakdown would then divide by it.
        if (levelFactor < 1 || productUnit.FactorToBase < 1)
            return false;
        long inBase;
        try
        {
            // A unit's factor base of 1000 at a level factor of 12 gives a root of 12_000 base
            // units.
            inBase = checked(levelFactor * productUnit.FactorToBase);
        }
        catch (OverflowException)
        {
            return false;
        }
        // Past this bound the scaled reference quantity would overflow an i64.
        if (inBase > MaximumRootFactorBeforeScale)
            return false;
        rootFactor = inBase;
        return true;
    }

    /// <summary>
    /// The reference quantity in base units: how many base units one of this
    /// level's packs holds. The Unit it belongs to is carried by <see cref="AsUnit"/> (its
    /// code and base-relative factor). Throws where
    /// <see cref="TryGetRootFactor"/> would not hold.
    /// </summary>
    /// <remarks>
    /// Exact: Factor is 2..10^6, so the product stays far inside i64 against
    /// the unit's factor base; the scaled remainder rule still
    /// governs the quantities stocked in the level.
    /// </remarks>
    public long RootFactor(Unit productUnit)
    {
        // Thrown as OverflowException to match the overflow the Try form guards against.
        if (!TryGetRootFactor(Factor, productUnit, out var root))
            throw new OverflowException(
                FormattableString.Invariant($"A level of {Factor} {productUnit.Code} is larger than a quantity can hold in {productUnit.BaseUnit.Code} (BR3, CAT-UOM-005)."));
        return root;
    }

    /// <summary>
    /// The Unit a quantity stocked in this level carries: its own code at
    /// its base-relative factor, whole packs only, derived from the
    /// product's base unit.
    /// </summary>
    public Unit AsUnit(Unit productUnit)
    {
        ArgumentNullException.ThrowIfNull(productUnit);
        // Zero decimal places: a quantity in this unit holds whole packs only.
        return Unit.CreateDerived(UnitCode, decimalPlaces: 0, productUnit.BaseUnit, RootFactor(productUnit));
    }
}
