/*
 * Checks CartCalculator.Recalculate on whole-unit lines: line discounts and tax, and an
 * invoice-level discount shared over the lines in proportion to their value.
 */
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Tests.Domain;

public sealed class CartTests
{
    private static readonly Unit Each = Unit.CreateBase("EA", 0);

    private static Money Rs(decimal amount) => Money.FromDecimal(amount, Currency.Pkr);

    private static CartLineInput Line(long id, decimal quantity, decimal price, decimal taxPercent, ManualDiscount discount = default) => new()
    {
        Id = id,
        ProductUid = Guid.NewGuid(),
        ProductName = "Item " + id,
        Quantity = Quantity.FromDecimal(quantity, Each),
        UnitPrice = Rs(price),
        TaxComponentRates = [TaxRate.FromPercent(taxPercent)],
        Discount = discount,
    };

    [Fact]
    public void A_sale_totals_its_lines_with_discounts_and_tax()
    {
        // The first line is 2 × 100 = 200 net, and its expected -20 makes the discount 10%. Tax of
        // 17% on the remaining 180 is 30.60, and with the second line's 50 the total is 180 +
        // 30.60 + 50 = 260.60.
        CartCalculation cart = CartCalculator.Recalculate(
            [Line(1, 2, 100m, 17m, ManualDiscount.OfPercentage(10_0000)), Line(2, 1, 50m, 0m)],
            Currency.Pkr, RoundingMode.HalfAwayFromZero, RoundOffPolicy.None);

        Assert.Equal((Rs(200m), Rs(-20m), Rs(30.60m)), (cart.Lines[0].Net, cart.Lines[0].Discount, cart.Lines[0].Tax));
        Assert.Equal(Rs(50m), cart.Lines[1].Gross);
        Assert.Equal(Rs(260.60m), cart.Totals.Total);
    }

    [Fact]
    public void An_invoice_discount_is_shared_over_the_lines_by_their_value()
    {
        // The 40 off splits 3:1 by value into 30 and 10, leaving 400 - 40 = 360.
        CartCalculation cart = CartCalculator.Recalculate(
            [Line(1, 1, 300m, 0m), Line(2, 1, 100m, 0m)],
            Currency.Pkr, RoundingMode.HalfAwayFromZero, RoundOffPolicy.None,
            invoiceDiscount: ManualDiscount.OfAmount(Rs(40m)));

        Assert.Equal(Rs(360m), cart.Totals.Total);
        Assert.Equal((Rs(-30m), Rs(-10m)), (cart.Lines[0].InvoiceDiscount, cart.Lines[1].InvoiceDiscount));
    }
}
