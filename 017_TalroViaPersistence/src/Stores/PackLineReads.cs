using TalroVia.Core.Quantities;

namespace TalroVia.Persistence.Stores;
using System;

/// <summary>The expressions that read a stored line's unit choice.</summary>
internal static class PackLineReads
{
    /// <summary>The product's own unit, joined into a line.</summary>
    internal static string OwnUnitCode(string line) =>
        "(SELECT p.unit_code FROM product p WHERE p.uid = " + line + ".product_uid)";

    /// <summary>The product's own unit's precision, joined into a line (no clamp).</summary>
    internal static string OwnUnitPlaces(string line) =>
        "(SELECT u.decimal_places FROM product p"
        + " JOIN unit u ON u.code = p.unit_code WHERE p.uid = " + line + ".product_uid)";

    /// <summary>The product's own unit's factor to its base, joined into a line.</summary>
    internal static string OwnUnitFactor(string line) =>
        "(SELECT u.factor_to_base FROM product p"
        + " JOIN unit u ON u.code = p.unit_code WHERE p.uid = " + line + ".product_uid)";

    /// <summary>
    /// The unit the client reported for this line: the product's own base for a
    /// root-priced line, the stored unit for a packed one.
    /// </summary>
    internal static string ReportedUnitCode(string line) =>
        "(CASE WHEN " + line + ".unit_factor > 1"
        + " THEN coalesce(" + OwnUnitCode(line) + ", " + line + ".unit_name)"
        + " ELSE " + line + ".unit_name END)";

    /// <summary>The scale the client reported, for the same line.</summary>
    internal static string ReportedUnitPlaces(string line) =>
        "(CASE WHEN " + line + ".unit_factor > 1"
        + " THEN coalesce(" + OwnUnitPlaces(line) + ", " + line + ".unit_precision)"
        + " ELSE " + line + ".unit_precision END)";

    /// <summary>
    /// The scaled quantity re-expressed in the product's own unit. Packed: the
    /// down-side number truncated at that scale. The own unit pseudo-pack
    /// stays a pack: a number in the root's own scale means the root's own unit,
    /// so it re-expresses at factor 1.
    /// </summary>
    internal static long InOwnUnit(long scaledQuantity, long unitFactor, long ownFactor)
    {
        // A factor of 0 or 1 means the quantity is already in its own unit, so it comes back
        // unscaled.
        if (unitFactor <= 1L)
        {
            return scaledQuantity;
        }

        // checked makes an oversized product throw OverflowException instead of wrapping to a
        // wrong quantity.
        long base_ = checked(scaledQuantity * unitFactor);
        // A missing or non-positive own factor is treated as 1, which also avoids dividing or
        // taking a remainder by zero.
        long own = ownFactor < 1L ? 1L : ownFactor;
        // Only exact conversions are allowed. For example, 5 at factor 12 is 60 base units, which
        // is 5 in an own factor of 12 but cannot be expressed in an own factor of 7.
        if (base_ % own != 0L)
        {
            throw new InvalidOperationException(
                FormattableString.Invariant(
                    $"A line written at factor {unitFactor} cannot be expressed in a product unit of factor {own}: {base_} does not divide exactly (CAT-UOM-005)."));
        }

        return base_ / own;
    }

    /// <summary>
    /// Rebuilds the Unit for one hydrated line. A packed line, or the own unit
    /// stored as a pack, is reconstructed through Unit.CreateDerived with its
    /// resolved base; only then is the stored precision checked against what the
    /// unit implies. A legacy line that stores a base is reconstructed exactly
    /// as written, so its precision check is unchanged.
    /// </summary>
    internal static Unit Rebuild(
        string code,
        int precision,
        long unitFactor,
        string? rootBaseCode,
        int rootBasePrecision) =>
        unitFactor <= 1L
            ? Unit.CreateBase(code, precision)
            : Unit.CreateDerived(
                code,
                precision,
                rootBaseCode is { Length: > 0 }
                    ? Unit.CreateBase(rootBaseCode, rootBasePrecision)
                    : Unit.CreateBase(code, 0),
                unitFactor);

    /// <summary>
    /// The factor to use when rebuilding a line's unit: the stored factor for a
    /// packed line, else the product's own factor when the stored unit is its
    /// own unit (stored as a pack), else base (legacy).
    /// </summary>
    internal static string RebuildFactor(string line) =>
        "(CASE WHEN " + line + ".unit_factor > 1 THEN " + line + ".unit_factor"
        + " WHEN " + line + ".unit_name = " + OwnUnitCode(line) + " THEN coalesce(" + OwnUnitFactor(line) + ", 1)"
        + " ELSE 1 END)";

    /// <summary>
    /// The root base code when rebuilding a line's unit: the product's own base
    /// for a packed line or the own unit stored as a pack; NULL for a legacy
    /// line, which CreateBase('unit_name', unit_precision) already reconstructs.
    /// </summary>
    internal static string RootBaseCode(string line) =>
        "(CASE WHEN " + RebuildFactor(line) + " > 1"
        + " THEN (SELECT u.base_code FROM product p JOIN unit u ON u.code = p.unit_code"
        + " WHERE p.uid = " + line + ".product_uid) END)";

    /// <summary>
    /// The base's precision for the same rebuild; 0 alongside a NULL base code,
    /// unused there. coalesce keeps the reader's int conversion safe.
    /// </summary>
    internal static string RootBasePlaces(string line) =>
        "coalesce((CASE WHEN " + RebuildFactor(line) + " > 1"
        + " THEN (SELECT b.decimal_places FROM product p JOIN unit u ON u.code = p.unit_code"
        + " JOIN unit b ON b.code = u.base_code WHERE p.uid = " + line + ".product_uid)"
        + " END), 0)";
}
