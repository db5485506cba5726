using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Payments;

/// <summary>Parses the store's configured cash denominations and totals counted ones.</summary>
public static class CashDenominations
{
    // The shipped note set and the coin set, highest first.
    public const string ShippedNotes = "5000,1000,500,100,50,20,10";
    public const string ShippedCoins = "10,5,2,1";

    /// <summary>The configured values of one specification string ("5000,1000,…"), ordered from
    /// the highest to the smallest and without duplicates. A value that does not parse, or is not
    /// a positive multiple of the currency's smallest unit, is dropped.</summary>
    /// <param name="specification">A comma-separated list of values.</param>
    /// <param name="currency">The store currency the values are in.</param>
    public static IReadOnlyList<decimal> Parse(string specification, Currency currency)
    {
        if (string.IsNullOrWhiteSpace(specification))
        {
            return [];
        }

        // A value such as 0.005 in a two-decimal currency is not a multiple of the smallest unit
        // and is dropped rather than rounded.
        var smallestUnit = currency.SmallestUnit();
        var values = new List<decimal>();
        foreach (var token in specification.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            // Invariant culture and decimal-point-only style reject signs, thousands separators
            // and exponents, so "1,000" cannot appear as one token anyway.
            if (decimal.TryParse(token, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var value)
                && value > 0m
                && value % smallestUnit == 0m
                && !values.Contains(value))
            {
                values.Add(value);
            }
        }

        // Sorted highest first to match the shipped strings' order.
        values.Sort(static (left, right) => right.CompareTo(left));
        return values;
    }

    /// <summary>Whether every comma-separated token of <paramref name="specification"/> is a
    /// positive number. Unlike <see cref="Parse"/>, it does not check that each value is a
    /// multiple of the currency's smallest unit.</summary>
    public static bool IsReadable(string? specification)
    {
        // An empty or blank string has no tokens and counts as readable; only null is refused.
        if (specification is null)
        {
            return false;
        }

        foreach (var token in specification.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (!decimal.TryParse(token, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var value) || value <= 0m)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>What a count of denominations is worth, exactly, in <paramref name="currency"/>
    /// — computed in the denomination's own units and rounded once for the currency, so twenty
    /// ten-dollar notes are exactly 200.00 and nothing is ever added in floating point.</summary>
    /// <param name="counts">How many of each denomination, in the same decimal units as the
    /// denominations themselves.</param>
    /// <param name="currency">The store currency.</param>
    public static Money Total(
        IReadOnlyDictionary<decimal, int> counts,
        Currency currency)
    {
        ArgumentNullException.ThrowIfNull(counts);
        var total = 0m;
        foreach (var (value, count) in counts)
        {
            // A negative count throws rather than being skipped, so the whole count is rejected
            // instead of silently undercounting.
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(counts), count, "A drawer cannot hold a negative count of a denomination. PAY-REG-013.");
            }

            // Multiplied in decimal: twenty of 10 adds 200 exactly; only the final sum is rounded,
            // once, by the currency.
            total += value * count;
        }

        return Money.FromDecimal(total, currency);
    }
}
