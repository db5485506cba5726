using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// Prices an unknown return line by running it through a disposable reference cart:
/// resolve + <see cref="ProductEntryRouter"/>, the customer group is applied, and
/// the line's own math yields the line total and tax. Nothing here is billed or
/// persisted — the cart instance is discarded.
/// </summary>
public sealed class ScratchCartNoReceiptPricing : INoReceiptPricing
{
    private readonly ProductEntryRouter router;
    private readonly Func<SalesCart> newCart;
    private readonly Func<Guid, (string Name, CustomerGroupDiscount Discount)> customer;

    public ScratchCartNoReceiptPricing(
        ProductEntryRouter router,
        Func<SalesCart> newCart,
        Func<Guid, (string Name, CustomerGroupDiscount Discount)> customer)
    {
        ArgumentNullException.ThrowIfNull(router);
        ArgumentNullException.ThrowIfNull(newCart);
        ArgumentNullException.ThrowIfNull(customer);
        this.router = router;
        this.newCart = newCart;
        this.customer = customer;
    }

    /// <summary>
    /// Returns the ex-VAT line value of an unreceipted return, with the resolution's tax group and
    /// rate.
    /// </summary>
    public NoReceiptQuote Quote(Guid productUid, Guid packLevelUid, Guid customerUid)
    {
        var resolution = router.PriceForReturn(productUid, packLevelUid);
        if (resolution.Verdict != LinePricingVerdict.Priced || resolution.Request is null)
        {
            // Any verdict other than Priced passes through unchanged, with a zero total, no tax
            // group and a zero rate.
            return new NoReceiptQuote(
                resolution.Verdict, default(Money), resolution.Quantity, Guid.Empty, 0);
        }

        var cart = newCart();
        // Guid.Empty means an anonymous return; only a known customer brings a group discount,
        // which changes the line total and tax.
        if (customerUid != Guid.Empty)
        {
            var (name, discount) = customer(customerUid);
            cart.SetCustomer(customerUid, name, discount);
        }

        var result = cart.AddLine(resolution.Request.Value);
        // A routed price that the cart still refuses is reported as NoPriceSet, so callers see a
        // single "not priced" outcome.
        if (!result.Added || cart.Lines.Count == 0)
        {
            return new NoReceiptQuote(
                LinePricingVerdict.NoPriceSet, default(Money), resolution.Quantity, Guid.Empty, 0);
        }

        // The cart got exactly one line, so an out-of-range index falls back to the first line
        // rather than throwing.
        var line = cart.Lines[
            result.LineIndex >= 0 && result.LineIndex < cart.Lines.Count ? result.LineIndex : 0];

        // Negative totals (a full overall discount) are clamped to zero. The recorded
        // tax rate and group are the resolution's.
        Money exVatTotal = line.PriceIsTaxInclusive
            ? line.LineTotal
            : line.LineTotal - line.Tax;
        if (exVatTotal.ScaledUnits < 0)
        {
            exVatTotal = Money.Zero(exVatTotal.Currency);
        }

        return new NoReceiptQuote(
            LinePricingVerdict.Priced,
            exVatTotal,
            resolution.Quantity,
            resolution.TaxGroupUid,
            resolution.TaxRateBasisPoints);
    }

    public Money IndicativeTax(
        Guid productUid, Guid packLevelUid, Quantity quantity, Money unitPrice)
    {
        // Same scratch pipeline with the cashier's active price substituted.
        var resolution = router.PriceForReturn(productUid, packLevelUid);
        if (resolution.Verdict != LinePricingVerdict.Priced || resolution.Request is null)
        {
            // An unpriceable product yields zero tax in the cashier's currency, not an error.
            return Money.Zero(unitPrice.Currency);
        }

        var cart = newCart();
        // The with-copy keeps the routed product and tax data and replaces only quantity, price
        // and the price-path fields, so the routed request is left untouched.
        var result = cart.AddLine(resolution.Request.Value with
        {
            Quantity = quantity,
            UnitPrice = unitPrice,
            // The substituted active price supersedes the routed pricing path.
            // Indicative tax only — neither is persisted.
            Promotion = null,
            MinimumUnitPrice = null
        });
        return result.Added && cart.Lines.Count > 0
            ? cart.Lines[0].Tax
            : Money.Zero(unitPrice.Currency);
    }
}
