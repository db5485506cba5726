namespace TalroVia.Application.Sales;

using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Sales;

/// <summary>
/// What taking a sale back is WORTH on the sale being refunded, sharing ONE proportional run with the return
/// itself.
/// </summary>
/// <remarks>
/// Each line is valued with the same <see cref="ReturnProportion.Of"/> run a return uses for the units it takes
/// back, so a return can never be valued at more or less than what it takes back.
/// </remarks>
public static class ReturnValuation
{
    /// <summary>
    /// The value of the chosen returns: its goods, its tax, and the two together.
    /// </summary>
    /// <param name="sale">The sale being taken back.</param>
    /// <param name="chosenScaledUnits">
    /// Scaled units chosen back, by line UID; an absent line chooses none. Counts are integer units.
    /// </param>
    /// <param name="remainingScaledUnits">
    /// What is left to return on each line, by line UID; an absent line has nothing left to return.
    /// </param>
    /// <param name="currency">The currency the totals are kept in.</param>
    public static (Money Goods, Money Tax, Money Gross) Of(
        SaleHistoryDocument sale,
        IReadOnlyDictionary<Guid, long> chosenScaledUnits,
        IReadOnlyDictionary<Guid, long> remainingScaledUnits,
        Currency currency)
    {
        ArgumentNullException.ThrowIfNull(sale);
        ArgumentNullException.ThrowIfNull(chosenScaledUnits);
        ArgumentNullException.ThrowIfNull(remainingScaledUnits);

        var goods = Money.Zero(currency);
        var tax = Money.Zero(currency);

        foreach (var line in sale.Lines)
        {
            if (!chosenScaledUnits.TryGetValue(line.Uid, out var chosen) || chosen <= 0)
            {
                continue;
            }

            var remaining = Math.Clamp(remainingScaledUnits.GetValueOrDefault(line.Uid), 0L, line.Quantity.ScaledUnits);
            var taken = Math.Min(chosen, remaining);

            // Nothing left to take back on this line.
            if (taken == 0)
            {
                continue;
            }

            var takenQuantity = Quantity.FromScaledUnits(taken, line.Quantity.Unit);
            var proportion = ReturnProportion.Of(
                line.Quantity,
                Quantity.FromScaledUnits(line.Quantity.ScaledUnits - remaining, line.Quantity.Unit),
                takenQuantity,
                line.Net,
                line.Discount,
                line.Tax);

            goods += proportion.Item3;
            tax += proportion.Item2;
        }

        return (goods, tax, goods + tax);
    }
}
