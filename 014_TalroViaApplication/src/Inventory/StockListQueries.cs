using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Which stock this device can see. A null <see cref="LocationUid"/> means
/// "every location this device may see".
/// </summary>
public sealed record StockListRequest
{
    /// <summary>
    /// Upper bound on <see cref="PageSize"/>. Every row of a page loads its product row,
    /// so a UI asking for a truly enormous page defeats the skip/take.
    /// </summary>
    public const int MaximumPageSize = 200;

    /// <summary>
    /// When set, one location's sheet. When null, everything this principal may see.
    /// </summary>
    public Guid? LocationUid
    {
        // Null asks for every location this device may see, not for a location-less sheet. Code
        // reading the request must not take null as "no location".
        get;
        init;
    }

    /// <summary>
    /// User text to search by.
    /// </summary>
    public string Search
    {
        // Defaults to the empty string rather than null, so readers may call string members on it
        // without a null check.
        get;
        init;
    } = string.Empty;

    /// <summary>
    /// A category to show the contents of.
    /// </summary>
    public Guid? CategoryUid
    {
        get;
        init;
    }

    /// <summary>
    /// The owner's quick filters.
    /// </summary>
    public StockListChip Chip
    {
        // Left unset, this is the enum's zero value, and so is Sort below. Reordering the members
        // of StockListChip or StockListSort changes what an unset request asks for.
        get;
        init;
    }

    /// <summary>
    /// The order of the rows.
    /// </summary>
    public StockListSort Sort
    {
        get;
        init;
    }

    /// <summary>
    /// True for that sort's comparison reversed.
    /// </summary>
    public bool Descending
    {
        // Reverses the sort's comparison rather than naming a second order. A request that leaves
        // Sort unset but sets this to true still gets a reversed default order.
        get;
        init;
    }

    /// <summary>
    /// The page to return.
    /// </summary>
    public int PageIndex
    {
        // Zero-based as far as this record goes, with 0 meaning the first page. Where paging
        // starts and what a negative index does are left to whoever reads the request.
        get;
        init;
    }

    /// <summary>
    /// Rows per page, defaulting to 50. MaximumPageSize caps it at 200, because every row of a page
    /// loads its product row and an enormous page defeats the skip/take.
    /// </summary>
    public int PageSize
    {
        get;
        init;
    } = 50;

    /// <summary>
    /// True for one row per product and location rather than one per product.
    /// </summary>
    public bool SplitByLocation
    {
        // Defaults to false, which gives one row per product with LocationUid and LocationName
        // null as the whole-site sum. When true, the same product can appear once for each
        // location.
        get;
        init;
    }
}

/// <summary>
/// One row of the stock list: the stock, and the identity an operator reads it by.
///
/// <para>
/// A view, not an entity. <see cref="IsArchived"/> is carried rather than filtered on.
/// </para>
/// </summary>
/// <param name="ProductUid">
/// The product's uid.
/// </param>
/// <param name="Name">
/// The display name, in full.
/// </param>
/// <param name="VariantKey">
/// Not a display name — the key of the options that make a variant one.
/// </param>
/// <param name="ParentUid">
/// The parent product's uid; what makes this row a variant rather than a product.
/// </param>
/// <param name="Sku">
/// Null for a product that has none.
/// </param>
/// <param name="ThumbnailKey">
/// The picture's key.
/// </param>
/// <param name="CategoryUid">
/// The category's uid.
/// </param>
/// <param name="CategoryName">
/// Null when uncategorised.
/// </param>
/// <param name="Tracking">
/// What the count is in, which decides how <see cref="OnHand"/> is read.
/// </param>
/// <param name="LocationUid">
/// Null when the row is the whole-site sum.
/// </param>
/// <param name="LocationName">
/// Null when the row is the whole-site sum.
/// </param>
/// <param name="OnHand">
/// Not clamped — stock can go below zero, and clamping the store's answer would hide
/// a discrepancy the operator is meant to see.
/// </param>
/// <param name="Minimum">
/// Null when it was never set.
/// </param>
/// <param name="ReorderPoint">
/// Null when it was never set.
/// </param>
/// <param name="Value">
/// Stock on hand × cost. Null when there is no honest number for it.
/// </param>
/// <param name="Status">
/// The row's stock status.
/// </param>
/// <param name="IsArchived">
/// True for an archived product.
/// </param>
public sealed record StockListRow(
    Guid ProductUid,
    string Name,
    string VariantKey,
    Guid? ParentUid,
    string? Sku,
    Guid? ThumbnailKey,
    Guid? CategoryUid,
    string? CategoryName,
    TrackingKind Tracking,
    Guid? LocationUid,
    string? LocationName,
    Quantity OnHand,
    Quantity? Minimum,
    Quantity? ReorderPoint,
    Money? Value,
    StockStatus Status,
    bool IsArchived
)
{
    /// <summary>
    /// Not a display name — the key of the options that make a variant one.
    /// </summary>
    public string VariantKey
    {
        // The key of the options that make a variant, not text to show. Use Name for display.
        get;
        init;
    } = VariantKey;

    /// <summary>
    /// The parent product's uid; what makes this row a variant rather than a product.
    /// </summary>
    public Guid? ParentUid
    {
        get;
        init;
    } = ParentUid;

    /// <summary>
    /// Null for a product that has none.
    /// </summary>
    public string? Sku
    {
        get;
        init;
    } = Sku;

    /// <summary>
    /// The picture's key.
    /// </summary>
    public Guid? ThumbnailKey
    {
        get;
        init;
    } = ThumbnailKey;

    /// <summary>
    /// The category's uid.
    /// </summary>
    public Guid? CategoryUid
    {
        get;
        init;
    } = CategoryUid;

    /// <summary>
    /// Null when uncategorised.
    /// </summary>
    public string? CategoryName
    {
        get;
        init;
    } = CategoryName;

    /// <summary>
    /// What the count is in, which decides how <see cref="OnHand"/> is read.
    /// </summary>
    public TrackingKind Tracking
    {
        get;
        init;
    } = Tracking;

    /// <summary>
    /// Null when the row is the whole-site sum.
    /// </summary>
    public Guid? LocationUid
    {
        get;
        init;
    } = LocationUid;

    /// <summary>
    /// Null when the row is the whole-site sum.
    /// </summary>
    public string? LocationName
    {
        get;
        init;
    } = LocationName;

    /// <summary>
    /// Not clamped — stock can go below zero, and clamping the store's answer would
    /// hide a discrepancy the operator is meant to see.
    /// </summary>
    public Quantity OnHand
    {
        // May be negative. The Low, Out and BelowZero tiles split on it being above, at and below
        // zero, so clamping it would move rows between those tiles.
        get;
        init;
    } = OnHand;

    /// <summary>
    /// Null when it was never set.
    /// </summary>
    public Quantity? Minimum
    {
        get;
        init;
    } = Minimum;

    /// <summary>
    /// Null when it was never set.
    /// </summary>
    public Quantity? ReorderPoint
    {
        get;
        init;
    } = ReorderPoint;

    /// <summary>
    /// Stock on hand × cost. Null when there is no honest number for it.
    /// </summary>
    public Money? Value
    {
        // Null rather than zero when no honest number exists. Totals that sum this column need to
        // decide how a null row counts instead of adding it as zero.
        get;
        init;
    } = Value;

    /// <summary>
    /// The row's stock status.
    /// </summary>
    public StockStatus Status
    {
        get;
        init;
    } = Status;

    /// <summary>
    /// True for an archived product.
    /// </summary>
    public bool IsArchived
    {
        // Archived rows are carried with this flag rather than filtered out. Hiding them is up to
        // the caller, so a filter added here would change what the tiles count against.
        get;
        init;
    } = IsArchived;
}

/// <summary>
/// The stock list's tiles: totals over the same stock the list can see, so every
/// total agrees with the column it aggregates.
/// </summary>
/// <param name="ProductCount">
/// The number of products.
/// </param>
/// <param name="Value">
/// The value of the stock on hand. Null when there is no honest number for it.
/// </param>
/// <param name="Low">
/// On hand above zero but within its minimum.
/// </param>
/// <param name="Out">
/// Nothing on hand.
/// </param>
/// <param name="BelowZero">
/// On hand below zero.
/// </param>
/// <param name="Expiring">
/// Null rather than zero when not counted, because zero would read as
/// 'counted, and all good'.
/// </param>
public sealed record StockTiles(
    int ProductCount,
    Money? Value,
    int Low,
    int Out,
    int BelowZero,
    int? Expiring = null
);
