using TalroVia.Core.Editions;
using TalroVia.Core.Identity;

namespace TalroVia.Application.Sync;

/// <summary>An unresolved conflict, for the replica process's own review surface</summary>
[EditionFeature(Feature.SyncUnderConflictStatus)]
public interface IConflictReview
{
    /// <summary>
    /// Returns at most the given number of rows.
    /// </summary>
    IReadOnlyList<ConflictRow> Unresolved(int limit);
}
