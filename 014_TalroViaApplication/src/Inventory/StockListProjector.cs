using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>A product's per-location reorder level (gudang-minimum gate input).</summary>
public readonly record struct StockListLevel(
    Guid ProductUid,
    Guid LocationUid,
    long MinimumScaled,
    long ReorderPointScaled,
    long ReorderQuantityScaled);

/// <summary>One (product, location, expiry-date) consignment holding.</summary>
public readonly record struct StockListConsignment(
    Guid ProductUid,
    Guid LocationUid,
    DateOnly ExpiresOn,
    long QuantityScaled);

/// <summary>Display facts for one stock location.</summary>
public sealed record StockLocationFacts(
    Guid Uid,
    string Name,
    LocationKind Kind,
    bool IsArchived);

/// <summary>One node of the stock category taxonomy: its id, optional parent and name.</summary>
public sealed record StockCategoryFacts(
    Guid Uid,
    Guid? ParentUid,
    string Name);

/// <summary>The projector's read-only input: all of the data one filtered page derives
/// from, queried once per reload.</summary>
public sealed record StockListSnapshot(
    Currency Currency,
    IReadOnlyList<StockListProductFacts> Products,
    IReadOnlyList<StockListPosition> Positions,
    IReadOnlyList<StockListLevel> Levels,
    IReadOnlyList<StockListConsignment> Consignments,
    IReadOnlyList<StockLocationFacts> Locations,
    IReadOnlyList<StockCategoryFacts> Categories,
    IReadOnlySet<Guid> BarcodeMatches);
