using System.Collections.Generic;
using TalroVia.Core.Documents;
using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Sales;

/// <summary>
/// A <see cref="SalesCart"/>'s money laid out line by line, and the cart as a whole.
/// </summary>
public readonly record struct CartCalculation(
    IReadOnlyList<CartLineCalculation> Lines,
    DocumentTotals Totals,
    long TotalQuantityScaledUnits,
    Money ItemDiscounts,
    Money InvoiceDiscount,
    Money DiscountableBasis,
    Money GroupDiscount,
    Money PromotionDiscount)
{
    /// <summary>
    /// What the whole-bill discount holds. <c>null</c> unless set.
    /// </summary>
    public Money? InvoiceDiscountHeld { get; init; }
}

/// <summary>
/// One cart item's place in its cart's calculation.
/// </summary>
public readonly record struct CartLineCalculation(
    long Id,
    Money Net,
    Money Tax,
    IReadOnlyList<Money> ComponentTax,
    Money Gross,
    Money Discount,
    Money InvoiceDiscount,
    Money GroupDiscount,
    Money PromotionDiscount)
{
    /// <summary>
    /// What the cart's promotions did to this line.
    /// </summary>
    public PromotionOutcome PromotionOutcome { get; init; }

    /// <summary>
    /// Whether the promotions were held back at the line's minimum.
    /// </summary>
    public bool PromotionHeldAtMinimum { get; init; }

    /// <summary>
    /// What priced this item's <i>unit</i>.
    /// </summary>
    public GroupPriceSource GroupPricing { get; init; }

    /// <summary>
    /// This item's gross before the cart's whole-bill discount met it.
    /// </summary>
    public Money? GrossBeforeInvoiceDiscount { get; init; }

    /// <summary>
    /// This item's own discount as held.
    /// </summary>
    public Money? OwnDiscountHeld { get; init; }

    /// <summary>
    /// This item's share of the cart's whole-bill discount as held.
    /// </summary>
    public Money? BillShareHeld { get; init; }

    /// <summary>
    /// The discount sources this line's stack applied.
    /// </summary>
    public DiscountSources StackApplied { get; init; }

    /// <summary>
    /// The discount sources this line's stack set aside.
    /// </summary>
    public DiscountSources StackSetAside { get; init; }

    /// <summary>
    /// Whether the stack left the bill-level discount out on this line.
    /// </summary>
    public bool StackBillLeftOut { get; init; }

    /// <summary>
    /// What held this line's stack back, if anything.
    /// </summary>
    public Money? StackHeldBy { get; init; }
}
