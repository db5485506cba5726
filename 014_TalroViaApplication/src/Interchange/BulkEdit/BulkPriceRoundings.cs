using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>Rounds a worked bulk price under a <see cref="BulkPriceRounding"/>.</summary>
[EditionFeature(Feature.BulkProductEdit)]
public static class BulkPriceRoundings
{
    /// <summary>
    /// Moves <paramref name="amount"/> onto the rounding's figures in <paramref name="direction"/>;
    /// a half between two figures is settled by <paramref name="mode"/>.
    /// <see cref="BulkPriceRounding.None"/> leaves the amount as it is.
    /// </summary>
    /// <remarks>
    /// For <see cref="BulkPriceRounding.IndianRetailNine"/> the figures are 9, 19, 29 and so on:
    /// 243 goes to 239 when nearest or down and to 249 when up. An amount below 9 has no figure
    /// beneath it, so it goes to 9 whichever the direction.
    /// </remarks>
    public static Money RoundForBulkPrice(this Money amount, BulkPriceRounding rounding,
        RoundOffDirection direction, RoundingMode mode)
    {
        // Steps and offsets in whole units of the currency; the ending nine is the step of ten
        // moved up by nine.
        (decimal step, decimal offset) = rounding switch
        {
            BulkPriceRounding.None => (0m, 0m),
            BulkPriceRounding.NearestOneRupee => (1m, 0m),
            BulkPriceRounding.NearestFive => (5m, 0m),
            BulkPriceRounding.NearestTen => (10m, 0m),
            BulkPriceRounding.IndianRetailNine => (10m, 9m),
            _ => throw new ArgumentOutOfRangeException(nameof(rounding), rounding, "Unknown bulk price rounding."),
        };
        if (step == 0m)
        {
            return amount;
        }

        // The magnitude is rounded and the sign put back, so a negative amount mirrors a positive one.
        var value = amount.ToDecimal();
        var sign = value < 0 ? -1m : 1m;
        var steps = (Math.Abs(value) - offset) / step;
        var whole = direction switch
        {
            RoundOffDirection.Down => decimal.Floor(steps),
            RoundOffDirection.Up => decimal.Ceiling(steps),
            _ => mode == RoundingMode.HalfEven
                ? decimal.Round(steps, 0, MidpointRounding.ToEven)
                : decimal.Round(steps, 0, MidpointRounding.AwayFromZero),
        };
        if (whole < 0m)
        {
            whole = 0m;
        }

        return Money.FromDecimal(sign * (whole * step + offset), amount.Currency);
    }
}
