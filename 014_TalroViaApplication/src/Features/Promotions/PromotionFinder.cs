using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Features.Promotions;

/// <summary>The promotion finder query: which products a promotion can be given, narrowed by
/// search text, category, brand, supplier, stock and the promotion's window.</summary>
/// <param name="Search">Name or part number to match.</param>
/// <param name="Categories">The categories to keep; empty keeps all.</param>
/// <param name="Brands">The brands to keep; empty keeps all.</param>
/// <param name="Suppliers">The suppliers a product must be sold by to be kept; empty keeps all.</param>
/// <param name="Window">The window a product must escape every live promotion in.</param>
/// <param name="PageIndex">Zero-based page number.</param>
/// <param name="PageSize">How many rows a page holds.</param>
/// <param name="DeviceConditions">The device's link conditions. <c>0</c> keeps the page silent.</param>
/// <param name="LocationUid">The store whose stock the <paramref name="Stock"/> filter reads.</param>
/// <param name="Stock">Keep every product, or only by stock on hand.</param>
/// <param name="VariantGroups">Groups of variant products to select from instead of individual
/// products. Null (the default) returns individual products.</param>
/// <param name="HideCovered">Leave out every product already named by another promotion's scope.
/// Off by default.</param>
[EditionFeature(Feature.Promotions)]
public sealed record PromotionFinderQuery(
    string? Search,
    IReadOnlyList<Guid> Categories,
    IReadOnlyList<Guid> Brands,
    IReadOnlyList<Guid> Suppliers,
    PromotionWindow Window,
    int PageIndex = 0,
    int PageSize = 50,
    int DeviceConditions = 0,
    Guid? LocationUid = null,
    PromotionStockFilter Stock = PromotionStockFilter.Any,
    IReadOnlyList<IReadOnlyList<Guid>>? VariantGroups = null,
    bool HideCovered = false);

/// <summary>One product the finder offers. Display strings travel with the identity so the page
/// never re-derives category, brand or price formatting.</summary>
/// <param name="ProductUid">The product.</param>
/// <param name="Name">The product name.</param>
/// <param name="Sku">The part number; empty when the product has none.</param>
/// <param name="CategoryName">Empty when uncategorised.</param>
/// <param name="BrandName">Empty when unbranded.</param>
/// <param name="RegularPrice">Empty for variable pricing.</param>
/// <param name="MinimumPrice">Empty when the product has no floor.</param>
/// <param name="Conflict">Set when the product already sits in another live promotion's window.</param>
/// <param name="Variant">The variant's axis values (<c>red / 120L</c>); empty on a non-variant.</param>
/// <param name="StockOnHand">The stock on hand for the product; <c>null</c> keeps the column empty.</param>
[EditionFeature(Feature.Promotions)]
public sealed record PromotionProductRow(
    Guid ProductUid,
    string Name,
    string Sku,
    string CategoryName,
    string BrandName,
    Money? RegularPrice,
    Money? MinimumPrice,
    PromotionConflict? Conflict,
    string Variant = "",
    decimal? StockOnHand = null);

/// <summary>Another promotion enrolling the product in the same window.</summary>
/// <remarks>Carries the promotion's <paramref name="StartsOn"/> /
/// <paramref name="EndsOn"/> so the picker can name the <em>window</em> alongside the name.</remarks>
[EditionFeature(Feature.Promotions)]
public sealed record PromotionConflict(
    Guid PromotionUid,
    string PromotionName,
    DateOnly StartsOn,
    DateOnly EndsOn);

/// <summary>One page of the finder and its total.</summary>
[EditionFeature(Feature.Promotions)]
public sealed record PromotionFinderPage(
    IReadOnlyList<PromotionProductRow> Rows,
    int Total);
