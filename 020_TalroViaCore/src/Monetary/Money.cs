using System.Globalization;

namespace TalroVia.Core.Monetary;

/// <summary>
/// An exact amount of one <see cref="Monetary.Currency"/>, stored as an <see langword="Int64"/> of
/// ten-thousandths of the major unit (scale 4), whatever the currency's own decimal places.
/// </summary>
/// <remarks>
/// <para>
/// Every figure in the system is held at this one scale, so a unit cost of 12.3456 and a price of
/// 12.35 add without conversion. Bringing an amount to its currency's own places is a separate,
/// named step (<see cref="RoundLineTotal"/>, <see cref="RoundTaxComponent"/>).
/// </para>
/// <para>
/// Amounts in two different currencies never combine: adding, subtracting or ordering them throws.
/// <c>default(Money)</c> is zero in no currency; it combines with an amount of any
/// currency as that currency's zero.
/// </para>
/// </remarks>
public readonly struct Money : IEquatable<Money>, IComparable<Money>, IComparable
{
    /// <summary>Decimal places of the scaled amount.</summary>
    public const int Scale = 4;

    /// <summary>The <see cref="decimal"/> factor between an amount and its scaled units: 10⁴.</summary>
    public const decimal ScaleFactor = 10_000m;

    /// <summary>How many scaled units one major unit (one rupee, one dollar) holds: 10⁴.</summary>
    public const long MinorPerMajor = 10_000L;

    private const string ScaledRangeMessage =
        "The amount does not fit a scale-4 Int64, whose range is approximately +/-922,337,203,685,477 units.";

    private readonly long _scaledUnits;
    private readonly Currency _currency;

    private Money(long scaledUnits, Currency currency)
    {
        _scaledUnits = scaledUnits;
        _currency = currency;
    }

    /// <summary>The amount times 10⁴, as an <see langword="Int64"/>: the value stores and the wire carry.</summary>
    public long ScaledUnits => _scaledUnits;

    /// <summary>
    /// The currency. A <c>default(Money)</c> answers an unspecified currency, whose
    /// <see cref="Currency.Code"/> throws.
    /// </summary>
    public Currency Currency => _currency;

    /// <summary>True when the amount is exactly nothing.</summary>
    public bool IsZero => _scaledUnits == 0;

    /// <summary>True when the amount is below zero: a refund, a reversal, a discount as it enters a sum.</summary>
    public bool IsNegative => _scaledUnits < 0;

    /// <summary>The zero amount in <paramref name="currency"/>.</summary>
    public static Money Zero(Currency currency) => new(0, currency);

    /// <summary>Constructs directly from <paramref name="scaledUnits"/> (the amount times 10⁴): no conversion, no rounding.</summary>
    public static Money FromScaledUnits(long scaledUnits, Currency currency) => new(scaledUnits, currency);

    /// <summary>
    /// Converts a decimal amount to money, refusing one the scale cannot hold exactly.
    /// </summary>
    /// <remarks>
    /// An amount with more than <see cref="Scale"/> decimal places is refused, never rounded: the
    /// caller rounds first, under the rule it means.
    /// </remarks>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="amount"/> carries more than four decimal places, or does not fit an
    /// <see langword="Int64"/> once scaled.
    /// </exception>
    public static Money FromDecimal(decimal amount, Currency currency)
    {
        // Compared after rounding, so 1.50000 is accepted and 1.00005 is refused.
        if (decimal.Round(amount, Scale) != amount)
        {
            throw new ArgumentOutOfRangeException(
                nameof(amount),
                amount,
                FormattableString.Invariant(
                    $"An amount carries at most {Scale} decimal places; {amount} carries more. It is refused, not rounded."));
        }

        // Checked before the cast, which would otherwise throw OverflowException instead of
        // reporting the amount as out of range.
        var scaled = amount * ScaleFactor;
        if (scaled is < long.MinValue or > long.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(amount), amount, ScaledRangeMessage);
        }

        return new Money((long)scaled, currency);
    }

    /// <summary>The money an entered decimal amount is: <see cref="FromDecimal"/> under the name entry code uses.</summary>
    /// <exception cref="ArgumentOutOfRangeException">As <see cref="FromDecimal"/>.</exception>
    public static Money Parse(decimal amount, Currency currency) => FromDecimal(amount, currency);

    /// <summary>The amount in major units, as a decimal. Exact.</summary>
    public decimal ToDecimal() => _scaledUnits / ScaleFactor;

    /// <summary>
    /// The amount times <paramref name="factor"/>, brought back to the money scale by
    /// <paramref name="mode"/>.
    /// </summary>
    /// <exception cref="OverflowException">The product does not fit a scale-4 Int64.</exception>
    /// <exception cref="ArithmeticException"><paramref name="mode"/> is <see cref="RoundingMode.None"/> and the product needs rounding.</exception>
    public Money Multiply(decimal factor, RoundingMode mode = default) =>
        new(ToScaled(_scaledUnits * factor, mode), _currency);

    /// <summary>
    /// The amount divided by <paramref name="divisor"/>, brought back to the money scale by
    /// <paramref name="mode"/>.
    /// </summary>
    /// <exception cref="DivideByZeroException"><paramref name="divisor"/> is zero.</exception>
    /// <exception cref="OverflowException">The quotient does not fit a scale-4 Int64.</exception>
    /// <exception cref="ArithmeticException"><paramref name="mode"/> is <see cref="RoundingMode.None"/> and the quotient needs rounding.</exception>
    public Money Divide(decimal divisor, RoundingMode mode = default) =>
        new(ToScaled(_scaledUnits / divisor, mode), _currency);

    /// <summary>
    /// The amount times <paramref name="factor"/>, rounded up to a whole minor unit of the currency:
    /// 0.3333 × 3 at two places is 1.00, and 0.3334 × 3 is 1.01. A value is never understated.
    /// </summary>
    /// <exception cref="OverflowException">The product does not fit a scale-4 Int64.</exception>
    public Money TimesCeilingToCurrencyMinor(decimal factor)
    {
        var unit = MinorUnitInScaledUnits();
        var minorUnits = decimal.Ceiling(_scaledUnits * factor / unit);
        return new Money(checked((long)minorUnits * unit), _currency);
    }

    /// <summary>
    /// This amount as a line total: at its currency's decimal places, by <paramref name="mode"/>.
    /// </summary>
    /// <returns>
    /// The rounded amount; <see langword="null"/> only when <paramref name="mode"/> is
    /// <see cref="RoundingMode.None"/> and the amount is not already at the currency's places.
    /// </returns>
    public Money? RoundLineTotal(RoundingMode mode) => RoundToCurrency(mode);

    /// <summary>
    /// This amount as a tax component: at its currency's decimal places, by <paramref name="mode"/>.
    /// </summary>
    /// <returns>
    /// The rounded amount; <see langword="null"/> only when <paramref name="mode"/> is
    /// <see cref="RoundingMode.None"/> and the amount is not already at the currency's places.
    /// </returns>
    public Money? RoundTaxComponent(RoundingMode mode) => RoundToCurrency(mode);

    /// <summary>
    /// Splits this amount over <paramref name="weights"/> so that the shares add up to it exactly.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The split is in whole minor units of the currency: each share takes its proportion rounded
    /// down, and the minor units left over go one each to the shares with the largest remainders,
    /// the earlier share first on a tie. A part of the amount finer than one minor unit goes to
    /// the first share with the largest weight. A zero weight takes nothing.
    /// </para>
    /// <para>A negative amount splits as its positive, with every share negated.</para>
    /// </remarks>
    /// <exception cref="ArgumentException">
    /// <paramref name="weights"/> is empty, holds a negative weight, or sums to zero.
    /// </exception>
    public Money[] Allocate(long[] weights)
    {
        ArgumentNullException.ThrowIfNull(weights);
        if (weights.Length == 0)
        {
            throw new ArgumentException("An allocation needs at least one weight.", nameof(weights));
        }

        Int128 totalWeight = 0;
        var heaviest = 0;
        for (var i = 0; i < weights.Length; i++)
        {
            if (weights[i] < 0)
            {
                throw new ArgumentException("An allocation weight cannot be negative.", nameof(weights));
            }

            totalWeight += weights[i];
            if (weights[i] > weights[heaviest])
            {
                heaviest = i;
            }
        }

        if (totalWeight == 0)
        {
            throw new ArgumentException("The allocation weights sum to zero, so they give no split.", nameof(weights));
        }

        // Worked on the magnitude in whole minor units; the sign and the sub-minor part are put
        // back at the end. At two places one minor unit is 100 scaled units.
        var unit = MinorUnitInScaledUnits();
        var magnitude = Int128.Abs(_scaledUnits);
        var minorUnits = magnitude / unit;
        var fine = magnitude - (minorUnits * unit);

        var shares = new Int128[weights.Length];
        var remainders = new Int128[weights.Length];
        Int128 given = 0;
        for (var i = 0; i < weights.Length; i++)
        {
            var product = minorUnits * weights[i];
            shares[i] = product / totalWeight;
            remainders[i] = product % totalWeight;
            given += shares[i];
        }

        // Largest remainder first; a stable order keeps the earlier share ahead on a tie.
        var leftover = (int)(minorUnits - given);
        if (leftover > 0)
        {
            var order = Enumerable.Range(0, weights.Length)
                .Where(i => weights[i] > 0)
                .OrderByDescending(i => remainders[i])
                .Take(leftover);
            foreach (var i in order)
            {
                shares[i]++;
            }
        }

        var sign = _scaledUnits < 0 ? -1 : 1;
        var result = new Money[weights.Length];
        for (var i = 0; i < weights.Length; i++)
        {
            var scaled = (shares[i] * unit) + (i == heaviest ? fine : 0);
            result[i] = new Money((long)(scaled * sign), _currency);
        }

        return result;
    }

    /// <summary>
    /// Splits this amount into <paramref name="count"/> shares as equal as whole minor units allow,
    /// adding up to it exactly; the earlier shares take the minor units left over.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="count"/> is zero or negative.</exception>
    public Money[] Allocate(int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(count);
        var weights = new long[count];
        Array.Fill(weights, 1L);
        return Allocate(weights);
    }

    /// <summary>
    /// This amount as the change a cash tender hands back, rounded to the step the shop's
    /// <paramref name="policy"/> names; a half between two steps is settled by
    /// <paramref name="mode"/>.
    /// </summary>
    public RoundOffResult ApplyCashChangeRounding(RoundOffPolicy policy, RoundingMode mode) => policy.Apply(this, mode);

    /// <summary>
    /// This amount as a document total, rounded to the step the shop's <paramref name="policy"/>
    /// names; the adjustment is the document's rounding residue. A half between two steps is
    /// settled by <paramref name="mode"/>.
    /// </summary>
    public RoundOffResult ApplyDocumentRoundOff(RoundOffPolicy policy, RoundingMode mode = default) =>
        policy.Apply(this, mode);

    /// <summary>Adds two amounts of one currency; an overflow raises rather than wraps.</summary>
    /// <exception cref="InvalidOperationException">The currencies differ.</exception>
    public static Money operator +(Money left, Money right) =>
        new(checked(left._scaledUnits + right._scaledUnits), Common(left, right));

    /// <inheritdoc cref="op_Addition(Money, Money)"/>
    public static Money operator -(Money left, Money right) =>
        new(checked(left._scaledUnits - right._scaledUnits), Common(left, right));

    /// <summary>The amount with its sign reversed.</summary>
    public static Money operator -(Money value) => new(checked(-value._scaledUnits), value._currency);

    /// <summary>Returns <paramref name="value"/> unchanged.</summary>
    public static Money operator +(Money value) => value;

    /// <summary>Named alias of <c>+</c>.</summary>
    public static Money Add(Money left, Money right) => left + right;

    /// <summary>Equality on scaled units and currency.</summary>
    public static bool operator ==(Money left, Money right) => left.Equals(right);

    /// <inheritdoc cref="op_Equality(Money, Money)"/>
    public static bool operator !=(Money left, Money right) => !left.Equals(right);

    /// <inheritdoc cref="CompareTo(Money)"/>
    public static bool operator <(Money left, Money right) => left.CompareTo(right) < 0;

    /// <inheritdoc cref="CompareTo(Money)"/>
    public static bool operator <=(Money left, Money right) => left.CompareTo(right) <= 0;

    /// <inheritdoc cref="CompareTo(Money)"/>
    public static bool operator >(Money left, Money right) => left.CompareTo(right) > 0;

    /// <inheritdoc cref="CompareTo(Money)"/>
    public static bool operator >=(Money left, Money right) => left.CompareTo(right) >= 0;

    /// <inheritdoc/>
    public bool Equals(Money other) => _scaledUnits == other._scaledUnits && _currency.Equals(other._currency);

    /// <inheritdoc/>
    public override bool Equals(object? obj) => obj is Money other && Equals(other);

    /// <inheritdoc/>
    public override int GetHashCode() => HashCode.Combine(_scaledUnits, _currency);

    /// <summary>Orders by amount.</summary>
    /// <exception cref="InvalidOperationException">The currencies differ.</exception>
    public int CompareTo(Money other)
    {
        Common(this, other);
        return _scaledUnits.CompareTo(other._scaledUnits);
    }

    /// <inheritdoc/>
    public int CompareTo(object? obj)
    {
        // Follows the IComparable convention that any instance sorts after null.
        if (obj is null)
        {
            return 1;
        }

        return obj is Money other
            ? CompareTo(other)
            : throw new ArgumentException("Object must be of type Money.", nameof(obj));
    }

    /// <summary>
    /// Diagnostic text only: the amount at the currency's places (more where the amount carries
    /// more), then the code, in the invariant culture: <c>1234.50 PKR</c>. Display goes through
    /// the formatter.
    /// </summary>
    public override string ToString()
    {
        var places = _currency.IsSpecified ? _currency.DecimalPlaces : Scale;
        var text = ToDecimal().ToString("0." + new string('0', places) + new string('#', Scale - places), CultureInfo.InvariantCulture);
        return FormattableString.Invariant($"{text.TrimEnd('.')} {_currency}");
    }

    /// <summary>
    /// The currency two operands share. An unspecified currency (<c>default(Money)</c>) takes the
    /// other's.
    /// </summary>
    private static Currency Common(Money left, Money right)
    {
        if (!left._currency.IsSpecified)
        {
            return right._currency;
        }

        if (!right._currency.IsSpecified || left._currency == right._currency)
        {
            return left._currency;
        }

        throw new InvalidOperationException(FormattableString.Invariant(
            $"Amounts in {left._currency} and {right._currency} cannot be combined; X-MON-06 forbids cross-currency arithmetic."));
    }

    /// <summary>One minor unit of the currency in scaled units: 100 at two places, 1 at four, 10⁴ at none.</summary>
    private long MinorUnitInScaledUnits()
    {
        var places = _currency.IsSpecified ? _currency.DecimalPlaces : Scale;
        var unit = 1L;
        for (var i = places; i < Scale; i++)
        {
            unit *= 10L;
        }

        return unit;
    }

    private Money? RoundToCurrency(RoundingMode mode)
    {
        var unit = MinorUnitInScaledUnits();
        if (_scaledUnits % unit == 0)
        {
            return this;
        }

        if (mode == RoundingMode.None)
        {
            return null;
        }

        return new Money(checked(ToScaled((decimal)_scaledUnits / unit, mode) * unit), _currency);
    }

    /// <summary>
    /// Rounds an exact figure to a whole number of units by <paramref name="mode"/>.
    /// </summary>
    /// <exception cref="OverflowException">The figure does not fit an Int64.</exception>
    /// <exception cref="ArithmeticException"><paramref name="mode"/> is None and the figure is not whole.</exception>
    private static long ToScaled(decimal exact, RoundingMode mode)
    {
        var rounded = mode switch
        {
            RoundingMode.HalfEven => decimal.Round(exact, 0, MidpointRounding.ToEven),
            RoundingMode.None => decimal.Truncate(exact) == exact
                ? exact
                : throw new ArithmeticException(FormattableString.Invariant(
                    $"RoundingMode.None refuses to round, and {exact} is not a whole number of units.")),
            _ => decimal.Round(exact, 0, MidpointRounding.AwayFromZero),
        };

        // A decimal-to-long cast outside range throws OverflowException, the fault callers catch.
        return (long)rounded;
    }
}
