using System.Globalization;
using System.Runtime.CompilerServices;

namespace TalroVia.Core.Quantities;

/// <summary>
/// An exact quantity of units of one <see cref="Unit"/>, stored as an <see langword="Int64"/> of one-millionth
/// units.
/// </summary>
public readonly struct Quantity : IEquatable<Quantity>, IComparable<Quantity>, IComparable
{
    /// <summary>
    /// The scale every quantity in the system is stored at. A single implementation-wide
    /// constant, never read from configuration: an <see langword="Int64"/> of millionths spans ±9.2e12 whole
    /// units.
    /// </summary>
    public const int Scale = 6;

    /// <summary><see cref="decimal"/> reads of an <see langword="Int64"/> of millionths are exact: this is 1e6 by construction, never a mutable field.</summary>
    public const decimal ScaleFactor = 1_000_000m;

    /// <summary>
    /// The bound is long.MaxValue divided by the 10^6 scale, so about 9.2e12 whole units in either
    /// direction.
    /// </summary>
    private const string ScaledRangeMessage =
        "The quantity does not fit a scale-6 Int64, whose range is approximately +/-9,223,372,036,854 units.";

    private readonly long _scaledUnits;
    /// <summary>
    /// Nullable so that default(Quantity), which never ran a constructor, can be told apart from a
    /// real quantity.
    /// </summary>
    private readonly Unit? _unit;

    private Quantity(long scaledUnits, Unit unit)
    {
        _scaledUnits = scaledUnits;
        _unit = unit;
    }

    /// <summary>The quantity times 10⁶, as an <see langword="Int64"/>. This is the value the wire and the ledger carry; formatting for display is a matter for the presentation boundary, not for <see cref="ToString"/>.</summary>
    public long ScaledUnits => _scaledUnits;

    /// <summary>The unit this quantity is counted in.</summary>
    /// <exception cref="InvalidOperationException">The quantity has no unit. <see langword="default(Quantity)"/> never passed a constructor and names no unit at all; a caller that needs a unit must construct a quantity rather than guess one.</exception>
    public Unit Unit => _unit ?? throw NotSpecified();

    /// <summary>False only for <see langword="default(Quantity)"/>, which names no unit and so has nothing to be a quantity of.</summary>
    public bool IsSpecified => _unit is not null;

    /// <summary>True when the quantity is exactly nothing.</summary>
    public bool IsZero => _scaledUnits == 0;

    /// <summary>True when the quantity is below zero. A reversal records the negative of what it reverses; nothing is deleted, so a negative quantity is an ordinary value, not a bookkeeping artefact.</summary>
    public bool IsNegative => _scaledUnits < 0;

    /// <summary>The zero quantity in <paramref name="unit"/>.</summary>
    public static Quantity Zero(Unit unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        return new Quantity(0, unit);
    }

    /// <summary>
    /// Converts an operator's entry to an exact quantity, refusing an amount the unit cannot represent exactly.
    /// </summary>
    /// <remarks>
    /// <para>
    /// An amount is refused when rounding it to the unit's declared <see cref="Unit.DecimalPlaces"/> changes it,
    /// so a refused amount is precisely one the unit cannot carry. Since no unit declares more than six places,
    /// every accepted amount also fits the scale exactly.
    /// </para>
    /// <para>
    /// <b>Negative amounts are representable and accepted.</b> Quantities negate for reversals, and no rule
    /// refuses a negative input to this method.
    /// </para>
    /// </remarks>
    /// <param name="amount">The quantity as the operator entered it.</param>
    /// <param name="unit">The unit it is counted in.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="amount"/> carries more decimal places than the unit permits, or does not fit an <see langword="Int64"/> once scaled.</exception>
    public static Quantity FromDecimal(decimal amount, Unit unit)
    {
        ArgumentNullException.ThrowIfNull(unit);

        // The check compares after rounding rather than counting digits, so 1.50 at one place is
        // accepted, since it rounds to itself; 1.25 at one place rounds to 1.3 and is refused. The
        // rounding mode never matters here, because any change at all means refusal.
        if (decimal.Round(amount, unit.DecimalPlaces, MidpointRounding.AwayFromZero) != amount)
        {
            throw new ArgumentOutOfRangeException(
                nameof(amount),
                amount,
                string.Create(CultureInfo.InvariantCulture,
                    $"The unit '{unit.Code}' permits {unit.DecimalPlaces} decimal place(s); " +
                    $"{amount} carries more. X-MON-02 requires this to be rejected at input, not rounded."));
        }

        // Exact in decimal: an accepted amount has at most six places, so multiplying by 10^6
        // leaves a whole number.
        decimal scaled = amount * ScaleFactor;

        // Checked before the cast, because a decimal-to-long cast outside range throws
        // OverflowException rather than the documented ArgumentOutOfRangeException.
        if (scaled is < long.MinValue or > long.MaxValue)
        {
            throw new ArgumentOutOfRangeException(
                nameof(amount),
                amount,
                ScaledRangeMessage);
        }

        return new Quantity((long)scaled, unit);
    }

    /// <summary>Constructs directly from <paramref name="scaledUnits"/>: no conversion and no rounding. Used by allocation and deserialisation; an operator enters a decimal.</summary>
    public static Quantity FromScaledUnits(long scaledUnits, Unit unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        return new Quantity(scaledUnits, unit);
    }

    /// <summary>The quantity in units, as a decimal, for display.</summary>
    public decimal ToDecimal() => _scaledUnits / ScaleFactor;

    /// <summary>The quantity as a decimal in its own unit, not its base unit: <see cref="ToDecimal"/> under the name stock code reads it by.</summary>
    public decimal AsDecimalInUnit() => ToDecimal();

    /// <summary>This quantity re-expressed in its unit's <see cref="Unit.BaseUnit"/>, by the factor alone. A base unit is returned unchanged. Reads nothing but this value and its own unit: no settings, no session, no device identity.</summary>
    public Quantity ToBase()
    {
        // Reading Unit first makes default(Quantity) throw here instead of being converted.
        Unit unit = Unit;

        if (unit.IsBase)
        {
            return this;
        }

        // Overflow on a pathological factor never wraps silently.
        return new Quantity(checked(_scaledUnits * unit.FactorToBase), unit.BaseUnit);
    }

    /// <summary>Adds two quantities, reconciling their units through their common base; a total that overflows raises rather than wraps.</summary>
    /// <exception cref="InvalidOperationException">The units are unrelated, or either operand is <see langword="default(Quantity)"/>.</exception>
    public static Quantity operator +(Quantity left, Quantity right)
    {
        (Quantity l, Quantity r) = Reconcile(left, right);
        // After Reconcile both sides share one unit, either the common original unit or the base,
        // so l.Unit is the unit of the result.
        return new Quantity(checked(l._scaledUnits + r._scaledUnits), l.Unit);
    }

    /// <inheritdoc cref="op_Addition(Quantity, Quantity)"/>
    public static Quantity operator -(Quantity left, Quantity right)
    {
        (Quantity l, Quantity r) = Reconcile(left, right);
        return new Quantity(checked(l._scaledUnits - r._scaledUnits), l.Unit);
    }

    /// <summary>The quantity with its sign reversed — the shape a reversal document's quantity takes.</summary>
    public static Quantity operator -(Quantity value) => new(checked(-value._scaledUnits), value.Unit);

    /// <summary>Returns <paramref name="value"/> unchanged.</summary>
    public static Quantity operator +(Quantity value) => value;

    /// <summary>Named alias of <c>+</c>.</summary>
    public static Quantity Add(Quantity left, Quantity right) => left + right;

    /// <summary>Named alias of <c>-</c>.</summary>
    public static Quantity Subtract(Quantity left, Quantity right) => left - right;

    /// <summary>Named alias of the unary <c>-</c>.</summary>
    public static Quantity Negate(Quantity value) => -value;

    /// <summary>Named alias of the unary <c>+</c>.</summary>
    public static Quantity Plus(Quantity value) => value;

    /// <summary>
    /// Equality on scaled units and the unit, without reconciling units.
    /// </summary>
    public static bool operator ==(Quantity left, Quantity right) => left.Equals(right);

    /// <inheritdoc cref="op_Equality(Quantity, Quantity)"/>
    public static bool operator !=(Quantity left, Quantity right) => !left.Equals(right);

    /// <inheritdoc cref="CompareTo(Quantity)"/>
    public static bool operator <(Quantity left, Quantity right) => left.CompareTo(right) < 0;

    /// <inheritdoc cref="CompareTo(Quantity)"/>
    public static bool operator <=(Quantity left, Quantity right) => left.CompareTo(right) <= 0;

    /// <inheritdoc cref="CompareTo(Quantity)"/>
    public static bool operator >(Quantity left, Quantity right) => left.CompareTo(right) > 0;

    /// <inheritdoc cref="CompareTo(Quantity)"/>
    public static bool operator >=(Quantity left, Quantity right) => left.CompareTo(right) >= 0;

    /// <inheritdoc cref="op_Equality(Quantity, Quantity)"/>
    public bool Equals(Quantity other)
    {
        // Equality does not reconcile units: 1 box and 12 of its base unit compare as 0 through
        // CompareTo yet are not equal, so == and CompareTo can disagree.
        if (_scaledUnits != other._scaledUnits)
        {
            return false;
        }

        // Two default(Quantity) values are equal to each other; a default value is never equal to
        // a specified one.
        return _unit?.Equals(other._unit) ?? other._unit is null;
    }

    /// <inheritdoc/>
    public override bool Equals(object? obj) => obj is Quantity other && Equals(other);

    /// <inheritdoc/>
    public override int GetHashCode() => HashCode.Combine(_scaledUnits, _unit);

    /// <summary>
    /// Orders by amount after reconciling units through their common base.
    /// </summary>
    public int CompareTo(Quantity other)
    {
        (Quantity left, Quantity right) = Reconcile(this, other);
        // Comparing quantities in unrelated units, or a default value, throws through Reconcile
        // instead of returning an order.
        return left._scaledUnits.CompareTo(right._scaledUnits);
    }

    /// <inheritdoc/>
    public int CompareTo(object? obj)
    {
        // Follows the IComparable convention that any instance sorts after null.
        if (obj is null)
        {
            return 1;
        }

        return obj is Quantity other
            ? CompareTo(other)
            : throw new ArgumentException("Object must be of type Quantity.", nameof(obj));
    }

    /// <summary>Diagnostic text only: six fractional digits and the unit's code. It matches neither the wire's representation nor any operator-facing format.</summary>
    public override string ToString() =>
        FormattableString.Invariant($"{ToDecimal().ToString("F6", CultureInfo.InvariantCulture)} {_unit?.Code ?? "(no unit)"}");

    /// <summary>
    /// Brings the two quantities into one unit: equal units are untouched, units sharing a base are computed
    /// through that base, and units that share none are refused rather than added as numbers.
    /// </summary>
    /// <exception cref="InvalidOperationException">Either operand is <see langword="default(Quantity)"/>, or the units share no base.</exception>
    private static (Quantity Left, Quantity Right) Reconcile(Quantity left, Quantity right)
    {
        Unit leftUnit = left.Unit;
        Unit rightUnit = right.Unit;

        // Equal units skip conversion entirely, so the result stays in the caller's unit rather
        // than the base.
        if (leftUnit.Equals(rightUnit))
        {
            return (left, right);
        }

        if (!leftUnit.SharesBaseWith(rightUnit))
        {
            throw new InvalidOperationException(
                FormattableString.Invariant(
                    $"Cannot combine quantities in unrelated units: '{leftUnit.Code}' reduces to '{leftUnit.BaseUnit.Code}' and '{rightUnit.Code}' reduces to '{rightUnit.BaseUnit.Code}'."));
        }

        // Both sides are converted, even if one is already the base; ToBase returns a base
        // quantity unchanged.
        return (left.ToBase(), right.ToBase());
    }

    /// <summary>The exception for reading the unit of <c>default(Quantity)</c>, which names no unit at all.</summary>
    private static InvalidOperationException NotSpecified() =>
        new("The quantity has no unit. A default(Quantity) never passed a constructor; construct one with Quantity.FromDecimal or Quantity.Zero.");
}
