using TalroVia.Core.Editions;

namespace TalroVia.Application.Catalog;

/// <summary>What a group-price write came to.</summary>
[EditionFeature(Feature.GroupPricing)]
public enum GroupPriceVerdict
{
    /// <summary>The prices were written.</summary>
    Applied,

    /// <summary>Every price already stood as asked.</summary>
    NoChange,

    /// <summary>At least one price broke a bound, so none was written.</summary>
    Refused,

    /// <summary>The group does not exist or is archived.</summary>
    GroupUnavailable,

    /// <summary>The write names no product.</summary>
    SelectionEmpty,

    /// <summary>The write names more products than one write may carry.</summary>
    SelectionTooLarge,
}
