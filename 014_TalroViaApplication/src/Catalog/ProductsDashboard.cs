using TalroVia.Application.Reporting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Catalog;

/// <summary>One product's stock on hand: its quantity and the value of it, both as
/// scaled integers.</summary>
public readonly record struct ProductHeld(
    Guid ProductUid,
    long QuantityScaled,
    long ValueScaled);

/// <summary>The Products dashboard's whole read: the catalogue snapshot, the stock held,
/// and what was sold, what it cost and the takings per day over the requested range,
/// in one currency.</summary>
public sealed record ProductsDashboardRead(
    Currency Currency,
    ProductListSnapshot Catalogue,
    IReadOnlyList<ProductHeld> Held,
    IReadOnlyList<ProductSold> Sold,
    IReadOnlyList<ProductSoldCost> Costs,
    IReadOnlyList<ProductSoldDay> Days);

/// <summary>The dashboard's one request: the report range to read.</summary>
public sealed record ProductsDashboardRequest(ReportRange Range);

/// <summary>A best seller's profit and its rank by profit; either may be absent.</summary>
public readonly record struct BestSellerProfit(Money? Profit, int? Rank);

/// <summary>The dashboard's count cards: active, not sold, incomplete, without barcode,
/// without category, and the size of the catalogue.</summary>
public sealed record ProductsDashboardCounts(
    int Active,
    int NotSold,
    int Incomplete,
    int NoBarcode,
    int NoCategory,
    int CatalogueSize);

/// <summary>One product variant's place among the best sellers: units sold and their rank,
/// sales value and its rank, and the sales value per day.</summary>
public sealed record BestSeller(
    Guid ProductUid,
    string Name,
    string VariantKey,
    bool IsIncomplete,
    Quantity Units,
    int UnitsRank,
    Money Sales,
    int SalesRank,
    IReadOnlyList<Money> Daily);
