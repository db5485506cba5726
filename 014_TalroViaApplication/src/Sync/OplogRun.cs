using TalroVia.Core.Editions;
using TalroVia.Core.Sync;

namespace TalroVia.Application.Sync;

/// <summary>
/// A contiguous stretch of one originator's ops, served to a peer, with the hole
/// found after it when the rows asked for are no longer there.
/// </summary>
[EditionFeature(Feature.Replication)] public sealed record OplogRun(IReadOnlyList<ReplicationOperation> Operations, OplogHole? Hole);
