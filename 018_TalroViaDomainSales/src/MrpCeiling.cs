using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Sales;

/// <summary>
/// The total a quantity of a product may not be charged beyond.
/// </summary>
/// <remarks>
/// <para>MRP is the product's tax-inclusive ceiling. It is enforced on the calculated figure
/// rather than the raw product, because the MRP applies to what the line is charged, not to the
/// pre-tax base.</para>
/// </remarks>
public static class MrpCeiling
{
    /// <returns>
    /// <see langword="null"/> when the product has no MRP on record, or one of zero or below; either
    /// way there is no ceiling to enforce.
    /// </returns>
    public static Money? Positive(Money? stored)
    {
        // A zero or negative MRP is treated as no MRP, not as a ceiling of zero.
        return stored is { ScaledUnits: > 0 }
            ? stored.Value
            : null;
    }

    /// <summary>
    /// The figure a line of this quantity may not be charged beyond.
    /// </summary>
    /// <remarks>
    /// An MRP sits per base unit, so its total over the quantity is the product of the two, rounded
    /// as a line total with the given mode.
    /// </remarks>
    public static Money AmountAtMrp(Money mrp, Quantity quantity, RoundingMode mode)
    {
        // Rs 99.99 over 3 units gives Rs 299.97 before the line-total rounding; a non-null result
        // from RoundLineTotal is assumed.
        return mrp.Multiply(quantity.ToDecimal(), mode).RoundLineTotal(mode)!.Value;
    }

    /// <returns>
    /// <see langword="true"/> when the line's pre-discount charge is greater than the MRP ceiling for
    /// its quantity, e.g. 10 units at Rs 150 each against an MRP of Rs 100.
    /// </returns>
    /// <exception cref="CartCalculationException">The line's figures do not fit a scale-4 Int64.</exception>
    public static bool Exceeds(CartLineInput line, Currency currency, RoundingMode mode)
    {
        ArgumentNullException.ThrowIfNull(line);

        if (line.Mrp is not { } mrp)
        {
            return false;
        }

        try
        {
            // Overflow is rewrapped so the caller sees a calculation fault naming the line.
            return Exceeds(line, mrp, currency, mode);
        }
        catch (OverflowException thrown)
        {
            throw new CartCalculationException(
                CartCalculationFault.QuantityRange,
                FormattableString.Invariant($"Line '{line.ProductName}' at {line.Quantity} against an MRP of {mrp} does not fit a scale-4 Int64."),
                thrown);
        }
    }

    /// <param name="mrp">
    /// The value to measure the line against. <see cref="Exceeds(CartLineInput,Currency,RoundingMode)"/>
    /// reads it from the line.
    /// </param>
    public static bool Exceeds(CartLineInput line, Money mrp, Currency currency, RoundingMode mode)
    {
        ArgumentNullException.ThrowIfNull(line);

        // A line priced in a currency other than the configured one has no comparable ceiling here.
        if (mrp.Currency != currency)
        {
            return false;
        }

        var charged = CartCalculator.GrossBeforeDiscounts(line, currency, mode);
        // Only a strictly greater charge exceeds, so a line charged exactly at its MRP stands.
        return charged.ScaledUnits > AmountAtMrp(mrp, line.Quantity, mode).ScaledUnits;
    }

    /// <summary>
    /// Whether a price being saved is over its MRP, once its tax is added.
    /// </summary>
    /// <remarks>
    /// A price and a ceiling in different currencies have no comparable total, as a line's do not.
    /// </remarks>
    public static bool ExceedsAtSave(Money price, bool priceIsTaxInclusive, IReadOnlyList<TaxRate> rates, Money mrp, RoundingMode mode = RoundingMode.MidpointAwayFromZero)
    {
        ArgumentNullException.ThrowIfNull(rates);

        // A price already over the MRP before any tax is over it after.
        if (price.Currency == mrp.Currency && price.ScaledUnits > mrp.ScaledUnits)
        {
            return true;
        }

        // A tax-inclusive price, or one with no rates, is already the final figure. Otherwise the
        // price is put through the calculator as a one-unit line, so the figure compared is exactly
        // what a line reads.
        if (priceIsTaxInclusive || rates.Count == 0 || price.Currency != mrp.Currency)
        {
            return false;
        }

        // A quantity of 1 in a base unit with no decimals makes the line's gross the taxed unit
        // price.
        var line = new CartLineInput
        {
            Id = 1,
            ProductUid = Guid.Empty,
            ProductName = string.Empty,
            Quantity = Quantity.FromDecimal(1m, Unit.CreateBase("unit", 0)),
            UnitPrice = price,
            PriceIsTaxInclusive = false,
            TaxComponentRates = rates,
        };

        try
        {
            var charged = CartCalculator.GrossBeforeDiscounts(line, price.Currency, mode);
            return charged.ScaledUnits > mrp.ScaledUnits;
        }
        catch (Exception thrown) when (thrown is OverflowException or CartCalculationException)
        {
            // A figure that does not fit is over whatever it is measured against.
            return true;
        }
    }

    /// <summary>
    /// A copy of the line now put through at its MRP, tax-inclusive — what a line that exceeds the
    /// ceiling is repriced to.
    /// </summary>
    /// <exception cref="InvalidOperationException"><see cref="CartLineInput.Mrp"/> is not set.</exception>
    public static CartLineInput PricedAtMrp(CartLineInput line)
    {
        ArgumentNullException.ThrowIfNull(line);

        if (line.Mrp is not { } mrp)
        {
            throw new InvalidOperationException("A line with no MRP has no ceiling to be priced at (CAT-MRP-003).");
        }

        // Marked tax-inclusive so the MRP is the charged figure and tax is worked out of it, not
        // added on top.
        return line with
        {
            UnitPrice = mrp,
            PriceIsTaxInclusive = true,
        };
    }
}
