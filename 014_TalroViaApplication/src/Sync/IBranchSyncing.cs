using TalroVia.Core.Editions;

namespace TalroVia.Application.Sync;

/// <summary>
/// Pushes whatever this branch's own replica holds that the head office has not yet applied, and reports the outcome.
/// </summary>
[EditionFeature(Feature.SyncUnderConflictStatus)]
public interface IBranchSyncing
{
    /// <summary>
    /// Pushes once, and reports what happened - including, crucially, whether nothing was reachable at all.
    /// </summary>
    Task<SyncNowOutcome> SyncNowAsync(CancellationToken cancellationToken = default);
}
