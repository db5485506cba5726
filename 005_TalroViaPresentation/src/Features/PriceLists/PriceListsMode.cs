using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.PriceLists;

/// <summary>What the price lists page shows: the list of groups or one group's price grid.</summary>
[EditionFeature(Feature.PriceLists)]
public enum PriceListsMode
{
    /// <summary>List.</summary>
    List,

    /// <summary>Grid.</summary>
    Grid,
}
