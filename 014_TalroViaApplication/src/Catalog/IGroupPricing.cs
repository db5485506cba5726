using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Catalog;

/// <summary>The group-pricing commands and the resolution of what a customer's group pays.</summary>
[EditionFeature(Feature.GroupPricing)]
public interface IGroupPricing
{
    /// <summary>Writes one or more group prices of a group.</summary>
    GuardedOperation<SetGroupPricesRequest, GroupPriceChangeOutcome> SetGroupPrices { get; }

    /// <summary>Removes one group price.</summary>
    GuardedOperation<ClearGroupPriceRequest, GroupPriceChangeOutcome> ClearGroupPrice { get; }

    /// <summary>Reads the groups' price summaries.</summary>
    GuardedOperation<GroupPriceSummaryRequest, IReadOnlyList<GroupPriceSummary>> GroupSummaries { get; }

    /// <summary>Pages the price book of one group.</summary>
    GuardedOperation<GroupPriceQuery, GroupPricePage> ListGroupPrices { get; }

    /// <summary>What one product costs one group.</summary>
    GroupPrice PriceFor(Guid groupUid, Guid productUid);

    /// <summary>What each requested product costs one group.</summary>
    IReadOnlyDictionary<Guid, GroupPrice> PricesFor(Guid groupUid, IReadOnlyCollection<Guid> productUids);
}
