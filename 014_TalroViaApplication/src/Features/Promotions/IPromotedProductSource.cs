/*
 * Reads promoted products active from a given day on.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Features.Promotions;

[EditionFeature(Feature.Promotions)]
public interface IPromotedProductSource
{
    IReadOnlyList<PromotedProduct> ReadActive(DateOnly fromDay);
}
