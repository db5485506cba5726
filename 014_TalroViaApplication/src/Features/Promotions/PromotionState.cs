/*
 * Three promotion states numbered from one; zero names none.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Features.Promotions;

[EditionFeature(Feature.Promotions)]
public enum PromotionState
{
    Draft = 1,
    Active = 2,
    Stopped = 3,
}
