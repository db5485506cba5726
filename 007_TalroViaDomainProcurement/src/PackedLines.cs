namespace TalroVia.Domain.Procurement;

using TalroVia.Core.Quantities;

/// <summary>
/// The pack invariant: a line in a unit other than the stock's own is a whole, positive count of packs,
/// and that count times the pack's factor is the line's base quantity. Counts are stored scaled by 10^6.
/// </summary>
public static class PackedLines
{
    private const long E6 = 1_000_000;

    /// <summary>The document row's unit field: empty names the unit the stock is counted in.</summary>
    public static bool IsOwnUnit(string unitCode) => string.IsNullOrWhiteSpace(unitCode);

    /// <summary>
    /// Checks that unit, factor, count and quantity of a line agree.
    /// </summary>
    public static PackFault Check(string unitCode, long factor, decimal? count, Quantity quantity)
    {
        // An own-unit line takes factor 0 or 1 and no count; anything else is inconsistent.
        if (IsOwnUnit(unitCode))
            return factor is 0 or 1 && count is null ? PackFault.None : PackFault.Inconsistent;

        // A pack line needs a factor of at least 2 and a positive, whole count; a fractional count
        // like 2.5 packs is refused.
        if (factor < 2 || count is not (> 0 and { } packed) || packed != decimal.Truncate(packed))
            return PackFault.Inconsistent;

        // A count whose scaled form would not fit the stored column is refused rather than overflowed.
        if (!quantity.IsSpecified || packed * E6 > long.MaxValue)
            return PackFault.Inconsistent;

        // The count times the factor must equal the base quantity exactly, e.g. 3 packs of 12 must
        // book 36 base units.
        return packed * factor == quantity.ToBase().ToDecimal() ? PackFault.None : PackFault.Inconsistent;
    }

    /// <summary>The count as the line stores it, scaled by 10^6; <c>null</c> stays <c>null</c>.</summary>
    public static long? CountE6(decimal? count)
        => count is { } packed ? (long)(packed * E6) : null;

    public static decimal? CountOf(long? countE6)
        => countE6 is { } packed ? (decimal)packed / E6 : null;

    /// <summary>The factor to store: <c>1</c> for an own-unit line, the given factor otherwise.</summary>
    public static long FactorToStore(string unitCode, long factor)
        => IsOwnUnit(unitCode) ? 1 : factor;

    /// <summary>Express a quantity as a positive whole number of packs of <paramref name="factor"/> base units, or <c>false</c> when it is not an exact multiple.</summary>
    public static bool TryExpress(long baseScaledUnits, long factor, out decimal count)
    {
        count = 0;

        if (factor < 2 || baseScaledUnits <= 0)
            return false;

        // The factor is scaled to match baseScaledUnits; checked makes an oversized factor throw
        // rather than wrap.
        var perFactor = checked(factor * E6);

        // A remainder means the quantity is not a whole number of packs, e.g. 30 units in packs of
        // 12.
        if (baseScaledUnits % perFactor != 0)
            return false;

        count = baseScaledUnits / perFactor;
        return true;
    }
}
