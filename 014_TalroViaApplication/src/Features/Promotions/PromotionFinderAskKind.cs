/*
 * Selects which finder read ReadProducts performs: all, describe or code.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Features.Promotions;

[EditionFeature(Feature.Promotions)]
public enum PromotionFinderAskKind
{
    All = 1,
    Describe = 2,
    Code = 3,
}
