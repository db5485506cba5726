using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Interchange;

/// <summary>
/// Checks a bulk edit against the rules the datastore holds, returning every refusal found.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.BulkEdit)]
public interface IBulkEditRuleCheck
{
    /// <summary>
    /// Returns every refusal rather than stopping at the first. An empty list means the edit passed
    /// every rule.
    /// </summary>
    IReadOnlyList<BulkEditRefusal> Check(DatastoreConnection connection, BulkEditRuleInput input);
}
