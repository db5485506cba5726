using TalroVia.Core.Editions;

namespace TalroVia.Application.Features.Promotions;

[EditionFeature(Feature.Promotions)]
public interface IPromotionChangeSignal
{
    /// <summary>
    /// Called after any change to promotions, so readers can drop what they hold.
    /// </summary>
    void PromotionsChanged();
}
