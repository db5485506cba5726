/*
 * Reads sales figures for one promotion by uid; Promotions feature.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Features.Promotions;

[EditionFeature(Feature.Promotions)]
public interface IPromotionSalesSummary
{
    PromotionSales Read(Guid promotionUid);
}
