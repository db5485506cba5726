using TalroVia.Application.Sync;
using TalroVia.Core.Editions;

namespace TalroVia.Composition;

/// <summary>
/// The one road "finish the sync" uses: the same replication sweep the background loop runs, asked directly rather than
/// waited for.
/// </summary>
[EditionFeature(Feature.ReplicationTransport)]
internal sealed class HostBranchSyncing : IBranchSyncing
{
    private readonly ApplicationHost host;

    public HostBranchSyncing(ApplicationHost host)
    {
        this.host = host;
    }

    /// <summary>
    /// The host's own sweep outcome, carried across rather than collapsed to a single boolean.
    /// </summary>
    public async Task<SyncNowOutcome> SyncNowAsync(CancellationToken cancellationToken = default)
    {
        ReplicationSweep sweep = await host.SyncNowAsync(cancellationToken).ConfigureAwait(false);
        // All five sweep counts are carried across so the caller can tell "nothing to do" from
        // "some failed".
        return new SyncNowOutcome(sweep.Tried, sweep.Operations, sweep.Applied, sweep.UpToDate, sweep.Failed);
    }
}
