using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Sales;

/// <summary>
/// What an attached promotional tier does to a line's unit price.
/// A percentage is read against 1000000 as the whole, as manual discounts are.
/// </summary>
public static class PromotionBenefit
{
    private const decimal PercentageDivisor = 1_000_000m;

    /// <returns>
    /// What <paramref name="productUnits"/> units in total come to after the promotion, never below
    /// zero, and whether the figure was held at the floor instead.
    /// </returns>
    /// <param name="productUnits">Product units: base quantity times conversion factor.</param>
    /// <param name="floorExtension">
    /// The floor over the same units. When the promotion would take the total below it, the total is
    /// the lower of the floor and the extension before the promotion.
    /// </param>
    public static (Money Total, bool Held) RemainderOf(
        Money extension,
        decimal productUnits,
        LinePromotion promotion,
        RoundingMode mode,
        Money? floorExtension)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(productUnits);

        // A percentage scales the whole extension; an amount is taken per product unit, e.g. Rs 5
        // off over 2.5 units removes Rs 12.50.
        var benefit = promotion.Kind == PromotionKind.Percentage
            ? extension.Multiply(decimal.One - promotion.ScaledPercentage / PercentageDivisor, mode)
            : extension - promotion.AmountPerUnit.Multiply(productUnits, mode);

        var floor = Money.Zero(extension.Currency);
        // An amount off larger than the extension goes no lower than zero.
        if (benefit < floor)
        {
            benefit = floor;
        }

        // The floor is checked after the zero clamp, so a floor above zero still holds a promotion
        // that would have given the line away.
        if (floorExtension is { } bound && benefit < bound)
        {
            // As with a manual adjustment, a price already below the floor is not raised to it.
            return (extension < bound ? extension : bound, true);
        }

        return (benefit, false);
    }

    /// <returns>What one unit of a price with this attached promotion sells at after it.</returns>
    public static (Money Amount, bool Held) UnitPriceAfter(Money price, LinePromotion promotion, RoundingMode mode, Money? minimum) =>
        RemainderOf(price, productUnits: decimal.One, promotion, mode, minimum);

    /// <returns>
    /// How much lower <paramref name="now"/> is than <paramref name="price"/>, as a part of 1000000
    /// rounded down, or zero where there is no such saving.
    /// </returns>
    public static long PercentageOff(Money price, Money now)
    {
        // A zero price has nothing to be a part of, and a price that rose or stayed level shows no
        // saving.
        if (price.ScaledUnits <= 0 || now >= price)
        {
            return 0;
        }

        // Rs 100 down to Rs 87.50 gives 125000; flooring means the shown percentage never
        // overstates the saving.
        return (long)decimal.Floor((price.ToDecimal() - now.ToDecimal()) / price.ToDecimal() * PercentageDivisor);
    }
}
