using TalroVia.Core.Monetary;

namespace TalroVia.Application.Printing;

/// <summary>
/// Groups the stored tax of a receipt's lines into one <see cref="FinalisedTaxRate"/>
/// per distinct tax name and rate, the untaxed group last.
/// </summary>
public static class TaxByRateBreakdown
{
    /// <summary>
    /// Builds the tax-by-rate breakdown of a receipt.
    /// </summary>
    /// <param name="lines">Each sale line's net amount, paired with the <see cref="SaleLineTaxFact"/>s stored for it.</param>
    /// <param name="headerTax">The transaction's printed tax.</param>
    /// <returns>
    /// One <see cref="FinalisedTaxRate"/> per distinct name and rate, highest rate
    /// first, the untaxed group last; an empty list when no tax was charged;
    /// <see langword="null"/> when the stored tax does not add up to
    /// <paramref name="headerTax"/> or a zero rate carries tax.
    /// </returns>
    public static IReadOnlyList<FinalisedTaxRate>? Group(
        IEnumerable<(Money NetLineAmount, IReadOnlyList<SaleLineTaxFact> TaxFacts)> lines,
        Money headerTax)
    {
        ArgumentNullException.ThrowIfNull(lines);

        var currency = headerTax.Currency;
        var zero = Money.Zero(currency);
        // Groups are keyed by name and scaled rate together, so two taxes sharing a rate but not a
        // name stay separate rows, and one name at two rates makes two rows.
        var taxedByRate = new Dictionary<(string Name, long Rate), (Money Base, Money Tax)>();

        var untaxedBase = zero;
        var lineTaxTotal = zero;

        foreach (var line in lines)
        {
            var base_ = line.NetLineAmount;
            var adjustments = line.TaxFacts;
            // A line counts as untaxed only when none of its facts carries a non-zero rate; a line
            // with zero-rate facts carrying zero tax still lands in the untaxed base.
            var anyTaxed = false;

            foreach (var adjustment in adjustments)
            {
                var rate = adjustment.Rate;

                if (rate.IsZero)
                {
                    if (adjustment.Tax.IsZero)
                    {
                        continue;
                    }

                    // A zero rate that carries tax cannot be broken down.
                    return null;
                }

                var key = (adjustment.Name, rate.ScaledRate);
                if (taxedByRate.TryGetValue(key, out var group))
                {
                    // The group's base is the sum of each fact's stored base, not the line's net
                    // amount, so a line taxed twice adds its base to both groups.
                    taxedByRate[key] = (group.Base + adjustment.Base, group.Tax + adjustment.Tax);
                }
                else
                {
                    taxedByRate[key] = (adjustment.Base, adjustment.Tax);
                }

                lineTaxTotal += adjustment.Tax;
                anyTaxed = true;
            }

            if (!anyTaxed)
            {
                // No tax at all — the whole line is untaxed base.
                untaxedBase += base_;
            }
        }

        // Checked before the empty-result test, so a zero header against non-zero stored tax
        // yields null, not an empty list.
        if (lineTaxTotal != headerTax)
        {
            // The printed tax disagrees with the stored facts — presenting it as a
            // breakdown would hide that disagreement.
            return null;
        }

        // Reached only once the totals agree, so any stored tax on a rate group is zero too;
        // untaxed lines are then dropped rather than shown alone.
        if (headerTax.IsZero)
        {
            // Nothing was taxed: no rate groups and no untaxed group.
            return [];
        }

        // Rates sort numerically by their scaled value, highest first; equal rates fall back to
        // ordinal name order so the row order is stable.
        var result = taxedByRate
            .OrderByDescending(entry => entry.Key.Rate)
            .ThenBy(entry => entry.Key.Name, StringComparer.Ordinal)
            .Select(entry => new FinalisedTaxRate(
                entry.Key.Name,
                TaxRate.FromScaledRate(entry.Key.Rate),
                entry.Value.Base,
                entry.Value.Tax))
            .ToList();

        if (!untaxedBase.IsZero)
        {
            // The untaxed group goes last, with zero tax.
            result.Add(new FinalisedTaxRate(string.Empty, TaxRate.Zero, untaxedBase, zero));
        }

        return result;
    }
}
