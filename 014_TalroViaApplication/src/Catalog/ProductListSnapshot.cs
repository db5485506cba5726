namespace TalroVia.Application.Catalog;

using TalroVia.Application.Inventory;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;

/// <summary>The product list as persisted products: one row per product the
/// caller is shown.</summary>
/// <param name="Name">The characters, as typed.</param>
/// <param name="Sku">Display and filterable; <see langword="null"/> for a
/// product without one.</param>
/// <param name="Price">The product's price; <see langword="null"/> when it has
/// none.</param>
/// <param name="IsIncomplete">Whether the product is still incomplete.</param>
/// <param name="TileColour">The product's tile colour.</param>
/// <param name="HasPicture">Whether the product has a picture; the picture
/// itself is not part of the list read.</param>
/// <param name="ParentUid">Set on a product that belongs to a parent.</param>
/// <param name="VariantKey">The variant's key; null where there is none.</param>
public sealed record ProductListFacts(
    Guid Uid,
    string Name,
    string? Sku,
    string UnitCode,
    Money? Price,
    Guid? CategoryUid,
    Guid? BrandUid,
    ProductType Type,
    ProductState State,
    bool IsIncomplete,
    string TileColour,
    bool HasPicture,
    Guid? ParentUid,
    string? VariantKey,
    TrackingKind Tracking,
    DateTimeOffset CreatedAtUtc = default,
    IReadOnlyList<string>? OptionWords = null,
    string GenericName = "",
    string SaltComposition = "",
    IReadOnlyList<string>? Tags = null);

/// <summary>The set a screen reads out of storage: whom to show and every
/// count the screen and the search speak for, read once. Nothing here was
/// computed — persistence read the rows and assembled this;
/// <see cref="ProductListComputation"/> folds and sorts it.</summary>
/// <param name="WithBarcode">Products with at least one barcode; the search's
/// barcode filter. <c>IReadOnlySet</c>, never <c>HashSet</c>, across a
/// contract crossing.</param>
/// <param name="SoldSince">Products sold since the day the snapshot was read
/// for.</param>
/// <param name="Categories">The categories the list can be filtered by.</param>
/// <param name="Brands">The brands the list can be filtered by.</param>
public sealed record ProductListSnapshot(
    IReadOnlyList<ProductListFacts> Products,
    IReadOnlySet<Guid> WithBarcode,
    IReadOnlySet<Guid> SoldSince,
    IReadOnlyList<ProductListCategory> Categories,
    IReadOnlyList<ProductListBrand> Brands)
{
    /// <summary>Products that were never stocked; empty unless persistence
    /// sets it.</summary>
    /// <remarks>A set, built once by persistence, read with a cheap
    /// <c>Contains</c>, never mutated downstream.</remarks>
    public IReadOnlySet<Guid> NeverStocked { get; init; } = new HashSet<Guid>();
}
