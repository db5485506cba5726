using TalroVia.Application.Sync;
using TalroVia.Core.Sync;

namespace TalroVia.Sync;

/// <summary>
/// Applies a replication chunk: validates that it is already a total
/// order, gathers the documents it needs and hands it to the store's
/// one-transaction sink.
/// </summary>
/// <remarks>
/// <para>
/// Apply order is pull order. There is no topological resolver, no
/// reordering pass, no dependency analysis, and no retry loop — each of
/// those would re-derive what the hub's planner already guaranteed and
/// each is exactly the kind of second source of truth the sync design
/// exists to NOT have.
/// </para>
/// <para>
/// The chunk arrives as a total order of already-resolved operations;
/// the hub's planner did the dependency work once, and the op log's
/// applied-rule enforcement (class doc on <see cref="BrarivanLocalOplogSink"/>)
/// inside the one transaction is the safety net. Validation here is
/// about the chunk's <em>shape</em>, not about re-proving conflict
/// decisions: it refuses a chunk that is not in strictly ascending
/// sequence order, a chunk containing an operation that belongs to a
/// different device or install generation than the stream it is
/// labelled with, and a chunk holding an operation with invalid
/// coordinates or an empty entity id. It does not re-decide any
/// conflict and does not reorder. A chunk that passes validation still
/// reaches its verdict in <see cref="BrarivanLocalOplogSink"/>, which is
/// the one place conflict logic lives.
/// </para>
/// </remarks>
public sealed class ChunkApplier
{
    private readonly IOplogSink sink;
    private readonly IBatchPositionRebuild? batches;

    public ChunkApplier(IOplogSink sink)
        : this(sink, null)
    {
    }

    /// <param name="batches">
    /// Batch-position rebuild. Optional because only a sink that carries
    /// the work itself begins one; an absent rebuild is correct for that
    /// sink rather than a missing step.
    /// </param>
    public ChunkApplier(IOplogSink sink, IBatchPositionRebuild? batches)
    {
        ArgumentNullException.ThrowIfNull(sink);
        this.sink = sink;
        this.batches = batches;
    }

    /// <summary>
    /// Validates the chunk's shape without touching the store. Returns
    /// <see cref="ChunkRejection.None"/> when the chunk is a well-formed
    /// total-order chunk for its own labelled stream.
    /// </summary>
    public static ChunkRejection Validate(ReplicationChunk chunk)
    {
        ArgumentNullException.ThrowIfNull(chunk);

        if (chunk.DeviceOrdinal < 1 || chunk.InstallEpoch < 1)
        {
            return ChunkRejection.Impossible;
        }

        // Starting at zero means the first operation passes with any Seq of 1 or more, since Seq
        // was already required to be positive.
        long previousSeq = 0;
        foreach (ReplicationOperation operation in chunk.Operations)
        {
            OplogCoordinate coordinate = operation.Coordinate;

            if (coordinate.DeviceOrdinal < 1
                || coordinate.InstallEpoch < 1
                || coordinate.Seq < 1)
            {
                return ChunkRejection.Impossible;
            }

            // This is checked after the positivity test, so a zero or negative coordinate reports
            // Impossible rather than MixedStream.
            if (coordinate.DeviceOrdinal != chunk.DeviceOrdinal
                || coordinate.InstallEpoch != chunk.InstallEpoch)
            {
                // An op carrying a different device's coordinate inside
                // this stream's chunk, or the same device's ordinal with
                // a different install epoch, is a transport mix-up — not
                // merely a gap in this stream.
                return ChunkRejection.MixedStream;
            }

            // Equal sequences fail too, so a duplicated operation is refused the same as a
            // reordered one; for example 4, 5, 5 stops at the second 5.
            if (coordinate.Seq <= previousSeq)
            {
                // Not strictly ascending means either a stale duplicate
                // or a reordered chunk; the hub never produces either
                // from one serve, so either is a transport bug and the
                // chunk is refused outright rather than applied in
                // whatever order would have come out.
                return ChunkRejection.OutOfOrder;
            }

            previousSeq = coordinate.Seq;

            // The applier never re-checks GUID validity beyond "the
            // entity isn't the sentinel-empty Guid". Sync wire seams
            // validated the GUID; once it's a Guid in this process it's
            // good enough to key off. Empty GUID is a trivial
            // well-shaped-JSON but nonsense row-ref shape.
            if (operation.EntityUid == System.Guid.Empty)
            {
                return ChunkRejection.Impossible;
            }
        }

        return ChunkRejection.None;
    }

    /// <summary>
    /// Applies a chunk. An empty chunk applies as an empty chunk with
    /// the hub anchor unchanged: no sink call happens at all, so there
    /// is no transaction for a sink to open when it sees nothing.
    /// </summary>
    public Task<ChunkApplyResult> ApplyAsync(
        ReplicationChunk chunk,
        CancellationToken cancellationToken) =>
        ApplyAsync(chunk, documents: null, cancellationToken);

    /// <summary>
    /// Applies a chunk together with the documents its uploads carry.
    /// </summary>
    /// <remarks>
    /// The documents are obtained here, before the sink is entered.
    /// Acquisition is network I/O and must not hold the one local
    /// connection, and the sink's contract is that no await occurs
    /// inside its transaction.
    ///
    /// The bound against the chunk's own last sequence is what stops a
    /// misbehaving server from fattening a small response arbitrarily:
    /// a request is for exactly this chunk's rows and no others.
    /// </remarks>
    /// <param name="documents">
    /// Where the device obtains missing document bytes. Supplied by the
    /// shell; the applier does not construct a client, so the
    /// authenticator is never in this assembly's reach.
    /// </param>
    public async Task<ChunkApplyResult> ApplyAsync(
        ReplicationChunk chunk,
        IDocumentFetch? documents,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(chunk);

        ChunkRejection rejection = Validate(chunk);
        if (rejection != ChunkRejection.None)
        {
            return ChunkApplyResult.Refused(rejection);
        }

        // Validation runs first, so an empty chunk with a bad device ordinal or epoch is still
        // refused instead of returning an empty result.
        if (chunk.IsEmpty)
        {
            return new ChunkApplyResult(
                0,
                0,
                System.Array.Empty<OplogCoordinate>(),
                ChunkRejection.None,
                OplogCoordinate.None);
        }

        // Without a fetcher the sink gets no documents; the batch rebuild still follows whatever
        // the sink reports touching.
        if (documents is null)
        {
            ChunkApplyResult plain = await sink
                .ApplyAsync(chunk, documents: null, cancellationToken);

            if (batches is not null && plain.TouchedBatches.Count > 0)
            {
                await batches
                    .RebuildAsync(plain.TouchedBatches, cancellationToken);
            }

            return plain;
        }

        // Operations arrive strictly ascending, so the first and last Seq bound the request; for
        // seqs 10 to 14 the request covers 10 through 14 only.
        var asked = new DocumentRequest(
            chunk.DeviceOrdinal,
            chunk.InstallEpoch,
            chunk.Operations[0].Coordinate.Seq,
            chunk.Operations[^1].Coordinate.Seq);

        DocumentGathering.Gathered gathered = await DocumentGathering
            .GatherAsync(documents, asked, cancellationToken);

        // A null collection refuses the whole chunk before the sink is entered, so no part of it
        // is applied.
        if (gathered.Documents is null)
        {
            return ChunkApplyResult.Refused(ChunkRejection.DocumentUnavailable);
        }

        ChunkApplyResult applied = await sink
            .ApplyAsync(chunk, gathered.Documents, cancellationToken);

        // The rebuild runs only after the sink returns, outside its transaction, and only when
        // batches were touched.
        if (batches is not null && applied.TouchedBatches.Count > 0)
        {
            await batches
                .RebuildAsync(applied.TouchedBatches, cancellationToken);
        }

        return applied;
    }
}
