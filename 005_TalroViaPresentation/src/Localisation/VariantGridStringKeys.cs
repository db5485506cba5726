namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The resource keys the products-touch variant grid speaks with:
/// one named owner over its empty state, its every-row-archived state and the
/// chrome its global actions carry, so nothing composes its own words literally
/// in the codebehind.
/// </summary>
public static class VariantGridStringKeys
{
    /// <summary>"Variants" - the grid panel's own heading.</summary>
    public static readonly ResourceKey Heading = ResourceKey.For("products.variants.grid.heading");

    /// <summary>"This product has no live variants. Values you type below apply when a variant is added or edited." - the grid panel's empty state, on both its <c>DataGrid</c> and its phone-sized <c>ItemsControl</c>.</summary>
    public static readonly ResourceKey Empty = ResourceKey.For("products.variants.grid.empty");

    /// <summary>"Every variant is archived - restore one to edit it here." - what the grid shows instead of an empty screen when every row is archived.</summary>
    public static readonly ResourceKey AllArchived = ResourceKey.For("products.variants.grid.all-archived");

    /// <summary>"On-hand changes only through a sale, a purchase or a stocktake" - the grid's permanent note that the on-hand column is read-only anywhere else by design.</summary>
    public static readonly ResourceKey OnHandReadOnly = ResourceKey.For("products.variants.grid.on-hand-readonly");

    /// <summary>"Save" - the grid's apply action.</summary>
    public static readonly ResourceKey Save = ResourceKey.For("products.variants.grid.save");

    /// <summary>"Fill down" - the grid's fill-down action: copies the first visible row's entered values down every row below it.</summary>
    public static readonly ResourceKey FillDown = ResourceKey.For("products.variants.grid.fill-down");

    /// <summary>"Which variants will change, and to what, appears in the confirmation sheet above them." - the grid's own footnote.</summary>
    public static readonly ResourceKey WillChange = ResourceKey.For("products.variants.grid.will-change");

    /// <summary>"Below the cost {Cost}. Price it above that" - the per-row warning a below-cost entered price earns before a save is ever attempted.</summary>
    public static readonly ResourceKey BelowMinimum = ResourceKey.For("products.variants.grid.below-minimum");

    /// <summary>"Above the MRP {Mrp}. Cannot be sold above that" - the per-row warning a retail price entered above the product's own MRP earns before a save is attempted.</summary>
    public static readonly ResourceKey AboveMrp = ResourceKey.For("products.variants.grid.above-mrp");

    /// <summary>"above the MRP {Mrp}" - the fragment a whole price sheet's findings name once per row.</summary>
    public static readonly ResourceKey PriceAboveMrp = ResourceKey.For("products.variants.grid.price-above-mrp");

    /// <summary>"The SKU is already in use by another item here - give this one its own." - the per-row warning a changed SKU another item already answers for earns before a save is attempted. Identical in shape to <c>ProductFormStringKeys</c>'s catalogue-level <c>SkuTaken</c>.</summary>
    public static readonly ResourceKey SkuTaken = ResourceKey.For("products.variants.grid.sku-taken");

    /// <summary>"This business is not licensed for these" - the per-row problem a wholesale/dealer value earns when those pricing levels have not been switched on for the business.</summary>
    public static readonly ResourceKey LevelsNotPermitted = ResourceKey.For("products.variants.grid.levels-not-permitted");

    /// <summary>"{Saved} of {Total} saved ({Failed} did not)" - the message a save leaves after part of it landed and part did not.</summary>
    public static readonly ResourceKey PartlySaved = ResourceKey.For("products.variants.grid.partly-saved");

    /// <summary>A row's box that does not read as a figure: the row is named with the box's own refusal, and nothing is saved.</summary>
    public static readonly ResourceKey Unreadable = ResourceKey.For("products.variants.grid.unreadable");

    /// <summary>"The matrix needs a product first" - the matrix dialog's own empty state when there is no product yet to describe variants for.</summary>
    public static readonly ResourceKey MatrixNoProduct = ResourceKey.For("products.variants.matrix.no-product");

    /// <summary>"One variant per combination - nothing new is invented." - the matrix dialog's own heading.</summary>
    public static readonly ResourceKey MatrixHeading = ResourceKey.For("products.variants.matrix.heading");

    /// <summary>"{Count} variant names is more than any size or colour chart needs - check what was typed." - the matrix's own refusal past its cap.</summary>
    public static readonly ResourceKey MatrixTooManyAxes = ResourceKey.For("products.variants.matrix.too-many-axes");

    /// <summary>"Saved {V1}, {V2} and {V3}{More}." - a save's own outcome, the same words whether every entered value landed or only part did.</summary>
    public static readonly ResourceKey Saved = ResourceKey.For("products.variants.grid.saved");
}
