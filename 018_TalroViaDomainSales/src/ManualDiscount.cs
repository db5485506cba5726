using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Sales;

/// <summary>A manual, pre-tax discount on a line or the whole bill. At most one
/// basis in use at a time — a percentage and an amount are never both set at once.</summary>
/// <remarks>
/// <para>A percentage is held at scale 4, so 42% is 420000.</para>
/// </remarks>
public readonly record struct ManualDiscount : IEquatable<ManualDiscount>
{
    /// <summary>
    /// Four fractional digits on a whole of 100, so 100% is 1000000 and 12.5% is 125000.
    /// </summary>
    public const int PercentageScale = 4;

    private const decimal PercentageDivisor = 1_000_000m;

    private ManualDiscount(bool isPercentage, long scaledPercentage, Money amount)
    {
        IsPercentage = isPercentage;
        ScaledPercentage = scaledPercentage;
        Amount = amount;
    }

    public static ManualDiscount None => default;

    public bool IsPercentage { get; }

    public long ScaledPercentage { get; }

    public Money Amount { get; }

    /// <summary>
    /// Only the field for the active basis is read, so default (not a percentage, zero amount)
    /// counts as no discount.
    /// </summary>
    public bool IsNone => IsPercentage ? ScaledPercentage == 0L : Amount.ScaledUnits == 0L;

    /// <param name="scaledPercentage">0..100.0000 at scale 4. 42% is 420000.</param>
    public static ManualDiscount OfPercentage(long scaledPercentage)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(scaledPercentage);
        // 1000000 is 100.0000%, the whole extension.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(scaledPercentage, 1_000_000L);

        // The amount is left at default, so a percentage discount never carries an amount.
        return new ManualDiscount(isPercentage: true, scaledPercentage, default);
    }

    public static ManualDiscount OfAmount(Money amount)
    {
        if (amount.IsNegative)
        {
            throw new ArgumentOutOfRangeException(
                nameof(amount),
                amount,
                "A discount is a positive amount to take off. X-INT-09's sign convention is applied by the calculator, not by the caller.");
        }

        return new ManualDiscount(isPercentage: false, scaledPercentage: 0L, amount);
    }

    /// <summary>What is left taxable out of an extension once this discount has been taken off.</summary>
    public Money RemainderOf(Money extension, RoundingMode mode)
    {
        if (IsNone)
        {
            return extension;
        }

        if (!IsPercentage)
        {
            // An amount larger than the extension gives a negative remainder; nothing here holds
            // it at zero.
            return extension - Amount;
        }

        // 42% (420000) leaves 1 - 0.42 = 0.58 of the extension, rounded once by the given mode.
        var remaining = decimal.One - (ScaledPercentage / PercentageDivisor);
        return extension.Multiply(remaining, mode);
    }

    /// <summary>
    /// The percentage this discount works out to against the given gross (pre-tax) extension.
    /// </summary>
    /// <remarks>
    /// <para>A percentage is returned as it is; an amount is worked back to one, rounded up so a
    /// discount is never understated.</para>
    /// <para>Zero on no discount. An amount against an empty extension has no gross to be a
    /// percentage of and is reported as the largest value, so it is over any limit.</para>
    /// </remarks>
    public long PercentageAgainst(Money extension)
    {
        if (IsNone)
        {
            return 0L;
        }

        if (IsPercentage)
        {
            return ScaledPercentage;
        }

        // Zero or a negative extension would divide by zero or flip the sign, so it is reported as
        // over every limit.
        if (extension.ScaledUnits <= 0L)
        {
            return long.MaxValue;
        }

        // Rs 15 off Rs 200 is 7.5%, so 75000 at scale 4; ceiling makes 7.50001% report as 75001.
        var percentage = (Amount.ToDecimal() / extension.ToDecimal() * 100m) * 10_000m;
        return (long)decimal.Ceiling(percentage);
    }
}
