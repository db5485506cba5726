namespace TalroVia.Core.Monetary;

/// <summary>
/// The pieces a gross, tax-inclusive price splits into.
/// </summary>
/// <param name="Net">The price before tax.</param>
/// <param name="Tax">The tax on it.</param>
/// <param name="Gross">The price as charged; <c>Net</c> + <c>Tax</c>.</param>
public readonly record struct TaxComponents(Money Net, Money Tax, Money Gross);

/// <summary>The one place a tax-inclusive price is decomposed into net and tax.</summary>
public static class TaxInclusivePrice
{
    /// <summary>
    /// Splits <paramref name="gross"/> — a price that ALREADY includes tax — into the
    /// net and the tax inside it, at <paramref name="rate"/>.
    /// </summary>
    /// <remarks>
    /// A zero rate returns <paramref name="gross"/> itself as the net, with zero tax
    /// and no rounding. Otherwise the net is rounded, and the tax is whatever is
    /// left of the gross, so <c>Net</c> + <c>Tax</c> always adds up to it.
    /// </remarks>
    public static TaxComponents Decompose(
        Money gross, TaxRate rate, RoundingMode mode = RoundingMode.AwayFromZero)
    {
        // A zero rate skips division and rounding, so the gross comes back unchanged.
        if (rate.IsZero)
        {
            return new TaxComponents(gross, Money.Zero(gross.Currency), gross);
        }

        // Dividing by one plus the fraction backs the tax out of the gross; a fraction of 0.24
        // divides by 1.24.
        var net = gross.Divide(decimal.One + rate.ToFraction(), mode);

        var rounded = net.RoundTaxComponent(mode).Value;

        // Tax is the remainder, not rounded on its own, so Net + Tax equals the gross exactly; a
        // rounded net of 8.06 from 10.00 leaves 1.94.
        var tax = gross - rounded;

        return new TaxComponents(rounded, tax, gross);
    }

    /// <summary>
    /// Splits <paramref name="gross"/> — a price that ALREADY includes tax — at the sum of
    /// <paramref name="rates"/>, as <see cref="Decompose"/> does, and shares the tax out over the
    /// rates, one component per rate.
    /// </summary>
    /// <remarks>
    /// The components are shared in proportion to the rates and add up to the tax exactly (see
    /// <see cref="Money.Allocate(long[])"/>); where every rate is zero there is no tax, and each
    /// component is zero. No rates gives the gross back as the net with no components.
    /// </remarks>
    /// <returns>The split at the summed rate, and the tax of each rate in the order given.</returns>
    public static (TaxComponents Totals, Money[] Components) DecomposeComponents(
        Money gross, ReadOnlySpan<TaxRate> rates, RoundingMode mode = RoundingMode.AwayFromZero)
    {
        if (rates.IsEmpty)
        {
            return (Decompose(gross, TaxRate.Zero, mode), []);
        }

        // The rates are summed at their own scale, so 10% and 5% decompose as one 15%.
        var weights = new long[rates.Length];
        long summed = 0;
        for (var i = 0; i < rates.Length; i++)
        {
            weights[i] = rates[i].ScaledRate;
            summed = checked(summed + weights[i]);
        }

        var total = Decompose(gross, TaxRate.FromScaledRate(summed), mode);
        var components = summed == 0
            ? total.Tax.Allocate(rates.Length)
            : total.Tax.Allocate(weights);
        return (total, components);
    }
}
