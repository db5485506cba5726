using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Catalog;

// The pack-level arithmetic behind the strip/carton
// entry rows is pure domain, never ViewModel code. A selected level's unit is
// the one the counter types in; the typed count converts to base units through
// the level's computed factor (×10^6), and a sum of entries across
// units normalizes to base before it compares or accumulates.

/// <summary>
/// Pack-level entry conversions: a typed level count normalizes to base units,
/// and a set of entries compares and accumulates in base units (039).
/// </summary>
public static class PackConversion
{
    /// <summary>
    /// The Unit the counter types a level's whole-pack count in: the level's own
    /// unit when the plan carries a level, the product's base unit on the
    /// single-base path.
    /// </summary>
    public static Unit UnitOf(PackLevel? level, Unit productUnit)
    {
        ArgumentNullException.ThrowIfNull(productUnit);
        // A level's unit is derived over the product's base, so a typed count of packs reduces
        // straight to base units.
        return level is null ? productUnit.BaseUnit : level.AsUnit(productUnit);
    }

    /// <summary>
    /// Normalize a typed level count to base units: the count scaled by the
    /// level's factor ×10^6 into the product's base unit. False when
    /// the count is negative, out of range or too large to hold (overflow).
    /// </summary>
    public static bool TryToBase(decimal typed, PackLevel? level, Unit productUnit, out Quantity quantity)
    {
        ArgumentNullException.ThrowIfNull(productUnit);
        quantity = default;
        // Negative counts are refused here, before any conversion, so a refund cannot slip through
        // as a negative entry.
        if (typed < 0m)
            return false;
        try
        {
            // Out-of-range or overflowing input shows up as one of the two caught exceptions;
            // every other exception still propagates.
            var asEntered = Quantity.FromDecimal(typed, UnitOf(level, productUnit));
            quantity = asEntered.ToBase();
            return true;
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Sum entries, each already normalized to base units, in base units: the
    /// compare-in-base accumulator. False when there are no
    /// entries or the total overflows.
    /// </summary>
    public static bool TrySum(IEnumerable<Quantity> parts, out Quantity total)
    {
        ArgumentNullException.ThrowIfNull(parts);
        total = default;
        // Null until the first part, so an empty sequence is told apart from a real total of zero.
        Quantity? sum = null;
        try
        {
            foreach (var part in parts)
                sum = sum is null ? part : sum.Value + part;
        }
        catch (OverflowException)
        {
            return false;
        }
        // No entries at all is a failure, not a zero total.
        if (sum is null)
            return false;
        total = sum.Value;
        return true;
    }
}
