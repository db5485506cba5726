namespace TalroVia.Domain.Sales;

/// <summary>
/// Which discounts the direction <em>agreed</em> for this transaction — not the ones that could
/// be allowed. <see cref="CartCalculator"/> turns these off when the bill's own total would be
/// pushed below the tax's forbidden total.
/// </summary>
/// <remarks>
/// <see cref="PromotionOffer"/> is deliberately absent from the enumeration the calculator
/// actually distributes: a promotion is resolved into discount lines <em>while the cart is being
/// built</em>, and by this calculator a percentage line is exactly a manual one. This flag is for
/// the invoice, where a cashier turning <em>every</em> discount off is a different instruction
/// from turning off only the ones the cart carries by hand.
/// </remarks>
[Flags]
public enum DiscountSources
{
    /// <summary>The transaction takes no discount.</summary>
    None = 0,

    /// <summary>
    /// A percentage promotion, already printed into the lines it removed.
    /// This calculator never reads it — it is carried only so an invoice can report it.
    /// </summary>
    PromotionOffer = 1 << 0,

    /// <summary>A discount the cashier typed on one line.</summary>
    LineDiscount = 1 << 1,

    /// <summary>The group percentage the bill's <see cref="Payment.PriceGroup"/> discounts.</summary>
    GroupDiscount = 1 << 2,

    /// <summary>
    /// A discount on the bill as a whole.
    /// Distributed over the lines, which keeps the series 1, 2, 3, … and lets a flat rate close exactly.
    /// </summary>
    InvoiceDiscount = 1 << 3,

    /// <summary>Everything, which is what a net-basis transaction takes.</summary>
    All = PromotionOffer | LineDiscount | GroupDiscount | InvoiceDiscount,
}
