/*
 * Turns sync replication messages into fixed-layout big-endian byte arrays and back: a
 * single-stream request and chunk, a multi-stream request and chunk, and a one-byte refusal.
 * Encoders throw on null or oversize input. Decoders return false on any wrong length, count or
 * field value, and leave the output null or default. Both chunk formats share WriteOperation and
 * TryReadOperation for one fixed-size operation record. Every decoder checks a count against the
 * bytes actually present before allocating an array of that size, so a forged count cannot force a
 * large allocation.
 */
using System.Buffers.Binary;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Sync;
using TalroVia.Core.Time;

namespace TalroVia.Application.Sync;

[EditionFeature(Feature.SyncHub)]
public static class ReplicationWire
{
    /// <summary>
    /// Sum of the operation record fields written by WriteOperation: 4+8+8 coordinate, 1 kind, 16
    /// entity uid, 8 micros, 4 counter, 16 key and 8 occurred-at, so 73.
    /// </summary>
    public const int OperationLength = 73;
    /// <summary>
    /// Device ordinal (4) plus install epoch (8) plus after-seq (8).
    /// </summary>
    public const int RequestLength = 20;
    /// <summary>
    /// 16 bytes: device ordinal, install epoch, then operation count, which precede the packed
    /// operation records.
    /// </summary>
    private const int ChunkHeaderLength = sizeof(int) + sizeof(long) + sizeof(int);
    public const int StreamPositionLength = sizeof(int) + sizeof(long) + sizeof(long);
    private const int StreamSetHeaderLength = sizeof(int);
    /// <summary>
    /// 32 bytes per stream-set answer: the 16-byte chunk header followed by held-through seq and
    /// origin-claimed latest seq.
    /// </summary>
    private const int StreamSetEntryHeaderLength =
        sizeof(int) + sizeof(long) + sizeof(int) + sizeof(long) + sizeof(long);

    /// <summary>
    /// Both chunk encoders compare their computed frame length against this and throw rather than
    /// emit a larger frame.
    /// </summary>
    public static int MaximumPayload => ChunkBudget.Default.MaximumBytes;

    /// <summary>
    /// Writes the fields without range checks. TryDecodeRequest later rejects an ordinal or epoch
    /// below 1 and an after-seq below 0.
    /// </summary>
    public static byte[] Encode(ReplicationRequest request)
    {
        var payload = new byte[RequestLength];
        BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(0, 4), request.DeviceOrdinal);
        BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(4, 8), request.InstallEpoch);
        BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(12, 8), request.AfterSeq);
        return payload;
    }

    public static bool TryDecodeRequest(ReadOnlySpan<byte> source, out ReplicationRequest request)
    {
        request = default;
        // Only an exact 20-byte frame is accepted, so trailing or missing bytes fail outright.
        if (source.Length != RequestLength) return false;

        var deviceOrdinal = BinaryPrimitives.ReadInt32BigEndian(source[..4]);
        var epoch = BinaryPrimitives.ReadInt64BigEndian(source[4..12]);
        var after = BinaryPrimitives.ReadInt64BigEndian(source[12..20]);
        if (deviceOrdinal < 1 || epoch < 1 || after < 0) return false;

        request = new ReplicationRequest(deviceOrdinal, epoch, after);
        return true;
    }

    public static byte[] Encode(ReplicationChunk chunk)
    {
        ArgumentNullException.ThrowIfNull(chunk);
        // Example: three operations give 16 + 3 × 73 = 235 bytes, checked against MaximumPayload
        // before anything is allocated.
        var length = ChunkHeaderLength + chunk.Operations.Count * OperationLength;
        ArgumentOutOfRangeException.ThrowIfGreaterThan(length, MaximumPayload);
        var payload = new byte[length];
        BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(0, 4), chunk.DeviceOrdinal);
        BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(4, 8), chunk.InstallEpoch);
        BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(12, 4), chunk.Operations.Count);

        var offset = ChunkHeaderLength;
        foreach (var operation in chunk.Operations)
        {
            WriteOperation(payload.AsSpan(offset, OperationLength), operation);
            offset += OperationLength;
        }
        return payload;
    }

    public static bool TryDecodeChunk(ReadOnlySpan<byte> source, out ReplicationChunk? chunk)
    {
        chunk = null;
        if (source.Length < ChunkHeaderLength) return false;
        var deviceOrdinal = BinaryPrimitives.ReadInt32BigEndian(source[..4]);
        var epoch = BinaryPrimitives.ReadInt64BigEndian(source[4..12]);
        var count = BinaryPrimitives.ReadInt32BigEndian(source[12..16]);
        if (deviceOrdinal < 1 || epoch < 1 || count < 0) return false;
        // Dividing the available bytes, instead of multiplying count, keeps a huge count from
        // overflowing. With 162 bytes, (162 − 16) / 73 = 2, so a count of 3 fails here.
        if (count > (source.Length - ChunkHeaderLength) / OperationLength) return false;
        // Once the count fits, the length must match it exactly, so extra trailing bytes also
        // reject the frame.
        if (source.Length != ChunkHeaderLength + count * OperationLength) return false;

        var operations = new ReplicationOperation[count];
        for (var index = 0; index < count; index++)
        {
            var offset = ChunkHeaderLength + index * OperationLength;
            // One invalid operation fails the whole chunk, and no partial chunk is returned.
            if (!TryReadOperation(source.Slice(offset, OperationLength), out var operation)) return false;
            operations[index] = operation;
        }

        chunk = new ReplicationChunk(deviceOrdinal, epoch, operations);
        return true;
    }

    // ---------- Multi-stream frames ----------
    public static int MaximumStreams => 64;

    public static byte[] Encode(StreamSetRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(request.Streams.Count, MaximumStreams);
        // The layout is a count, then the requester's own position, then one position per stream.
        // The count excludes Self, so two streams give 4 + 20 + 2 × 20 = 64 bytes.
        var payload = new byte[StreamSetHeaderLength + StreamPositionLength
                               + request.Streams.Count * StreamPositionLength];
        BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(0, 4), request.Streams.Count);
        BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(4, 4), request.Self.DeviceOrdinal);
        BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(8, 8), request.Self.InstallEpoch);
        BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(16, 8), request.Self.AfterSeq);
        var offset = StreamSetHeaderLength + StreamPositionLength;
        foreach (var stream in request.Streams)
        {
            BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(offset, 4), stream.DeviceOrdinal);
            BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(offset + 4, 8), stream.InstallEpoch);
            BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(offset + 12, 8), stream.AfterSeq);
            offset += StreamPositionLength;
        }
        return payload;
    }

    public static bool TryDecodeStreamSetRequest(ReadOnlySpan<byte> source, out StreamSetRequest? request)
    {
        request = null;
        // At least 24 bytes are required, because the count and the Self position are present even
        // with zero streams.
        if (source.Length < StreamSetHeaderLength + StreamPositionLength) return false;
        var count = BinaryPrimitives.ReadInt32BigEndian(source[..4]);
        if (count < 0 || count > MaximumStreams) return false;
        if (count > (source.Length - StreamSetHeaderLength - StreamPositionLength) / StreamPositionLength)
            return false;
        if (source.Length != StreamSetHeaderLength + StreamPositionLength + count * StreamPositionLength)
            return false;

        var identity = new StreamPosition(
            BinaryPrimitives.ReadInt32BigEndian(source[4..8]),
            BinaryPrimitives.ReadInt64BigEndian(source[8..16]),
            BinaryPrimitives.ReadInt64BigEndian(source[16..24]));
        // The requester's own position must pass IsPossible, or the frame is refused before any
        // stream entries are read.
        if (!identity.IsPossible) return false;

        var streams = new StreamPosition[count];
        for (var index = 0; index < count; index++)
        {
            var offset = StreamSetHeaderLength + StreamPositionLength + index * StreamPositionLength;
            var candidate = new StreamPosition(
                BinaryPrimitives.ReadInt32BigEndian(source.Slice(offset, 4)),
                BinaryPrimitives.ReadInt64BigEndian(source.Slice(offset + 4, 8)),
                BinaryPrimitives.ReadInt64BigEndian(source.Slice(offset + 12, 8)));
            // Refusing the whole frame on a duplicate keeps one list from meaning two things at
            // once: which origins it asks about decides who gets answered, and which answer is
            // theirs.
            if (!candidate.IsPossible) return false;
            // The pairwise scan is bounded by MaximumStreams, so at most 64 × 63 / 2 = 2016
            // comparisons.
            for (var earlier = 0; earlier < index; earlier++)
                if (streams[earlier].SameStreamAs(candidate)) return false;
            streams[index] = candidate;
        }

        request = new StreamSetRequest(identity, streams);
        return true;
    }

    public static byte[] Encode(StreamSetChunk chunk)
    {
        ArgumentNullException.ThrowIfNull(chunk);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(chunk.Streams.Count, MaximumStreams);
        // Summed as long with each product widened, so many large answers cannot wrap before the
        // MaximumPayload comparison. Example: one answer with two operations gives 4 + 32 + 146 =
        // 182.
        long length = StreamSetHeaderLength;
        foreach (var answer in chunk.Streams)
            length += StreamSetEntryHeaderLength + (long)answer.Chunk.Operations.Count * OperationLength;
        ArgumentOutOfRangeException.ThrowIfGreaterThan(length, MaximumPayload);

        var payload = new byte[checked((int)length)];
        BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(0, 4), chunk.Streams.Count);
        var offset = StreamSetHeaderLength;
        foreach (var answer in chunk.Streams)
        {
            BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(offset, 4), answer.Chunk.DeviceOrdinal);
            BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(offset + 4, 8), answer.Chunk.InstallEpoch);
            BinaryPrimitives.WriteInt32BigEndian(
                payload.AsSpan(offset + sizeof(int) + sizeof(long), 4), answer.Chunk.Operations.Count);
            // Negative seqs are clamped to 0 because TryDecodeStreamSetChunk rejects negative
            // held-through and latest values. A negative value written here would make the frame
            // undecodable.
            BinaryPrimitives.WriteInt64BigEndian(
                payload.AsSpan(offset + ChunkHeaderLength, 8), Math.Max(0, answer.HeldThroughSeq));
            BinaryPrimitives.WriteInt64BigEndian(
                payload.AsSpan(offset + StreamSetEntryHeaderLength - sizeof(long), 8),
                Math.Max(0, answer.OriginClaimedLatestSeq));

            offset += StreamSetEntryHeaderLength;
            foreach (var operation in answer.Chunk.Operations)
            {
                WriteOperation(payload.AsSpan(offset, OperationLength), operation);
                offset += OperationLength;
            }
        }
        return payload;
    }

    public static bool TryDecodeStreamSetChunk(ReadOnlySpan<byte> source, out StreamSetChunk? chunk)
    {
        chunk = null;
        if (source.Length < sizeof(int)) return false;
        var count = BinaryPrimitives.ReadInt32BigEndian(source[..sizeof(int)]);
        if (count < 0 || count > MaximumStreams) return false;
        // A header cannot advance past this test, so a hostile count is refused before one
        // allocation and without any wraparound in the running offset below.
        if ((long)count * StreamSetEntryHeaderLength
            > (long)source.Length - sizeof(int)) return false;

        var answers = new StreamAnswer[count];
        var offset = sizeof(int);
        for (var index = 0; index < count; index++)
        {
            // Entries vary in length, so each entry header is bounds-checked against the bytes
            // left at the running offset before it is read.
            if (source.Length - offset < StreamSetEntryHeaderLength) return false;
            var deviceOrdinal = BinaryPrimitives.ReadInt32BigEndian(source.Slice(offset, 4));
            var epoch = BinaryPrimitives.ReadInt64BigEndian(source.Slice(offset + 4, 8));
            var operationCount = BinaryPrimitives.ReadInt32BigEndian(
                source.Slice(offset + sizeof(int) + sizeof(long), 4));
            var heldThroughSeq = BinaryPrimitives.ReadInt64BigEndian(
                source.Slice(offset + ChunkHeaderLength, 8));
            var originLatest = BinaryPrimitives.ReadInt64BigEndian(
                source.Slice(offset + StreamSetEntryHeaderLength - sizeof(long), 8));
            // The same ranges as the single-stream chunk apply, plus non-negative held-through and
            // origin-latest seqs, matching what Encode clamps to.
            if (deviceOrdinal < 1 || epoch < 1 || operationCount < 0
                || heldThroughSeq < 0 || originLatest < 0) return false;
            offset += StreamSetEntryHeaderLength;
            // The offset has already moved past this entry's header, so the operation count is
            // tested against the bytes after it before the operations array is allocated.
            if (operationCount > (source.Length - offset) / OperationLength) return false;

            var operations = new ReplicationOperation[operationCount];
            for (var operation = 0; operation < operationCount; operation++)
            {
                if (!TryReadOperation(
                        source.Slice(offset, OperationLength), out var decoded)) return false;
                operations[operation] = decoded;
                offset += OperationLength;
            }

            // The new answer is compared with each earlier one through Answers on its device
            // ordinal and epoch. A match refuses the frame, after this entry's operations have
            // already been parsed.
            for (var earlier = 0; earlier < index; earlier++)
                if (answers[earlier].Answers(deviceOrdinal, epoch)) return false;

            answers[index] = new StreamAnswer(
                new ReplicationChunk(deviceOrdinal, epoch, operations), heldThroughSeq, originLatest);
        }

        // Every byte must be consumed by the declared entries, so trailing data rejects the frame.
        if (offset != source.Length) return false;

        chunk = new StreamSetChunk(answers);
        return true;
    }

    /// <summary>
    /// The refusal is sent as its enum value in a single byte.
    /// </summary>
    public static byte[] Encode(ReplicationRefusal refusal) => [(byte)refusal];

    public static bool TryDecodeRefusal(ReadOnlySpan<byte> source, out ReplicationRefusal refusal)
    {
        refusal = 0;
        if (source.Length != 1) return false;
        // Only the values 1 through 7 are accepted. Zero or anything else returns false and leaves
        // refusal at 0.
        if (source[0] is not (1 or 2 or 3 or 4 or 5 or 6 or 7)) return false;
        refusal = (ReplicationRefusal)source[0];
        return true;
    }

    /// <summary>
    /// Fills exactly 73 bytes at fixed offsets. TryReadOperation reads the same offsets, so the two
    /// must change together.
    /// </summary>
    private static void WriteOperation(Span<byte> destination, ReplicationOperation operation)
    {
        var coordinate = operation.Coordinate;
        BinaryPrimitives.WriteInt32BigEndian(destination[..4], coordinate.DeviceOrdinal);
        BinaryPrimitives.WriteInt64BigEndian(destination.Slice(4, 8), coordinate.InstallEpoch);
        BinaryPrimitives.WriteInt64BigEndian(destination.Slice(12, 8), coordinate.Seq);
        destination[20] = (byte)operation.Kind;
        Uuid7Storage.WriteBytes(operation.EntityUid, destination.Slice(21, 16));
        BinaryPrimitives.WriteInt64BigEndian(destination.Slice(37, 8), operation.Stamp.Micros);
        BinaryPrimitives.WriteInt32BigEndian(destination.Slice(45, 4), operation.Stamp.Counter);
        Uuid7Storage.WriteBytes(operation.Key.Value, destination.Slice(49, 16));
        BinaryPrimitives.WriteInt64BigEndian(destination.Slice(65, 8), operation.OccurredAtUtc);
    }

    private static bool TryReadOperation(ReadOnlySpan<byte> source, out ReplicationOperation operation)
    {
        operation = default;
        var deviceOrdinal = BinaryPrimitives.ReadInt32BigEndian(source[..4]);
        var epoch = BinaryPrimitives.ReadInt64BigEndian(source[4..12]);
        var seq = BinaryPrimitives.ReadInt64BigEndian(source[12..20]);
        // Coordinate parts must be at least 1, so a zero-filled record is refused here.
        if (deviceOrdinal < 1 || epoch < 1 || seq < 1) return false;
        // The kind byte must be one that ReplicationWireKinds.Carries accepts, before it is cast
        // to OplogEntityKind below.
        if (!ReplicationWireKinds.Carries(source[20])) return false;

        var entityUid = Uuid7Storage.FromBytes(source.Slice(21, 16));
        var micros = BinaryPrimitives.ReadInt64BigEndian(source.Slice(37, 8));
        var counter = BinaryPrimitives.ReadInt32BigEndian(source.Slice(45, 4));
        // A timestamp with negative microseconds or a negative counter is refused.
        if (micros < 0 || counter < 0) return false;

        var key = Uuid7Storage.FromBytes(source.Slice(49, 16));
        // An empty Guid for either the entity uid or the operation key refuses the operation.
        if (entityUid == Guid.Empty || key == Guid.Empty) return false;

        // The occurred-at value is taken as stored, with no range check of its own.
        var occurredAt = BinaryPrimitives.ReadInt64BigEndian(source.Slice(65, 8));
        operation = new ReplicationOperation(
            new OplogCoordinate(deviceOrdinal, epoch, seq),
            (OplogEntityKind)source[20],
            entityUid,
            new HybridLogicalTimestamp(micros, counter),
            OperationKey.FromStoredValue(key),
            occurredAt);
        return true;
    }
}

/// <summary>
/// What one operation may be a change *to*, written once for both ends.
/// </summary>
[EditionFeature(Feature.SyncHub)]
public sealed record ReplicationWireKind(
    OplogEntityKind Kind,
    string RootTable,
    IReadOnlyList<string> CarriedTables,
    string Remark);
