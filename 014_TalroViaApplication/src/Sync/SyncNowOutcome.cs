using TalroVia.Core.Editions;

namespace TalroVia.Application.Sync;

/// <summary>
/// The counts of one sync-now run.
/// </summary>
[EditionFeature(Feature.ClusterPairing)]
public readonly record struct SyncNowOutcome(
    int Tried,
    int Operations,
    int Sent,
    int UpToDate,
    int Failed);
