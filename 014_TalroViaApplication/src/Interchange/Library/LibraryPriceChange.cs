/*
 * Immutable record of one item's price change, holding nullable old and new hint and MRP values
 * and the shop price.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

[EditionFeature(Feature.CatalogueLibrary)]
public sealed record LibraryPriceChange(
    Guid ItemUid,
    Guid ProductUid,
    string Name,
    decimal? OldHint,
    decimal? NewHint,
    decimal? OldMrp,
    decimal? NewMrp,
    decimal? ShopPrice);
