using TalroVia.Adapters.Lan;
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Core.Sync;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Sync;
using TalroVia.Sync;

namespace TalroVia.Composition;

/// <summary>
/// One branch device pulling from a peer over an accepted LAN peer connection: the reply is absorbed,
/// the pull cursor advanced, and whatever could not be trusted recorded as an incident.
///
/// <para>It writes through the <c>DatastoreWriter</c> it is handed and talks to a peer through the
/// connection it is handed, so it decides nothing about who it talks to and nothing about when.</para>
/// </summary>
[EditionFeature(Feature.BranchStationOperation)]
public sealed class BranchReplication
{
    public const string LogArea = "sync.replication";

    private readonly DatastoreWriter writer;
    private readonly ChunkApplier applier;
    private readonly DocumentBackfill? backfill;
    private readonly IClock clock;
    private readonly ILog log;
    private readonly IIdGenerator ids;

    public BranchReplication(DatastoreWriter writer, ChunkApplier applier, IClock clock, ILog log,
        IIdGenerator ids, DocumentBackfill? backfill = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(applier);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(ids);

        this.writer = writer;
        this.applier = applier;
        this.backfill = backfill;
        this.clock = clock;
        this.log = log;
        this.ids = ids;
    }

    /// <summary>One pull of a connected peer, without documents.</summary>
    public Task<ReplicationPullOutcome> PullAsync(
        PeerConnection connection, int peerOrdinal, long peerEpoch, CancellationToken cancellationToken = default)
        => PullAsync(connection, peerOrdinal, peerEpoch, documents: null, cancellationToken);

    /// <summary>One pull of a connected peer: the request starts at this side's pull cursor for that
    /// peer, the reply is absorbed, and the peer's outstanding document backfill advanced afterwards.</summary>
    public async Task<ReplicationPullOutcome> PullAsync(
        PeerConnection connection, int peerOrdinal, long peerEpoch, IDocumentFetch? documents, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // The pull resumes from this side's stored pull cursor for that peer and epoch. The cursor
        // only moves further down in AbsorbAsync, so a pull that was refused or rejected asks
        // again from the same sequence next time.
        var cursor = await writer.Submit(connection => new SqliteSyncCursorStore(connection)
            .Read(peerOrdinal, peerEpoch, SyncDirection.Inbound), cancellationToken).ConfigureAwait(false);

        var reply = await ReplicationExchange.RequestAsync(
            connection, new ReplicationRequest(peerOrdinal, peerEpoch, cursor.Seq), cancellationToken).ConfigureAwait(false);

        var outcome = await AbsorbAsync(reply, documents, peerOrdinal, cancellationToken).ConfigureAwait(false);

        // AFTER the reply is absorbed, whatever its outcome.
        if (backfill is not null && documents is not null)
            await BackfillAsync(documents, peerOrdinal, peerEpoch, cancellationToken).ConfigureAwait(false);

        return outcome;
    }

    /// <summary>One pull walking every stream the relay holds: each answered stream is absorbed against
    /// its own source, this node's own stream excepted, and the relay's claims are recorded once after
    /// the walk.</summary>
    public async Task<StreamSetPullOutcome> PullSetAsync(
        PeerConnection connection, int ownOrdinal, long ownEpoch, int relayOrdinal, IDocumentFetch documents,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);

        var request = await writer.Submit(c => Describe(c, ownOrdinal, ownEpoch), cancellationToken).ConfigureAwait(false);
        var reply = await ReplicationExchange.RequestStreamSetAsync(connection, request, cancellationToken).ConfigureAwait(false);
        var answer = reply.Streams;

        if (answer is null)
        {
            log.Write(LogLevel.Info, LogArea, "the relay did not answer",
                LogField.Text("refusal", reply.Refusal.ToString()));
            return StreamSetPullOutcome.Refused(reply.Refusal);
        }

        var outcomes = new List<ReplicationPullOutcome>(answer.Streams.Count);
        foreach (var item in answer.Streams)
        {
            // Cancellation ends the walk between streams. Outcomes already absorbed are kept, and
            // the relay's claims are still submitted with the same token.
            if (cancellationToken.IsCancellationRequested) break;
            var chunk = item.Chunk;

            // A stream answering for this node's own device and epoch is skipped; the walk goes on to
            // the next stream.
            if (item.Answers(ownOrdinal, ownEpoch))
            {
                continue;
            }

            // The chunk's own device ordinal is passed as the peer, not the relay. Incidents and
            // log lines then name the stream's source device.
            outcomes.Add(await AbsorbAsync(new ReplicationReply(chunk, default), documents, chunk.DeviceOrdinal, cancellationToken).ConfigureAwait(false));
        }

        // The relay's claims are recorded once, after every stream has been walked.
        await RecordClaimsAsync(answer, relayOrdinal, ownOrdinal, ownEpoch, cancellationToken).ConfigureAwait(false);
        // The verdict is the worst across the absorbed streams. The held-through value is what the
        // relay reports holding for this node's own stream.
        return new StreamSetPullOutcome(Worst(outcomes), outcomes, default, answer.HeldThroughFor(ownOrdinal, ownEpoch));
    }

    private Task RecordClaimsAsync(StreamSetChunk answer, int relayOrdinal, int ownOrdinal, long ownEpoch, CancellationToken cancellationToken)
    {
        // A relay ordinal below 1 means no relay claims are recorded. An answer with no streams
        // records nothing either.
        if (relayOrdinal < 1 || answer.Streams.Count == 0) return Task.CompletedTask;
        // Microseconds are derived from milliseconds, so the last three digits are always zero.
        // For example, 1234 ms becomes 1234000.
        var atUtc = clock.Effective.ToUnixTimeMilliseconds() * 1000;
        var own = new StreamIdentity(ownOrdinal, ownEpoch);
        return writer.Submit(connection => new RelayClaimRecorder(connection).Record(answer, relayOrdinal, own, atUtc), cancellationToken);
    }

    /// <summary>Advances every outstanding document backfill run of this peer's stream and returns how
    /// many documents landed.</summary>
    private async Task<int> BackfillAsync(IDocumentFetch documents, int peerOrdinal, long peerEpoch, CancellationToken cancellationToken)
    {
        var outstanding = await writer.Submit(connection => new SqliteDocumentBackfillStore(connection)
            .Outstanding(), cancellationToken).ConfigureAwait(false);

        var landed = 0;
        foreach (var run in outstanding)
        {
            // Outstanding runs belonging to other devices or other install epochs are left for
            // their own peer's pull.
            if (run.DeviceOrdinal != peerOrdinal || run.InstallEpoch != peerEpoch) continue;
            // The null-forgiving operator holds because PullAsync only calls this when backfill is
            // not null.
            var slice = await backfill!.AdvanceAsync(run, documents, cancellationToken).ConfigureAwait(false);
            landed += slice.Written;
        }
        return landed;
    }

    /// <summary>Absorb a reply that has already arrived, without documents.</summary>
    public Task<ReplicationPullOutcome> AbsorbAsync(
        ReplicationReply reply, int peerOrdinal, CancellationToken cancellationToken = default)
        => AbsorbAsync(reply, documents: null, peerOrdinal, cancellationToken);

    /// <summary>
    /// Absorb a reply that has already arrived — for a caller that reached the peer and read the reply
    /// through its own exchange and not this one. <paramref name="peerOrdinal"/> is the <b>source</b> of
    /// the chunk and the label the diagnostics hang the peer on.
    /// </summary>
    public async Task<ReplicationPullOutcome> AbsorbAsync(ReplicationReply reply, IDocumentFetch? documents, int peerOrdinal, CancellationToken cancellationToken = default)
    {
        // A reply without a chunk is a refusal. Nothing is applied and the cursor stays where it
        // was.
        if (reply.Chunk is not { } chunk)
        {
            // Only an unreadable reply is recorded as an incident; any other refusal is only logged.
            var incident = reply.Refusal == ReplicationRefusal.Unreadable
                ? await RecordAsync(
                    (reporter, at) => reporter.UnreadableFrame(peerOrdinal, at), cancellationToken).ConfigureAwait(false)
                : (Guid?)null;

            if (incident is { } recorded)
            {
                log.Write(LogLevel.Warning, LogArea, "pull_refused",
                    LogField.Number("peer", peerOrdinal),
                    LogField.Text("refusal", reply.Refusal.ToString()),
                    LogField.Identifier("incident", recorded));
            }
            else
            {
                log.Write(LogLevel.Warning, LogArea, "pull_refused",
                    LogField.Number("peer", peerOrdinal),
                    LogField.Text("refusal", reply.Refusal.ToString()));
            }

            // A refusal reports zero applied and zero already held, with no coordinates.
            return new ReplicationPullOutcome(
                ReplicationPullVerdict.Refused, 0, 0, Array.Empty<OplogCoordinate>(), reply.Refusal, ChunkRejection.None, incident, false);
        }

        // The denial arrives here AS data, not as an exception.
        var result = await applier.ApplyAsync(chunk, documents, cancellationToken).ConfigureAwait(false);

        // A chunk that applied, already held and deferred nothing while carrying bodyless operations
        // is rejected as bodyless.
        var rejection = result.Rejection;
        // Nothing landed, nothing was already present and nothing was deferred, yet bodyless
        // operations arrived. In that case the whole chunk is treated as a rejection rather than
        // as an empty success.
        if (rejection == ChunkRejection.None && result.Bodyless > 0 && result.Applied == 0 && result.AlreadyHeld == 0 && result.Deferred == 0)
            rejection = ChunkRejection.DocumentUnavailable;

        // A rejection returns before the cursor advance, so the rejected range is requested again
        // on the next pull.
        if (rejection != ChunkRejection.None)
        {
            var refusal = await RecordAsync(
                (reporter, at) => reporter.RejectedChunk(rejection, peerOrdinal, at), cancellationToken).ConfigureAwait(false);

            log.Write(LogLevel.Warning, LogArea, "chunk_rejected",
                LogField.Number("peer", peerOrdinal),
                LogField.Text("rejection", rejection.ToString()),
                LogField.Identifier("incident", refusal));

            return new ReplicationPullOutcome(
                ReplicationPullVerdict.Rejected, 0, 0, Array.Empty<OplogCoordinate>(), default, rejection, refusal,
                result.Bodyless > 0);
        }

        // An empty chunk is checked only after rejection, so an empty but rejected chunk still
        // produces an incident. An up-to-date result neither records conflicts nor moves the
        // cursor.
        if (chunk.IsEmpty)
            return new ReplicationPullOutcome(ReplicationPullVerdict.UpToDate, 0, 0, Array.Empty<OplogCoordinate>(), default, ChunkRejection.None);

        // One incident per contested coordinate; the first stays the outcome's named handle.
        Guid? incidentId = null;
        foreach (var conflict in result.Conflicts)
        {
            // Each incident is its own writer submission, written before the cursor advance. If
            // recording throws, the cursor stays put and the same chunk comes back on the next
            // pull.
            var incident = await RecordAsync(
                (reporter, at) => reporter.DuplicateCoordinate(conflict, LosingArrival(chunk, conflict), at), cancellationToken).ConfigureAwait(false);

            // Only the first conflict's incident id is kept as the outcome's handle. Later ones
            // are still recorded.
            incidentId ??= incident;
        }

        // The cursor advances to the applier's Through coordinate, which may fall short of the
        // chunk's end when operations were deferred.
        await writer.Submit(c =>
            new SqliteSyncCursorStore(c).Advance(result.Through, SyncDirection.Inbound, ToMicroseconds(clock.Effective)), cancellationToken).ConfigureAwait(false);

        // A clamped stamp is recorded as an incident for the operator.
        Guid? clampIncident = null;
        if (result.Clamped > 0)
        {
            var incident = await RecordAsync(
                (reporter, at) => reporter.ImplausibleRemoteStamp(peerOrdinal, at),
                cancellationToken).ConfigureAwait(false);

            log.Write(LogLevel.Warning, LogArea, "chunk_stamp_clamped",
                LogField.Number("peer", peerOrdinal),
                LogField.Number("clamped", result.Clamped),
                LogField.Number("operations", chunk.Operations.Count),
                LogField.Identifier("incident", incident));

            // This is used as the outcome's incident only when no conflict incident exists,
            // because conflicts take precedence.
            clampIncident = incident;
        }

        if (result.Bodyless > 0)
        {
            log.Write(LogLevel.Warning, LogArea, "chunk_bodyless",
                LogField.Number("peer", peerOrdinal),
                LogField.Number("applied", result.Applied),
                LogField.Number("bodyless", result.Bodyless),
                LogField.Number("operations", chunk.Operations.Count),
                LogField.Number("through_seq", result.Through.Seq));
        }

        // The three log branches are exclusive. With conflicts, a deferral is not logged as
        // chunk_deferred, only as part of the conflict line.
        if (incidentId is { } related)
        {
            log.Write(LogLevel.Warning, LogArea, "chunk_applied_with_conflicts",
                LogField.Number("peer", peerOrdinal),
                LogField.Number("applied", result.Applied),
                LogField.Number("already_held", result.AlreadyHeld),
                LogField.Number("conflicts", result.Conflicts.Count),
                LogField.Number("through_seq", result.Through.Seq),
                LogField.Identifier("incident", related));
        }
        else if (result.Deferred > 0)
        {
            log.Write(LogLevel.Warning, LogArea, "chunk_deferred",
                LogField.Number("peer", peerOrdinal),
                LogField.Number("applied", result.Applied),
                LogField.Number("already_held", result.AlreadyHeld),
                LogField.Number("deferred", result.Deferred),
                LogField.Number("awaiting_seq", result.AwaitingSeq ?? 0),
                LogField.Number("through_seq", result.Through.Seq));
        }
        else
        {
            log.Write(LogLevel.Info, LogArea, "chunk_applied",
                LogField.Number("peer", peerOrdinal),
                LogField.Number("applied", result.Applied),
                LogField.Number("already_held", result.AlreadyHeld),
                LogField.Number("conflicts", result.Conflicts.Count),
                LogField.Number("through_seq", result.Through.Seq));
        }

        return new ReplicationPullOutcome(
            ReplicationPullVerdict.Applied,
            result.Applied,
            result.AlreadyHeld,
            result.Conflicts,
            default,
            ChunkRejection.None,
            incidentId ?? clampIncident,
            result.Bodyless > 0);
    }

    private Task<Guid> RecordAsync(Func<IncidentReporter, long, Guid> report, CancellationToken cancellationToken)
    {
        // The timestamp is taken before the submission is queued, so it marks when recording was
        // requested.
        var atMicroseconds = ToMicroseconds(clock.Effective);
        return writer.Submit(c => report(new IncidentReporter(new SqliteSyncIncidentLog(c, ids)), atMicroseconds), cancellationToken);
    }

    // The entity of the chunk's own operation holding the contested coordinate, or empty when none does.
    private static Guid LosingArrival(ReplicationChunk chunk, OplogCoordinate contested)
    {
        foreach (var operation in chunk.Operations)
            if (operation.Coordinate == contested) return operation.EntityUid;
        // The empty id is what the incident receives when no operation in this chunk holds the
        // contested coordinate.
        return Guid.Empty;
    }

    /// <summary>This node's own stream position and the pull cursor of every other stream it holds,
    /// up to the wire's maximum number of streams.</summary>
    private static StreamSetRequest Describe(DatastoreConnection connection, int ownOrdinal, long ownEpoch)
    {
        var cursors = new SqliteSyncCursorStore(connection);
        var streams = new SqliteOplogSource(connection).Streams();
        // Seq 0 stays as this node's own position unless the store lists its stream.
        var own = new StreamPosition(ownOrdinal, ownEpoch, 0);
        var pulled = new List<StreamPosition>(streams.Count);
        foreach (var stream in streams)
        {
            // Streams match as own only when both ordinal and epoch match. A different epoch on
            // the same device is pulled like any other peer.
            if (stream.DeviceOrdinal == ownOrdinal && stream.InstallEpoch == ownEpoch) own = stream;
            else
            {
                // Once the cap is reached, later peer streams are left out of the pulled list,
                // but the walk goes on so this node's own stream is still found.
                if (pulled.Count >= ReplicationWire.MaximumStreams) continue;
                var cursor = cursors.Read(stream.DeviceOrdinal, stream.InstallEpoch, SyncDirection.Inbound);
                pulled.Add(new StreamPosition(stream.DeviceOrdinal, stream.InstallEpoch, cursor.Seq));
            }
        }
        return new StreamSetRequest(own, pulled);
    }

    private static ReplicationPullVerdict Worst(List<ReplicationPullOutcome> outcomes)
    {
        // No outcomes at all, for example when every stream was this node's own, counts as up to
        // date.
        if (outcomes.Count == 0) return ReplicationPullVerdict.UpToDate;
        // The array order is the severity ranking: Rejected over Refused over Unreachable over
        // Applied. The first verdict present wins.
        foreach (var verdict in new[] { ReplicationPullVerdict.Rejected, ReplicationPullVerdict.Refused, ReplicationPullVerdict.Unreachable, ReplicationPullVerdict.Applied })
            if (outcomes.Any(outcome => outcome.Verdict == verdict)) return verdict;
        return ReplicationPullVerdict.UpToDate;
    }

    private static long ToMicroseconds(DateTimeOffset at) => at.ToUnixTimeMilliseconds() * 1000;
}
