using TalroVia.Core.Editions;

namespace TalroVia.Application.Features.Promotions;

[EditionFeature(Feature.Promotions)]
public enum PromotionListFilter
{
    /// <summary>
    /// All is zero, so an unset filter lists every promotion.
    /// </summary>
    All = 0,
    Running = 1,
    Scheduled = 2,
    Draft = 3,
    Ended = 4,
    Stopped = 5,

    /// <summary>The store's name for <see cref="Scheduled"/>: switched on, starting after today.</summary>
    Upcoming = Scheduled,
}
