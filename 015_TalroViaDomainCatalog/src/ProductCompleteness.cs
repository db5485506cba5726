using System;
using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Catalog;

/// <summary>
/// The rule that decides whether a product can be sold, counted and priced.
/// </summary>
/// <remarks>
/// <para>A product needs a category.  Unless it is sold as serial-tracked devices, it also needs a sales-tax class,
/// either its own or one given by its category, and, unless it has variants, a positive price of its own.</para>
/// </remarks>
public static class ProductCompleteness
{
    /// <summary>
    /// What is missing from a single product, or <see cref="ProductGaps.None"/> when nothing is.
    /// </summary>
    /// <param name="categoryUid">The product's category, when it stands in one.</param>
    /// <param name="productTaxGroupUid">The product's own tax class, when it has one.</param>
    /// <param name="categoryTaxGroupUid">The tax class its category gives it, when that category is classed.</param>
    /// <param name="tracksDevices">Whether the product is sold as named devices, each with its own serial.</param>
    /// <param name="hasVariants">Whether the product has variants, and so sells through one of them rather than
    /// through a price of its own.</param>
    /// <param name="price">The product's own price, when it has one.</param>
    public static ProductGaps Gaps(Guid? categoryUid, Guid? productTaxGroupUid, Guid? categoryTaxGroupUid,
        bool tracksDevices, bool hasVariants, Money? price)
    {
        // Gaps are flags, so every missing item is reported together. A device-tracked product
        // with no category yields only Category, because the other two checks skip device-tracked
        // products.
        ProductGaps gaps = ProductGaps.None;

        if (categoryUid is null)
            gaps |= ProductGaps.Category;

        // Either tax class is enough. A product with no class of its own still passes when its
        // category gives one.
        if (!tracksDevices && productTaxGroupUid is null && categoryTaxGroupUid is null)
            gaps |= ProductGaps.SalesTax;

        // A missing price and a price of zero or less are both gaps, since the pattern fails on
        // null and on ScaledUnits of 0 or below. Products that track devices or have variants skip
        // this check entirely.
        if (!tracksDevices && !hasVariants && price is not { ScaledUnits: > 0 })
            gaps |= ProductGaps.Price;

        return gaps;
    }
}
