using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Sales;

/// <summary>
/// How much a line saves against its product's MRP — one figure per line,
/// so nothing counts twice and a line already at or above its MRP adds nothing.
/// </summary>
public static class MrpSavings
{
    /// <returns>
    /// How much the quantity would cost at the MRP less what it cost before the bill's discount,
    /// or <c>null</c> when there is no MRP or no saving.
    /// </returns>
    public static Money? LineSaving(Money? mrp, Quantity quantity, Money chargedBeforeBill, RoundingMode mode)
    {
        if (mrp is not { } ceiling)
        {
            return null;
        }

        try
        {
            // Rs 100 MRP over 3 units is Rs 300; charged Rs 270 saves Rs 30.
            var saving = MrpCeiling.AmountAtMrp(ceiling, quantity, mode) - chargedBeforeBill;

            // A line at or above its MRP yields null, not a negative saving.
            return saving.ScaledUnits <= 0 ? null : saving;
        }
        catch (OverflowException)
        {
            // Overflow is read as no saving, so the total stays countable.
            return null; // a total that does not fit in 64 bits has nothing left to save
        }
    }

    /// <returns>
    /// What a line saves beyond what the bill discount takes off it, or <c>null</c> when nothing is
    /// left. The bill's reach is <paramref name="invoiceDiscount"/> less
    /// <paramref name="wholeDiscount"/>.
    /// </returns>
    public static Money? Extra(Money? lineSaving, Money wholeDiscount, Money invoiceDiscount)
    {
        if (lineSaving is not { } saving)
        {
            return null;
        }

        // The bill discount landing on this line, excluding the share spread over the whole bill.
        var reach = invoiceDiscount - wholeDiscount;
        // A saving of Rs 30 with a reach of Rs 10 leaves Rs 20 extra; a reach at or over the
        // saving leaves nothing.
        var extra = saving - reach;

        return extra.ScaledUnits > 0 ? extra : null;
    }

    /// <returns>
    /// <paramref name="invoiceDiscount"/> less <paramref name="wholeDiscount"/>, or <c>null</c> when
    /// that is zero or below.
    /// </returns>
    public static Money? OwnDiscount(Money wholeDiscount, Money invoiceDiscount)
    {
        var ownDiscounts = invoiceDiscount - wholeDiscount;

        return ownDiscounts.ScaledUnits <= 0 ? null : ownDiscounts;
    }

    /// <returns>The discounts' saving plus every extra that is present.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="extras"/> is <see langword="null"/>.</exception>
    public static Money Total(Money discountsSaving, IEnumerable<Money?> extras)
    {
        ArgumentNullException.ThrowIfNull(extras);

        var total = discountsSaving;
        foreach (var extra in extras)
        {
            // Absent extras are skipped, so an empty sequence returns the discounts' saving
            // unchanged.
            if (extra is not null)
            {
                total += extra.Value;
            }
        }

        return total;
    }
}
