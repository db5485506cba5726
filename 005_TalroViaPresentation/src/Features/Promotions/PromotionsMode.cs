using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Promotions;

/// <summary>What the promotions page shows.</summary>
[EditionFeature(Feature.Promotions)]
public enum PromotionsMode
{
    /// <summary>List.</summary>
    List,

    /// <summary>Detail.</summary>
    Detail,

    /// <summary>Flow.</summary>
    Flow,
}
