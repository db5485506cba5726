using TalroVia.Core.Editions;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Finance;

/// <summary>Reads what parties owe the shop and what the shop owes them.</summary>
[EditionFeature(Feature.Accounting)]
public interface IOwedAndOwingStore
{
    /// <summary>
    /// The kind of party selects customers or suppliers. One row per party.
    /// </summary>
    IReadOnlyList<OwedPartyRow> Read(PartyKind kind);
}
