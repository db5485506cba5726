/*
 * Converts between a measured quantity and an amount at a unit price.
 */
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Sales;

public static class MeasuredCapture
{
    public static Money AmountFor(Money unitPrice, decimal quantity, RoundingMode mode = RoundingMode.HalfEven) =>
        unitPrice.Multiply(quantity, mode);

    public static decimal? QuantityForAmount(Money unitPrice, Money budget, int decimalPlaces)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(decimalPlaces);

        if (unitPrice.ScaledUnits <= 0 || budget.ScaledUnits <= 0 || unitPrice.Currency != budget.Currency)
        {
            return null;
        }

        decimal raw = budget.ToDecimal() / unitPrice.ToDecimal();
        // ToZero truncates instead of rounding up. For example, 10.00 at 3.00 with two places
        // gives 3.33, while 0.01 at 5.00 gives 0.00, which returns null.
        decimal rounded = decimal.Round(raw, decimalPlaces, MidpointRounding.ToZero);
        return rounded > 0 ? rounded : null;
    }
}
