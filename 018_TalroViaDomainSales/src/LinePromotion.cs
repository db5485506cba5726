using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Sales;

/// <summary>
/// A promotion a cashier chose to <b>use</b>, resolved into a single
/// structured form: either a percentage or an amount off each unit.
/// <para/>
/// <b>Line-level only.</b> This type cannot represent a bill-level promotion.
/// </summary>
public readonly record struct LinePromotion
{
    /// <summary>Four decimal places of percent.</summary>
    public const int PercentageScale = 4;

    /// <summary>
    /// The constructor is private so a promotion can only come from OfPercentage or OfAmount, which
    /// keep exactly one of the percentage and the amount non-zero.
    /// </summary>
    private LinePromotion(Guid uid, string name, PromotionKind kind, long scaledPercentage, Money amountPerUnit, DateOnly endsOn)
    {
        Uid = uid;
        Name = name;
        Kind = kind;
        ScaledPercentage = scaledPercentage;
        AmountPerUnit = amountPerUnit;
        EndsOn = endsOn;
    }

    /// <summary>The promotion being used, addressed by uid.</summary>
    public Guid Uid { get; }

    /// <summary>The offer's name, for the line caption and the discount row - not identity.</summary>
    public string Name { get; }

    /// <summary>
    /// Kind says which of ScaledPercentage and AmountPerUnit is in use; the other is zero.
    /// </summary>
    public PromotionKind Kind { get; }

    /// <summary>Percentage in ppm ("7.5" is 75 000); zero for an amount promotion.</summary>
    public long ScaledPercentage { get; }

    /// <summary>The amount off <b>each unit</b>; zero for a percentage promotion.</summary>
    public Money AmountPerUnit { get; }

    /// <summary>The promotion's end date.</summary>
    public DateOnly EndsOn { get; }

    /// <summary>A percentage promotion, stated as four-decimal percent.</summary>
    public static LinePromotion OfPercentage(Guid uid, string name, long scaledPercentage, DateOnly endsOn)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Zero is rejected here, unlike in GroupUnitPrice.ForPercentage, because a promotion of
        // nothing off cannot be built.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(scaledPercentage);
        // The upper bound of 1 000 000 ppm is 100 percent, so the whole unit price at most.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(scaledPercentage, 1_000_000L);

        // The amount is left at default, which is zero for a percentage promotion.
        return new LinePromotion(uid, name, PromotionKind.Percentage, scaledPercentage, default, endsOn);
    }

    /// <summary>An amount-off promotion, already scaled to this bill's display currency.</summary>
    public static LinePromotion OfAmount(Guid uid, string name, Money amountPerUnit, DateOnly endsOn)
    {
        ArgumentNullException.ThrowIfNull(name);

        // Zero is refused along with negatives, so an amount promotion always takes something off.
        if (amountPerUnit.ScaledUnits <= 0)
        {
            // Positive only: the sign is the calculator's decision, and an
            // invalid input is an error, never a silent zero or negative
            // swallowed far from where it arrived.
            throw new ArgumentOutOfRangeException(nameof(amountPerUnit), amountPerUnit,
                "A promotion takes a positive amount off; the sign is the calculator's (X-INT-09).");
        }

        // The percentage is set to zero so only the amount applies.
        return new LinePromotion(uid, name, PromotionKind.Amount, 0, amountPerUnit, endsOn);
    }
}
