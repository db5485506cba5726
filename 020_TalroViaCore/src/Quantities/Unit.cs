namespace TalroVia.Core.Quantities;

/// <summary>
/// A unit of measure, either a base unit or one defined by its factor against a base unit.
/// A one-level tree: every secondary unit's base is a base unit, so cross-unit
/// arithmetic is a single multiplication and never a chain of conversions.
/// </summary>
public sealed class Unit : IEquatable<Unit>
{
    /// <summary>
    /// Null marks a base unit; a secondary unit always points at a base unit, never at another
    /// secondary unit.
    /// </summary>
    private readonly Unit? _base;

    /// <summary>Maximum decimal places a unit may declare (scale 6 is a single implementation-wide constant, never per-unit configuration).</summary>
    public const int MaximumDecimalPlaces = 6;

    private Unit(string code, int decimalPlaces, Unit? baseUnit, long factorToBase)
    {
        Code = code;
        DecimalPlaces = decimalPlaces;
        _base = baseUnit;
        FactorToBase = factorToBase;
    }

    /// <summary>The unit's stable code, suffixed on screen. Culture-invariant.</summary>
    public string Code { get; }

    /// <summary>Declared fractional precision, 0–6. An entered amount with more places is refused.</summary>
    public int DecimalPlaces { get; }

    /// <summary>How many base units one of this unit is worth. A base unit's factor is 1.</summary>
    public long FactorToBase { get; }

    /// <summary>The unit quantities of this unit reduce to. A base unit is its own base.</summary>
    public Unit BaseUnit => _base ?? this;

    /// <summary>True for a base unit, which has no base of its own.</summary>
    public bool IsBase => _base is null;

    /// <summary>Creates a base unit.</summary>
    /// <param name="code">The unit's stable, culture-invariant code.</param>
    /// <param name="decimalPlaces">Declared fractional precision, 0–6.</param>
    /// <exception cref="ArgumentNullException"><paramref name="code"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="code"/> is empty or whitespace.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="decimalPlaces"/> is outside 0–6.</exception>
    public static Unit CreateBase(string code, int decimalPlaces)
    {
        ValidateCode(code);
        ValidatePlaces(decimalPlaces);
        return new Unit(code, decimalPlaces, baseUnit: null, factorToBase: 1);
    }

    /// <summary>Creates a unit defined against a base unit: one secondary unit to k base units.</summary>
    /// <param name="code">The unit's stable, culture-invariant code.</param>
    /// <param name="decimalPlaces">Declared fractional precision, 0–6.</param>
    /// <param name="baseUnit">The base unit this unit is defined against. A secondary unit is refused, which keeps the tree one level deep.</param>
    /// <param name="factorToBase">How many base units one of this unit is worth. An integer factor persisted at creation so a later settings change cannot repoint historical documents; in code it is a positive <see langword="Int64"/>.</param>
    /// <exception cref="ArgumentNullException"><paramref name="code"/> or <paramref name="baseUnit"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="code"/> is empty or whitespace, or <paramref name="baseUnit"/> is not a base unit.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="decimalPlaces"/> is outside 0–6.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="factorToBase"/> is zero or negative; a unit worth nothing cannot be counted in.</exception>
    public static Unit CreateDerived(string code, int decimalPlaces, Unit baseUnit, long factorToBase)
    {
        ArgumentNullException.ThrowIfNull(baseUnit);

        ValidateCode(code);
        ValidatePlaces(decimalPlaces);
        // A zero factor would make every amount in this unit collapse to zero in the base unit; a
        // negative one would flip the sign.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(factorToBase, 0L);

        // This check keeps the tree one level deep, so ToBase is a single multiplication with no
        // chain.
        if (!baseUnit.IsBase)
        {
            throw new ArgumentException(
                FormattableString.Invariant(
                    $"'{baseUnit.Code}' is itself a secondary unit. A secondary unit must be defined against a base unit, so that conversion is a single multiplication."),
                nameof(baseUnit));
        }

        return new Unit(code, decimalPlaces, baseUnit, factorToBase);
    }

    /// <summary>Whether this unit can be combined with <paramref name="other"/> at all. True when both sides are the same unit or reduce to the same base, in which case addition combines them through that <see cref="BaseUnit"/>. False for unrelated bases and for <see langword="null"/>.</summary>
    public bool SharesBaseWith(Unit other) => other is not null && BaseUnit.Equals(other.BaseUnit);

    /// <inheritdoc/>
    public bool Equals(Unit? other)
    {
        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Value equality: two separately created units with the same code, places, factor and base
        // code are equal, so arithmetic across them needs no conversion.
        return other is not null
            && string.Equals(Code, other.Code, StringComparison.Ordinal)
            && DecimalPlaces == other.DecimalPlaces
            && FactorToBase == other.FactorToBase
            && string.Equals(BaseUnit.Code, other.BaseUnit.Code, StringComparison.Ordinal);
    }

    /// <inheritdoc/>
    public override bool Equals(object? obj) => Equals(obj as Unit);

    /// <inheritdoc/>
    public override int GetHashCode() => HashCode.Combine(Code, DecimalPlaces, FactorToBase, BaseUnit.Code);

    /// <inheritdoc/>
    public override string ToString() => Code;

    private static void ValidateCode(string code)
    {
        ArgumentNullException.ThrowIfNull(code);

        if (string.IsNullOrWhiteSpace(code))
        {
            throw new ArgumentException("A unit needs a code.", nameof(code));
        }
    }

    private static void ValidatePlaces(int decimalPlaces)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(decimalPlaces);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(decimalPlaces, MaximumDecimalPlaces);
    }
}
