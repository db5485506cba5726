using TalroVia.Application.Inventory;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>
/// One product as Stock &gt; Products lists it: the product itself, its category, its tracking mode,
/// its on-hand balance and its stock status. The grid sorts and filters these rows.
///
/// <para>
/// It is a flat projection, nothing more.
/// </para>
/// </summary>
/// <param name="ProductUid">The product's identity.</param>
/// <param name="Name">The product's name.</param>
/// <param name="Sku">The product's SKU.</param>
/// <param name="ParentUid">
/// The product this one is an option of, or <c>null</c> when it is not an option.
/// </param>
/// <param name="VariantKey">
/// The blank-separated tokens that identify an option under its parent.
/// </param>
/// <param name="OptionCount">
/// How many option rows this product has. Greater than zero on a parent.
/// </param>
/// <param name="CategoryName">The name of the product's category.</param>
/// <param name="ParentCategoryName">
/// The category the product's <see cref="CategoryName"/> is one of, when there is one. Displayed only.
/// </param>
/// <param name="UnitCode">The product's unit of measure, by code (for example <c>Piece</c>, <c>Kg</c>).</param>
/// <param name="Price">
/// The selling price, shop currency. Null when not yet known.
/// </param>
/// <param name="PriceHigh">The upper end of this option group's sell-price range, shop currency.</param>
/// <param name="OnHand">
/// The quantity currently on hand in this product's own base unit, or null when there is none to show.
/// </param>
/// <param name="Stock">
/// The product's stock status, or null when it is not known.
/// </param>
/// <param name="Type">The product's type.</param>
/// <param name="State">The product's status.</param>
/// <param name="IsIncomplete">Whether the product cannot take a sale yet.</param>
/// <param name="TileColour">
/// The colour the till renders the product's tile with.
/// </param>
/// <param name="HasPicture">Whether the product has a picture for the grid and POS tiles.</param>
/// <param name="Tracking">How the product is tracked.</param>
/// <param name="CreatedAtUtc">When the product was entered, in UTC.</param>
/// <param name="OptionWords">This product's own option words, or null when there are none.</param>
/// <param name="OptionUids">The uids of the product's options, or null when there are none.</param>
/// <param name="Kind">What kind of row this is.</param>
/// <param name="Family">The product family the row belongs to.</param>
/// <param name="MatchedOptions">How many options a search matched on this row.</param>
/// <param name="BrandName">The product's brand name.</param>
/// <param name="GenericName">The product's generic name.</param>
/// <param name="SaltComposition">The product's salt composition.</param>
/// <param name="Tags">The product's catalog tags, or null when there are none.</param>
public sealed record ProductListRow(
    Guid ProductUid,
    string Name,
    string Sku,
    Guid? ParentUid,
    string VariantKey,
    int OptionCount,
    string CategoryName,
    string ParentCategoryName,
    string UnitCode,
    Money? Price,
    Money? PriceHigh,
    Quantity? OnHand,
    StockStatus? Stock,
    ProductType Type,
    ProductState State,
    bool IsIncomplete,
    string TileColour,
    bool HasPicture,
    TrackingKind Tracking,
    DateTimeOffset CreatedAtUtc = default,
    IReadOnlyList<string> OptionWords = null,
    IReadOnlyList<Guid> OptionUids = null,
    ProductListRowKind Kind = ProductListRowKind.Product,
    ProductListFamily Family = ProductListFamily.None,
    int MatchedOptions = 0,
    string BrandName = "",
    string GenericName = "",
    string SaltComposition = "",
    IReadOnlyList<string> Tags = null)
{
    /// <summary>
    /// <see cref="Tags"/>, never null.
    /// </summary>
    public IReadOnlyList<string> TagWords => Tags ?? Array.Empty<string>();

    /// <summary>
    /// The uids of the product's options, never null.
    /// </summary>
    public IReadOnlyList<Guid> Options => OptionUids ?? Array.Empty<Guid>();

    /// <summary>
    /// The product's option words, never null.
    /// </summary>
    public IReadOnlyList<string> Words => OptionWords ?? Array.Empty<string>();

    /// <summary>
    /// Whether this product has options, that is, whether it is a parent row rather than one variant.
    /// </summary>
    public bool IsParent => OptionCount > 0;
}
