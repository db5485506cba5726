using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>The identity, prices, opening stock and pack details of one item typed from a library file.</summary>
[EditionFeature(Feature.WarehouseSync)]
internal sealed record TypedItem(
    Guid ItemUid,
    decimal SellingPrice,
    decimal? Cost,
    decimal? Mrp,
    decimal? MinimumPrice,
    decimal? OpeningStock,
    string? PackUnit,
    string? ParentSku = null,
    IReadOnlyDictionary<string, decimal>? PackPrices = null,
    IReadOnlyDictionary<string, long>? PackSizes = null);
