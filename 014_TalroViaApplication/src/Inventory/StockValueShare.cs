using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The shop's stock value <b>by where the stock sits</b>: a location's own value
/// apportioned over the products it holds in proportion to their units there -
/// see <see cref="ViewStockValueOperation"/>.
/// </summary>
[EditionFeature(Feature.FefoGate)]
public static class StockValueShare
{
    /// <summary>
    /// Split <paramref name="total"/> over <paramref name="partScaledUnits"/> in
    /// proportion to the units of <paramref name="wholeScaledUnits"/> they make up,
    /// so the shares sum to <paramref name="total"/> exactly.
    /// <para>
    /// Running, <i>not</i> per part: each share is the whole's share due <b>up to</b>
    /// it less what the shares before it received, so no share strays from its ideal
    /// proportion by more than one minor unit and the last share is what is left over
    /// rather than the remainder a discarded rounding would lose.
    /// </para>
    /// <para>
    /// A negative part is a caller error, not something to net against the others.
    /// A whole carried at no positive units leaves nothing to weight by, so every
    /// share is zero.
    /// </para>
    /// </summary>
    public static IReadOnlyList<Money> Split(Money total, long wholeScaledUnits, IReadOnlyList<long> partScaledUnits)
    {
        ArgumentNullException.ThrowIfNull(partScaledUnits);

        var shares = new Money[partScaledUnits.Count];
        if (wholeScaledUnits <= 0)
        {
            Array.Fill(shares, Money.Zero(total.Currency));
            return shares;
        }

        // Accumulate in whole units while rounding each cumulative amount once: the
        // proportion is rounded to a minor unit exactly once, so rounding error cannot
        // grow with the number of parts.
        long cumulativeUnits = 0;
        long cumulativeMinor = 0;
        for (var i = 0; i < partScaledUnits.Count; i++)
        {
            if (partScaledUnits[i] < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(partScaledUnits),
                    partScaledUnits[i],
                    "A part of a position cannot be negative: batch_position carries CHECK (qty_e6 >= 0), and a negative share would value a consignment the shop does not hold.");
            }

            cumulativeUnits = checked(cumulativeUnits + partScaledUnits[i]);

            // Decimal rounds to nearest rather than by binary representation.
            var due = (long)decimal.Round(
                total.ScaledUnits * (decimal)cumulativeUnits / wholeScaledUnits,
                decimals: 0,
                MidpointRounding.AwayFromZero);
            shares[i] = Money.FromScaledUnits(checked(due - cumulativeMinor), total.Currency);
            cumulativeMinor = due;
        }

        return shares;
    }
}
