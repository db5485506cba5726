using TalroVia.Application.Sync;
using TalroVia.Core.Sync;

namespace TalroVia.Sync;

/// <summary>
/// Turns an observed sync problem into a persisted incident with a submittable payload.
/// </summary>
/// <remarks>
/// <para>Paper rule 17: diagnostics leave the device only with the shop's submission, but
/// they are recorded when they happen, so the shop can send what it has to send instead
/// of being asked to reproduce a problem that already occurred.</para>
/// <para>The reporter is small on purpose and every method records one incident of one
/// reason. Deciding that something counts as an incident is the caller's business — a
/// retry after a lost connection is not one, and a chunk that merely did not apply because
/// nothing changed is not one either.</para>
/// </remarks>
public sealed class IncidentReporter
{
    private readonly ISyncIncidentLog log;

    public IncidentReporter(ISyncIncidentLog log)
    {
        ArgumentNullException.ThrowIfNull(log);
        this.log = log;
    }

    /// <summary>A chunk failed a check and was not applied — wrong push key or build,
    /// integrity failure, structural predicate, or page-size violation.</summary>
    public Guid RejectedChunk(ChunkRejection rejection, int peerDeviceOrdinal, long detectedAtUtc)
    {
        // None means the chunk was accepted, so recording it would log an incident for normal
        // traffic; the caller must pass a real rejection.
        if (rejection == ChunkRejection.None)
        {
            throw new ArgumentOutOfRangeException(nameof(rejection), "A chunk that was not refused is not an incident.");
        }
        // Every method that takes a peer ordinal requires it to be at least 1, matching the device
        // ordinals used elsewhere.
        ArgumentOutOfRangeException.ThrowIfLessThan(peerDeviceOrdinal, 1);

        // All chunk rejections share the ChunkMalformed reason; the specific rejection value is
        // checked but not stored in the incident.
        return log.Record(new SyncIncident(
            SyncIncidentKind.MalformedRejected,
            SyncIncidentReason.ChunkMalformed,
            peerDeviceOrdinal,
            EntityUid: null,
            DetectedAtUtc: detectedAtUtc));
    }

    /// <summary>A frame could not be read at all — size above the bound, bad version,
    /// truncated, or bad structure. Distinct from a valid-looking frame that then failed
    /// a check.</summary>
    public Guid UnreadableFrame(int peerDeviceOrdinal, long detectedAtUtc)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(peerDeviceOrdinal, 1);
        return log.Record(new SyncIncident(
            SyncIncidentKind.MalformedRejected,
            SyncIncidentReason.FrameUnreadable,
            peerDeviceOrdinal,
            EntityUid: null,
            DetectedAtUtc: detectedAtUtc));
    }

    /// <summary>The same coordinate arrived with a different hash — the one condition the
    /// sync domain must never allow, logged far more loudly than a rejection because it
    /// means the two devices already disagree about what happened.</summary>
    public Guid DuplicateCoordinate(OplogCoordinate coordinate, Guid entityUid, long detectedAtUtc)
        => log.Record(new SyncIncident(
            SyncIncidentKind.ImpossibleStateDisclosed,
            SyncIncidentReason.DuplicateCoordinate,
            coordinate.DeviceOrdinal,
            entityUid,
            detectedAtUtc));

    /// <summary>A coordinate arrived without the document it names; recorded as a
    /// conflict.</summary>
    public Guid CoordinateWithoutDocument(OplogCoordinate coordinate, Guid entityUid, long detectedAtUtc)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(coordinate.DeviceOrdinal, 1);
        return log.Record(new SyncIncident(
            SyncIncidentKind.ImpossibleStateDisclosed,
            SyncIncidentReason.CoordinateWithoutDocument,
            coordinate.DeviceOrdinal,
            entityUid,
            detectedAtUtc));
    }

    /// <summary>A remote row's accepting stamp is in the future by wall clock — the device
    /// clock is broken. The row is kept, but the shop should know.</summary>
    public Guid ImplausibleRemoteStamp(int peerDeviceOrdinal, long detectedAtUtc)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(peerDeviceOrdinal, 1);
        return log.Record(new SyncIncident(
            SyncIncidentKind.ImpossibleStateDisclosed,
            SyncIncidentReason.ImplausibleRemoteStamp,
            peerDeviceOrdinal,
            EntityUid: null,
            DetectedAtUtc: detectedAtUtc));
    }

    /// <summary>A merged apply left an entity in a state one of the writes had already
    /// refused — the same latent-race finding <c>OplogWindowLog</c> records locally.</summary>
    public Guid ImpossibleState(SyncIncidentReason reason, int peerDeviceOrdinal, Guid entityUid, long detectedAtUtc)
    {
        // The rejection reasons describe refused data, while this method records merged data that
        // was kept, so passing one here would mislabel the incident.
        if (reason is SyncIncidentReason.ChunkMalformed
            or SyncIncidentReason.FrameUnreadable
            or SyncIncidentReason.UnknownEntityKind)
        {
            throw new ArgumentOutOfRangeException(
                nameof(reason), "A rejection reason is not an impossible merged state: one refused data, the other kept it.");
        }
        ArgumentOutOfRangeException.ThrowIfLessThan(peerDeviceOrdinal, 1);

        // Any other reason, including the other conflict reasons, is passed through unchanged with
        // the entity it concerns.
        return log.Record(new SyncIncident(
            SyncIncidentKind.ImpossibleStateDisclosed,
            reason,
            peerDeviceOrdinal,
            entityUid,
            detectedAtUtc));
    }
}
