using TalroVia.Core.Monetary;

namespace TalroVia.Application.Catalog;

/// <summary>
/// The price arithmetic of the variant-matrix grid, kept as pure functions.
///
/// The grid's percentage buttons compute the new value here, so the grid - and its test -
/// have one agreed answer.
/// </summary>
public static class VariantGridPricing
{
    /// <summary>
    /// <paramref name="price"/> moved by <paramref name="percent"/>, rounded to the currency's
    /// decimal places.
    ///
    /// Under <see cref="RoundingMode.RetailRoundStrict"/> a midpoint goes to the even digit;
    /// otherwise it goes away from zero.
    /// </summary>
    public static Money MovedByPercentage(Money price, decimal percent, RoundingMode mode = RoundingMode.RetailRound)
    {
        // For example, 0.99 moved by 5 gives 1.0395, which rounds to 1.04 at two places. A percent
        // of -100 gives zero, and anything lower gives a negative price.
        decimal result = price.ToDecimal() * (1m + (percent / 100m));
        // The mode only matters at an exact midpoint. At two places, 2.125 becomes 2.12 under
        // strict and 2.13 otherwise.
        MidpointRounding rounding = mode == RoundingMode.RetailRoundStrict
            ? MidpointRounding.ToEven
            : MidpointRounding.AwayFromZero;

        return Money.FromDecimal(decimal.Round(result, price.Currency.DecimalPlaces, rounding), price.Currency);
    }
}
