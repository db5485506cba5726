using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// Turns a stored sale's lines back into the cart lines a correction's retake is built from.
/// </summary>
public static class SaleCorrectionLines
{
    /// <summary>
    /// Rebuilds every line of <paramref name="sale"/> as a cart line. Whether a price was shown with
    /// tax on it is worked out from the stored net and tax amounts. A tax-inclusive line without a
    /// promotion that carried an invoice or group discount cannot be rebuilt, and the whole mapping
    /// is refused.
    /// </summary>
    /// <param name="sale">The stored sale.</param>
    /// <param name="currency">The currency the sale's amounts are held in.</param>
    public static bool TryMap(StoredSale sale, Currency currency, out IReadOnlyList<CartLineInput> lines)
    {
        ArgumentNullException.ThrowIfNull(sale);

        // Sized to the stored line count, since every stored line yields exactly one cart line or
        // the whole mapping is refused.
        var mapped = new List<CartLineInput>(sale.Lines.Count);
        foreach (var line in sale.Lines)
        {
            // A unit stored with the line wins; otherwise a base unit is built from the stored
            // code and decimal places.
            var unit = line.RebuiltUnit ?? Unit.CreateBase(line.UnitCode, line.UnitPlaces);
            var quantity = Quantity.FromScaledUnits(line.QuantityScaled, unit);
            var unitPrice = Money.FromScaledUnits(line.UnitPriceScaled, currency);
            var taxes = line.Taxes.Select(tax => TaxRate.FromScaledRate(tax.ScaledRate)).ToList();
            IReadOnlyList<TaxRate> rates = taxes;

            // The price was tax-inclusive when net plus tax lies nearer the shelf amount than the net alone.
            var priceIsTaxInclusive = false;
            // Shelf amount for the line in scaled units, e.g. a scaled unit price of 25000 times
            // quantity 2 gives 50000.
            var gross = unitPrice.ScaledUnits * quantity.ToDecimal();
            // With no tax rates the price stays net, because net and net plus tax would be the
            // same distance from the shelf amount.
            if (rates.Count > 0)
            {
                // Worked example: shelf 50000, net 42373, tax 7627 gives distances 0 against 7627,
                // so the price is tax-inclusive.
                priceIsTaxInclusive = Math.Abs(line.NetScaled + line.TaxScaled - gross)
                                    < Math.Abs(line.NetScaled - gross);
            }

            var promotion = line.Promotion?.ToLine(currency);

            Money? minimumUnitPrice = line.Promotion?.FloorScaled is { } floor
                ? Money.FromScaledUnits(floor, currency)
                : null;

            // The manual cut is what remains of the line's total discount once invoice, group and
            // promotion shares are taken out.
            var manualScaled = Math.Abs(line.DiscountScaled
                                        - line.InvoiceDiscountScaled
                                        - line.GroupDiscountScaled
                                        - line.PromotionDiscountScaled);
            if (priceIsTaxInclusive && promotion is null)
            {
                // An invoice or group share on a tax-inclusive line without a promotion stops the
                // whole mapping, and no lines are returned.
                if (line.InvoiceDiscountScaled != 0 || line.GroupDiscountScaled != 0)
                {
                    lines = [];
                    return false;
                }
                // The manual cut is whatever the shelf amount stood above the stored gross.
                manualScaled = Math.Max(0L, (long)Math.Round(gross, MidpointRounding.AwayFromZero) - line.GrossScaled);
            }

            // A manual cut counts only when it is more than the currency's smallest unit.
            var roundedScaled = (long)(currency.SmallestUnit() * Money.ScaleFactor);
            // Scaled to four places like the stored amounts; a cut at or below one smallest unit
            // is treated as rounding, not as a manual choice.
            var manualOverStoredScaled = manualScaled > roundedScaled;

            var input = new CartLineInput
            {
                Id = line.LineNo,
                ProductUid = line.ProductUid,
                ProductName = line.ProductName,
                Sku = line.Sku,
                Quantity = quantity,
                UnitPrice = unitPrice,
                PriceIsTaxInclusive = priceIsTaxInclusive,
                TaxComponentRates = rates,
                Discount = manualScaled > 0 ? ManualDiscount.OfAmount(Money.FromScaledUnits(manualScaled, currency)) : ManualDiscount.None,
                Promotion = promotion,
                BatchUid = line.BatchUid,
                BatchNo = line.BatchNo,
                SerialUid = line.SerialUid,
                SerialNo = line.SerialNo,
                Imei2 = line.Imei2,
                WarrantyMonths = line.WarrantyMonths,
                MinimumUnitPrice = minimumUnitPrice,
                FromCorrection = true,
                Mrp = MrpCeiling.Positive(line.MrpScaled is { } stampedMrp
                    ? Money.FromScaledUnits(stampedMrp, currency)
                    : null),
            };

            // The customer's group counts as present only when it gives a discount and the sale had a customer.
            var groupDiscount = GroupOf(sale);
            // Which discount sources the rebuilt line carries, fed the group flag worked out just
            // above.
            var sources = DiscountStacking.PresentSources(input,
                groupDiscount.GivesDiscount && sale.CustomerUid != Guid.Empty);

            var answer = DiscountChoice.None;
            // A promotion that took effect beside a real manual or group cut must be rebuilt as a
            // chosen stack, or the retake would settle the conflict differently.
            if (promotion is not null && line.PromotionDiscountScaled != 0
                && (manualOverStoredScaled || line.GroupDiscountScaled != 0))
            {
                // The promotion stood together with the other cuts the line carried.
                var partners = DiscountSources.PromotionOffer;
                if (manualOverStoredScaled) partners |= DiscountSources.LineDiscount;
                if (line.GroupDiscountScaled != 0) partners |= DiscountSources.GroupDiscount;
                // When the line itself took an invoice share, the invoice joins the chosen stack;
                // otherwise the sale-level invoice discount is marked separately.
                var invoiceLastWins = line.InvoiceDiscountScaled != 0;
                answer = new DiscountChoice(sources,
                    invoiceLastWins ? partners | DiscountSources.InvoiceDiscount : partners,
                    sale.InvoiceDiscountScaled != 0 && !invoiceLastWins);
            }
            else if (promotion is not null && DiscountStacking.IsConflict(sources))
            {
                // The promotion alone was the answer.
                answer = new DiscountChoice(sources, DiscountSources.None, false);
            }

            // The choice is attached last because it depends on the finished input.
            mapped.Add(input with { DiscountChoice = answer });
        }

        // Only reached when every line mapped.
        lines = mapped;
        return true;
    }

    /// <summary>
    /// No group uid means no group discount, whatever the stored name or percentage.
    /// </summary>
    internal static CustomerGroupDiscount GroupOf(StoredSale sale) =>
        sale.CustomerGroupUid == Guid.Empty
            ? CustomerGroupDiscount.None
            : CustomerGroupDiscount.Of(sale.CustomerGroupUid, sale.CustomerGroupName,
                sale.CustomerGroupScaledPercentage);
}
