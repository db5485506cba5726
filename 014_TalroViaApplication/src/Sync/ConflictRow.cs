using TalroVia.Core.Editions;

namespace TalroVia.Application.Sync;

/// <summary>
/// One row of an applier's conflict surface - the conflict's own identity, so that it is
/// recognisably the same one whatever the register computes about it.
/// </summary>
[EditionFeature(Feature.SyncOrigin)]
public sealed record ConflictRow(
    Guid Uid,
    int DeviceOrdinal,
    long InstallEpoch,
    long Seq,
    Guid ArrivalUid,
    Guid OccupantUid,
    long DetectedAtUtc);
