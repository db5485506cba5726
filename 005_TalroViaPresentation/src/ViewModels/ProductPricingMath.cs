using System.Globalization;
using TalroVia.Core.Monetary;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The pricing panels' own integer-cent arithmetic, kept free of localized
/// display text so it is testable in its own TFM (decimal is exact, so there is no
/// floating point).</summary>
public static class ProductPricingMath
{
    /// <summary>Reads an entered tax percent: the whole [0, 100], with at most two
    /// decimal places (the column's <c>DECIMAL(5,2)</c> is the outer limit), in the
    /// invariant dot separator. The unbounded <see cref="decimal" /> backing type
    /// only means the value cannot overflow. Nothing else is accepted, so what is
    /// previewed is exactly what will be saved.</summary>
    public static bool TryReadPercent(string? text, out decimal percent)
    {
        percent = 0m;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        // Only a decimal point is allowed, so signs, thousands separators and exponents are
        // refused. Rounding to two places and comparing drops "7.125" but keeps "7.10".
        if (!decimal.TryParse(text.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture,
                out var value)
            || value is < 0m or > MaximumTaxPercent || decimal.Round(value, 2) != value)
        {
            return false;
        }

        percent = value;
        return true;
    }

    /// <summary>Largest percent the catalog stores: <c>DECIMAL(5,2)</c>.</summary>
    public const decimal MaximumTaxPercent = 100m;

    /// <summary>How a percent is read back into its box (invariant, dot separator).</summary>
    public static string PercentText(decimal percent) =>
        percent.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Formats a markup percent for the HC chip.</summary>
    public static string MarkupText(decimal percent) =>
        percent.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>The tax inside an entered tax-inclusive price, at the chip's rate.</summary>
    public static TaxComponents Included(Money price, decimal percent) =>
        TaxInclusivePrice.Decompose(price, TaxRate.FromPercent(percent), RoundingMode.HalfAwayFromZero);

    /// <summary>Tax added on top of an entered tax-exclusive price, and the total a
    /// cashier pays. Rounded by the same rule the checkout saves and prints with —
    /// a chip that says "0.46" while the pricing panel writes "0.45" is how two
    /// products lose a cent against what the receipt shows.</summary>
    public static (Money Tax, Money Total) AddedOnTop(Money price, decimal percent)
    {
        // The percent is divided by 100 before multiplying, so 10 on 4.55 gives 0.455 and rounds
        // half away from zero to 0.46. The total then adds that rounded tax, never the unrounded
        // one.
        var tax = price.Multiply(percent / 100m, RoundingMode.HalfAwayFromZero)
            .RoundTaxComponent(RoundingMode.HalfAwayFromZero).Value;
        return (tax, price + tax);
    }

    /// <summary>The mark-up = earning ÷ cost, rounded half-up to 0.1.
    /// <see langword="null" /> when there is no cost to compare with.
    /// The base must cover the cost: selling below it earns NOTHING (the operator keeps
    /// the price), so a negative mark-up would be a figure nobody decided to show.</summary>
    public static decimal? MarkupOf(Money basePrice, Money cost)
    {
        var costValue = cost.ToDecimal();
        // A zero or negative cost gives no ratio to show, and dividing by zero would throw.
        if (costValue <= 0m)
        {
            return null;
        }

        var markup = basePrice.ToDecimal() - costValue;
        // A base below cost yields null rather than a negative figure. Base 12.00 over cost 9.00
        // gives 3 ÷ 9 × 100 = 33.33…, shown as 33.3.
        return markup < 0m ? null
            : decimal.Round(markup / costValue * 100m, 1, MidpointRounding.AwayFromZero);
    }

    /// <summary>The cost a cost-less product works out to at its current base price and
    /// mark-up: <c>base ÷ (1 + mark-up ÷ 100)</c>. <see langword="null" /> for a negative
    /// mark-up, which lands ABOVE the base price — selling under its own cost; nothing
    /// here sells at a loss on purpose.</summary>
    public static Money? CostOf(Money basePrice, decimal markupPercent, Currency currency)
    {
        // A negative mark-up would put the cost above the base price, so it returns null rather
        // than a loss-making cost.
        if (markupPercent < 0m)
        {
            return null;
        }

        // The result is rounded to the currency's own places before it becomes money. Base 10.00
        // at 33.3 percent gives 10 ÷ 1.333 = 7.5018…, stored as 7.50.
        var cost = decimal.Round(basePrice.ToDecimal() / (1m + markupPercent / 100m),
            currency.DecimalPlaces, MidpointRounding.AwayFromZero);
        return Money.FromDecimal(cost, currency);
    }

    /// <summary>The earning (base price − cost) and the margin measured against the
    /// base price; <see langword="null" /> when there is no base price to compare with.</summary>
    public static (Money Earning, decimal? MarginPercent) Earning(Money basePrice, Money cost)
    {
        var earning = basePrice - cost;
        var basePriceValue = basePrice.ToDecimal();
        // The margin is measured against the price, not the cost. Base 12.00 with earning 3.00
        // gives 25.0, against a mark-up of 33.3 for the same pair.
        var marginPercent = basePriceValue <= 0m
            ? (decimal?)null
            : decimal.Round(earning.ToDecimal() / basePriceValue * 100m, 1, MidpointRounding.AwayFromZero);
        return (earning, marginPercent);
    }
}
