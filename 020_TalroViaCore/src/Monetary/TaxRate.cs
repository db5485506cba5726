namespace TalroVia.Core.Monetary;

/// <summary>
/// A decimal tax rate, held as an exact <see cref="Int64"/> at scale 6 (so 10% is the scaled rate
/// <c>100000</c>).
/// </summary>
public readonly struct TaxRate : IEquatable<TaxRate>
{
    /// <summary>Decimal places of the scaled rate.</summary>
    public const int Scale = 6;

    /// <summary>The <see cref="Decimal"/> factor between a rate and its scaled value.</summary>
    public const decimal ScaleFactor = 1_000_000m;

    /// <summary>
    /// default(TaxRate) leaves this 0, so Zero can return default.
    /// </summary>
    private readonly long _scaledRate;

    private TaxRate(long scaledRate) => _scaledRate = scaledRate;

    /// <summary>The rate multiplied by <see cref="ScaleFactor"/> (<c>100000</c> is 10%).</summary>
    public long ScaledRate => _scaledRate;

    /// <summary>True when the rate is zero.</summary>
    public bool IsZero => _scaledRate == 0;

    /// <summary>The zero tax rate.</summary>
    public static TaxRate Zero => default;

    /// <summary>
    /// Creates a rate from a fraction, for example <c>TaxRate.FromFraction(0.10m)</c> for 10%. The
    /// rate must be exact at six decimal places.
    /// </summary>
    public static TaxRate FromFraction(decimal rate)
    {
        decimal scaled = rate * ScaleFactor;
        // Any digit past the sixth place leaves a fraction: 0.0825 scales to 82500 and passes,
        // while 0.0000005 scales to 0.5 and is rejected. Trailing zeros such as 0.100000 pass
        // because decimal comparison ignores scale.
        if (decimal.Truncate(scaled) != scaled)
        {
            throw new ArgumentOutOfRangeException(nameof(rate), rate,
                FormattableString.Invariant($"A tax rate must be exact at {Scale} decimal places."));
        }

        // Checked before the cast below, which would otherwise throw OverflowException instead of
        // reporting the rate as out of range.
        bool outOfRange = scaled < long.MinValue || scaled > long.MaxValue;
        if (outOfRange)
        {
            throw new ArgumentOutOfRangeException(nameof(rate), rate, "The rate does not fit a scale-6 Int64.");
        }

        // At -100% the factor 1 + rate is zero, and below it the factor is negative, so a
        // tax-inclusive price cannot be split.
        if (rate <= -1m)
        {
            throw new ArgumentOutOfRangeException(nameof(rate), rate, "A tax rate of -100% or lower cannot decompose a tax-inclusive price.");
        }

        // Exact, because scaled is whole and within Int64 range.
        return new TaxRate((long)scaled);
    }

    /// <summary>Creates a rate from a percentage, for example <c>TaxRate.FromPercent(10m)</c> for 10%.</summary>
    public static TaxRate FromPercent(decimal percent) => FromFraction(percent / 100m);

    /// <summary>Creates a rate from its already-scaled value, for example loaded from the database.</summary>
    public static TaxRate FromScaledRate(long scaledRate) => new(scaledRate);

    /// <summary>The rate as a decimal fraction (0.10 for 10%).</summary>
    public decimal ToFraction() => _scaledRate / ScaleFactor;

    /// <summary>Equality operator.</summary>
    public static bool operator ==(TaxRate left, TaxRate right) => left.Equals(right);

    /// <summary>Inequality operator.</summary>
    public static bool operator !=(TaxRate left, TaxRate right) => !left.Equals(right);

    /// <inheritdoc/>
    public bool Equals(TaxRate other) => _scaledRate == other._scaledRate;

    /// <inheritdoc/>
    public override bool Equals(object? obj) => obj is TaxRate other && Equals(other);

    /// <inheritdoc/>
    public override int GetHashCode() => _scaledRate.GetHashCode();

    /// <inheritdoc/>
    public override string ToString() => FormattableString.Invariant($"{ToFraction() * 100m:0.####}%");
}
