namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The promotion wording that is not a sale line's own: the counter's notices and
/// the receipt's promotion total and line note.
/// </summary>
public static class PromotionCounterStringKeys
{
    /// <summary>
    /// The counter's notices name the promotion keys under "sales", and the receipt's under
    /// "receipt".
    /// </summary>
    public static readonly ResourceKey Applied = ResourceKey.For("sales.promotion.applied");

    /// <summary>
    /// A promotion that lost to a manual discount, told apart from one that lost to a group
    /// discount.
    /// </summary>
    public static readonly ResourceKey BeatenByManual = ResourceKey.For("sales.promotion.beaten-by-manual");

    /// <summary>
    /// Applied, but the price was held at the product's minimum price.
    /// </summary>
    public static readonly ResourceKey AppliedHeldAtMinimum = ResourceKey.For("sales.promotion.applied-held-at-minimum");

    public static readonly ResourceKey BeatenByGroup = ResourceKey.For("sales.promotion.beaten-by-group");
    public static readonly ResourceKey Replaced = ResourceKey.For("sales.promotion.replaced");

    // The receipt's own promotion wording: the total and the line note printed under a
    // discounted item.
    public static readonly ResourceKey ReceiptTotal = ResourceKey.For("receipt.promotion.total");
    public static readonly ResourceKey ReceiptLine = ResourceKey.For("receipt.promotion.line");
}
