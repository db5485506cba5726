/*
 * Stock filters for promotion product searches; Any is the zero default.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Features.Promotions;

[EditionFeature(Feature.Promotions)]
public enum PromotionStockFilter
{
    Any = 0,
    InStock = 1,
    OutOfStock = 2,
}
