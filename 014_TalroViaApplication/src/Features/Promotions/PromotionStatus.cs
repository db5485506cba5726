/*
 * Five promotion statuses with Draft at zero, unlike PromotionState, which starts at one.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Features.Promotions;

[EditionFeature(Feature.Promotions)]
public enum PromotionStatus
{
    Draft = 0,
    Scheduled = 1,
    Running = 2,
    Ended = 3,
    Stopped = 4,
}
