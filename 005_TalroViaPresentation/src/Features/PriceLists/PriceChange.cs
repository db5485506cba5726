using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.PriceLists;

/// <summary>What a group price edit does to the saved price.</summary>
[EditionFeature(Feature.PriceLists)]
public enum PriceChange
{
    /// <summary>None.</summary>
    None,

    /// <summary>Set.</summary>
    Set,

    /// <summary>Clear.</summary>
    Clear,
}
