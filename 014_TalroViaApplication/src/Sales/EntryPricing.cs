using TalroVia.Application.Catalog;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Sales;

/// <summary>
/// The decisions that precede making a line, so manual entry and a scan make the same ones.
/// </summary>
/// <remarks>
/// <see cref="ForProduct"/> decides what a product entry prices at, <see cref="ForLevel"/> what a
/// pack level prices at, and <see cref="ForEmbedded"/> what an embedded barcode prices at.
/// </remarks>
public static class EntryPricing
{
    /// <summary>
    /// Decides a product entry's pricing for a count of <paramref name="unit"/> the caller has
    /// already decided on.
    /// </summary>
    /// <param name="product">The scanned or chosen product.</param>
    /// <param name="unit">The unit the entry is measured in, as the caller decided it.</param>
    /// <param name="quantity">The count of <paramref name="unit"/> the entry makes.</param>
    public static LinePricing ForProduct(Product product, Unit unit, decimal quantity)
    {
        ArgumentNullException.ThrowIfNull(product);
        ArgumentNullException.ThrowIfNull(unit);

        // Zero and negative quantities are refused before the price is looked up, so NotPositive
        // wins over NoPriceSet.
        if (quantity <= 0)
        {
            return new LinePricing(LinePricingVerdict.NotPositive, default, default, false);
        }

        PriceResolution price = PriceResolver.Resolve(product);
        if (price.Verdict != PriceResolutionVerdict.Resolved)
        {
            // Tax side comes from the resolution even when unresolved, so the caller can still
            // display it.
            return new LinePricing(
                LinePricingVerdict.NoPriceSet, default, default, price.IsTaxInclusive);
        }

        if (!TryQuantity(quantity, unit, out Quantity entered))
        {
            return new LinePricing(
                LinePricingVerdict.PrecisionRefused, default, default, price.IsTaxInclusive);
        }

        return new LinePricing(LinePricingVerdict.Priced, entered, price.Price, price.IsTaxInclusive);
    }

    /// <summary>
    /// Decides what raising <paramref name="count"/> of <paramref name="level"/> prices at. The
    /// level carries its own price, never the product's; <paramref name="levelUnit"/> is the unit
    /// the count is measured in.
    /// </summary>
    /// <remarks>
    /// A count that cannot be carried into the base unit is refused exactly like one whose own
    /// amount is out of range: both are <see cref="LinePricingVerdict.PrecisionRefused"/>.
    /// </remarks>
    public static LinePricing ForLevel(Product product, PackLevel level, Unit levelUnit, decimal count)
    {
        ArgumentNullException.ThrowIfNull(product);
        ArgumentNullException.ThrowIfNull(level);
        ArgumentNullException.ThrowIfNull(levelUnit);

        // The refusal order is fixed: non-positive, archived, not sold, no price, unsellable,
        // precision; each refusal still carries the level's Uid.
        if (count <= 0)
        {
            return new LinePricing(
                LinePricingVerdict.NotPositive, default, default, product.PriceIsTaxInclusive,
                level.Uid);
        }

        if (level.IsArchived)
        {
            return new LinePricing(
                LinePricingVerdict.PackArchived, default, default, product.PriceIsTaxInclusive,
                level.Uid);
        }

        // Sold is checked before priced.
        if (!level.IsSold)
        {
            return new LinePricing(
                LinePricingVerdict.PackNotSold, default, default, product.PriceIsTaxInclusive,
                level.Uid);
        }

        if (level.SellPrice is not { } unitPrice)
        {
            return new LinePricing(
                LinePricingVerdict.PackNoPrice, default, default, product.PriceIsTaxInclusive,
                level.Uid);
        }

        // Serial-tracked products, products that do not affect stock and invalid factors cannot
        // sell by level.
        if (product.SerialTracked || !product.AffectsStock || !PackLevel.IsValidFactor(level.Factor))
        {
            return new LinePricing(
                LinePricingVerdict.PackUnsellable, default, default, product.PriceIsTaxInclusive,
                level.Uid);
        }

        // Building the quantity in the level unit can pass while the base conversion overflows,
        // e.g. a large count times a large factor; both failures share PrecisionRefused.
        if (!TryQuantity(count, levelUnit, out Quantity entered) || !FitsBase(entered))
        {
            return new LinePricing(
                LinePricingVerdict.PrecisionRefused, default, default, product.PriceIsTaxInclusive,
                level.Uid);
        }

        // The price is the level's own sell price while the tax side stays the product's.
        return new LinePricing(
            LinePricingVerdict.Priced, entered, unitPrice, product.PriceIsTaxInclusive,
            level.Uid);
    }

    /// <summary>
    /// Whether <paramref name="quantity"/> survives conversion into the base unit without
    /// overflowing.
    /// </summary>
    private static bool FitsBase(Quantity quantity)
    {
        // Conversion is run only for its overflow check; the base quantity is discarded.
        try
        {
            quantity.ToBase();
            return true;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// What an embedded-data barcode prices a line at, given the number of labels behind it.
    /// </summary>
    /// <remarks>
    /// A piece count prices at the embedded value per piece; any other reading is multiplied by the
    /// label count and priced at the product's own price.
    /// </remarks>
    public static LinePricing ForEmbedded(
        Product product, Unit unit, EmbeddedBarcodeReading reading, decimal labels, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(product);
        ArgumentNullException.ThrowIfNull(unit);

        // A reading that did not decode is a caller error and throws, unlike every other refusal
        // here, which returns a verdict.
        if (!reading.IsDecoded)
        {
            throw new ArgumentException(
                "An embedded reading that did not decode cannot price a line. The router must fall through " +
                "to the next stage rather than calling this (BR9, spec section 6.6).",
                nameof(reading));
        }

        // Both the label count and the embedded value must be positive; either at zero or below
        // gives NotPositive.
        if (labels <= 0 || reading.Value <= 0)
        {
            return new LinePricing(
                LinePricingVerdict.NotPositive, default, default, product.PriceIsTaxInclusive);
        }

        if (reading.Kind == EmbeddedDataKind.Quantity)
        {
            // A piece count means nothing against a unit that counts fractions.
            if (unit.DecimalPlaces > 0)
            {
                return new LinePricing(
                    LinePricingVerdict.QuantityNotOnLabel, default, default, product.PriceIsTaxInclusive);
            }

            Money unitPrice;
            try
            {
                // An embedded value out of range for the currency becomes PrecisionRefused instead
                // of an exception.
                unitPrice = Money.FromDecimal(reading.Value, currency);
            }
            catch (ArgumentOutOfRangeException)
            {
                return new LinePricing(
                    LinePricingVerdict.PrecisionRefused, default, default, product.PriceIsTaxInclusive);
            }

            // The quantity is the label count itself, each piece priced at the embedded value; the
            // product's price is never consulted on this path.
            return TryQuantity(labels, unit, out Quantity pieces)
                ? new LinePricing(
                    LinePricingVerdict.Priced, pieces, unitPrice, product.PriceIsTaxInclusive)
                : new LinePricing(
                    LinePricingVerdict.PrecisionRefused, default, default, product.PriceIsTaxInclusive);
        }

        // Any non-piece reading is a quantity, so the product's own price is needed here, unlike
        // the piece path.
        PriceResolution price = PriceResolver.Resolve(product);
        if (price.Verdict != PriceResolutionVerdict.Resolved)
        {
            return new LinePricing(
                LinePricingVerdict.NoPriceSet, default, default, price.IsTaxInclusive);
        }

        // For example a reading of 1.25 on 3 labels makes 3.75 of the unit; a product that fails
        // to overflow check still yields PrecisionRefused.
        return TryQuantity(reading.Value * labels, unit, out Quantity quantity)
            ? new LinePricing(LinePricingVerdict.Priced, quantity, price.Price, price.IsTaxInclusive)
            : new LinePricing(
                LinePricingVerdict.PrecisionRefused, default, default, price.IsTaxInclusive);
    }

    /// <summary>Builds a quantity, or reports that the amount is out of range for the unit.</summary>
    private static bool TryQuantity(decimal amount, Unit unit, out Quantity quantity)
    {
        // Only out-of-range amounts are turned into false; any other exception from the quantity
        // factory still propagates.
        try
        {
            quantity = Quantity.FromDecimal(amount, unit);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            quantity = default;
            return false;
        }
    }
}
