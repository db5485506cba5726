namespace TalroVia.Application.Interchange.Library;

using TalroVia.Core.Editions;

/// <summary>
/// One unit of a product on the shop's own pack matrix, with what it is sold for there.
/// </summary>
/// <param name="ItemUid">The stock keeping unit on the pack.</param>
/// <param name="SellingPrice">What it is sold for at the shop.</param>
/// <param name="Mrp">The marked price, when the master list carried one; <see langword="null" /> otherwise.</param>
/// <param name="Cost">Its purchase cost; <see langword="null" /> when there is none.</param>
[EditionFeature(Feature.Interchange)]
public sealed record MakeLibraryOption(Guid ItemUid, decimal? SellingPrice, decimal? Mrp = null, decimal? Cost = null);

/// <summary>
/// Everything the shop needs to put out one master-list entry for sale.
/// </summary>
/// <param name="ItemUid">The unit the shop tapped on the master list.</param>
/// <param name="SellingPrice">The shop's own main figure for it.</param>
/// <param name="AlsoOptions">Every other unit of the product, each with its own price.</param>
/// <param name="Mrp">The marked price for the item the shop tapped; <see langword="null" /> when there is none.</param>
/// <param name="Cost">The item tapped's purchase cost; <see langword="null" /> when there is none.</param>
/// <param name="MinimumPrice">The lowest the shop may sell it for.</param>
/// <param name="AllowNoPrice"><see langword="true" /> to sell it at no price.</param>
/// <param name="PackUnit">The item tapped's unit on the shop's own pack.</param>
/// <param name="PackPrices">Per unit of measure on the shop's own pack, the price for that unit.</param>
/// <param name="PackSizes">Per unit of measure on the shop's own pack, the shop's own number of pieces.</param>
[EditionFeature(Feature.Interchange)]
public sealed record MakeLibraryProductRequest(
    Guid ItemUid,
    decimal? SellingPrice,
    decimal? Mrp = null,
    decimal? Cost = null,
    decimal? MinimumPrice = null,
    bool AllowNoPrice = false,
    string PackUnit = "",
    IReadOnlyList<MakeLibraryOption>? AlsoOptions = null,
    IReadOnlyDictionary<string, decimal>? PackPrices = null,
    IReadOnlyDictionary<string, long>? PackSizes = null);
