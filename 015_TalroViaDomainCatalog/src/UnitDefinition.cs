using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Catalog;

/// <summary>
/// One row of the unit catalogue — how the shipped seed and a publisher describe a unit.
/// </summary>
/// <param name="Uid">The unit's identity.</param>
/// <param name="Code">Short, stable, culture-neutral. Keys the seed and the publisher contract;
/// the abbreviation is what is shown.</param>
/// <param name="Name">The name shown in English.</param>
/// <param name="NameUrdu">The name shown in Urdu, possibly empty.</param>
/// <param name="Abbreviation">How a line reads — on the register, the printout and the KOT.</param>
/// <param name="DecimalPlaces">The unit's native rounding; <c>0</c> forbids decimals and
/// <c>2</c> weighs to a hundredth.</param>
/// <param name="IsWeight"><c>true</c> when the unit is a weight rather than a count.</param>
/// <param name="BaseCode">The unit this one reduces to; equal to <see cref="Code"/> when it is
/// itself the base.</param>
/// <param name="FactorToBase">The whole multiple of the base unit; <c>1</c> when this IS the base.
/// Integer arithmetic cannot drift.</param>
/// <param name="Class">Drives which quantity field appears on a line's add flow and how the tile
/// reports stock.</param>
/// <param name="IsArchived"><c>true</c> once a row is retired.</param>
public sealed record UnitDefinition(
    Guid Uid,
    string Code,
    string Name,
    string NameUrdu,
    string Abbreviation,
    int DecimalPlaces,
    bool IsWeight,
    string BaseCode,
    long FactorToBase,
    UnitClass Class,
    bool IsArchived = false)
{
    /// <summary><c>true</c> when this is its own base.</summary>
    public bool IsBase => string.Equals(Code, BaseCode, StringComparison.Ordinal);

    /// <summary>The abbreviation (or, lacking one, the code) to show for <paramref name="quantity"/>,
    /// in its singular or plural form (<see cref="UnitPlural.For"/>).</summary>
    public string ShortFor(decimal quantity) => UnitPlural.For(Abbreviation.Length > 0 ? Abbreviation : Code, quantity);

    /// <summary><c>true</c> when a fractional quantity of the unit means something.</summary>
    public bool DecimalsPermitted => DecimalPlaces > 0;

    /// <summary><c>true</c> when entering the unit on an item asks the operator for a quantity too.</summary>
    public bool CapturesQuantityOnAdd => Class is UnitClass.Measurable or UnitClass.TimeBased;

    /// <summary>
    /// The <see cref="Core.Quantities.Unit"/> this definition describes. The base is its own anchor;
    /// every other unit reduces to <paramref name="resolveBase"/>'s answer for its
    /// <see cref="BaseCode"/>, so a code that cannot be found is an unrepresentable definition and
    /// names, in the exception, both the definition at fault and the code it reaches for.
    /// </summary>
    /// <param name="resolveBase">The base a derived unit's <see cref="BaseCode"/> names.</param>
    public Unit ToUnit(Func<string, UnitDefinition> resolveBase)
    {
        // The catalogue lookup is a caller-supplied delegate, so a null one is rejected before any
        // unit is built, even for a base unit that would never call it.
        ArgumentNullException.ThrowIfNull(resolveBase);
        // A base unit needs no lookup at all, so FactorToBase is not used here; only derived units
        // carry a multiple.
        if (IsBase) return Unit.CreateBase(Code, DecimalPlaces);
        // The resolver may return null for an unknown code; that case becomes an exception naming
        // both this code and the missing base, rather than a conversion with no anchor.
        var baseDefinition = resolveBase(BaseCode) ?? throw new InvalidOperationException(FormattableString.Invariant($"Unit '{Code}' reduces to '{BaseCode}', which is not in the catalogue. A quantity in a unit whose base is missing cannot be converted, and CAT-UOM-005's zero-drift guarantee has nothing to stand on."));
        // The anchor is rebuilt from the base's own code and decimal places, so a derived unit
        // rounds its base the way the base row says. For example, a pack of 12 pieces reduces with
        // factor 12 onto the piece base.
        return Unit.CreateDerived(Code, DecimalPlaces, Unit.CreateBase(baseDefinition.Code, baseDefinition.DecimalPlaces), FactorToBase);
    }
}
