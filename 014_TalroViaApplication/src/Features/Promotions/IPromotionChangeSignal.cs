using TalroVia.Core.Editions;

namespace TalroVia.Application.Features.Promotions;

/// <summary>Reports that the promotion list changed.
/// Mutations call it after the commit lands.
/// </summary>
[EditionFeature(Feature.Promotions)]
public interface IPromotionChangeSignal
{
    /// <summary>
    /// Called after any change to promotions, so readers can drop what they hold.
    /// </summary>
    void PromotionsChanged();
}
