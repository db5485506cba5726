using System.Buffers.Binary;
using System.ComponentModel.DataAnnotations;

using TalroVia.Core.Editions;
using TalroVia.Core.Sync;

namespace TalroVia.Application.Sync;

/// <summary>
/// One document, or one part of it, at its replication coordinate.
/// </summary>
[EditionFeature(Feature.LanSync)]
public readonly record struct ReplicationDocument(OplogCoordinate Coordinate, OplogEntityKind Kind, ReadOnlyMemory<byte> Body, int Part, int Parts, int TotalLength)
{
    /// <summary>
    /// A whole document carries its entire body and names it as such: part one
    /// of one, and both lengths equal to the body's own.
    /// </summary>
    public ReplicationDocument(OplogCoordinate coordinate, OplogEntityKind kind, ReadOnlyMemory<byte> body)
        : this(coordinate, kind, body, 1, 1, body.Length)
    {
    }

    /// <summary>True where the body is the whole document.</summary>
    public bool IsWhole => Parts == 1 && Part == 1 && Body.Length == TotalLength;

    /// <summary>
    /// True where the four numbers describe a real slicing of a point the body
    /// actually reaches.
    /// </summary>
    public bool IsWellFormed
        => Parts >= 1 && Part >= 1 && Part <= Parts && TotalLength >= 0 && Body.Length <= TotalLength && (Parts > 1 || Body.Length == TotalLength);
}

/// <summary>
/// What a peer asks a document drain one part at a time.
/// </summary>
[EditionFeature(Feature.LanSync)]
public readonly record struct DocumentRequest(int DeviceOrdinal, long InstallEpoch, long FromSeq, long ThroughSeq, int FromPart)
{
    /// <summary>Four device, eight epoch, eight from, eight through, four part.</summary>
    public const int Length = 32;

    /// <summary>
    /// Names the first part.
    /// </summary>
    public DocumentRequest(int deviceOrdinal, long installEpoch, long fromSeq, long throughSeq)
        : this(deviceOrdinal, installEpoch, fromSeq, throughSeq, 1)
    {
    }

    /// <summary>
    /// True where the request names a run a responder can answer.
    /// </summary>
    public bool IsWellFormed
        => DeviceOrdinal >= 1 && InstallEpoch >= 1 && FromSeq >= 1
            && ThroughSeq >= FromSeq && FromPart >= 1 && FromPart <= DocumentWire.MaximumParts;
}

/// <summary>
/// One bounded page of documents.
/// </summary>
[EditionFeature(Feature.LanSync)]
public sealed record DocumentChunk(int DeviceOrdinal, long InstallEpoch, IReadOnlyList<ReplicationDocument> Documents)
{
    /// <summary>A page with nothing in it.</summary>
    public static DocumentChunk Empty(int deviceOrdinal, long installEpoch) => new(deviceOrdinal, installEpoch, []);

    public bool IsEmpty => Documents.Count == 0;
}

/// <summary>
/// The byte layout every surface of a document drain agrees on.
/// </summary>
[EditionFeature(Feature.LanSync)]
public static class DocumentWire
{
    /// <summary>Four device, eight epoch, four count.</summary>
    private const int ChunkHeaderLength = 16;

    /// <summary>Eight sequence, one kind, four part, four parts, four total length, four body length.</summary>
    private const int EnvelopeHeaderLength = 25;

    /// <summary>
    /// The ceiling of a document's part count.
    /// </summary>
    public const int MaximumParts = 64;

    /// <summary>The largest encoded chunk.</summary>
    public static int MaximumPayload => ChunkBudget.Default.MaximumBytes;

    /// <summary>The largest body one part can carry.</summary>
    public static int MaximumSlice => MaximumPayload - ChunkHeaderLength - EnvelopeHeaderLength;

    /// <summary>
    /// The largest document this edition accepts, which is what <see cref="Fragment"/>
    /// refuses past rather than truncating.
    /// </summary>
    public static int MaximumDocument => MaximumSlice * MaximumParts;

    /// <summary>
    /// Fills one page from <paramref name="whole"/>: whole documents while they
    /// fit, or, where a document over <see cref="MaximumSlice"/> comes first,
    /// its single part <paramref name="fromPart"/>.
    /// </summary>
    /// <remarks>
    /// A document over <see cref="MaximumDocument"/> throws rather than being
    /// truncated, as does a part the first document does not have.
    /// </remarks>
    public static IReadOnlyList<ReplicationDocument> Fragment(IReadOnlyList<ReplicationDocument> whole, int fromPart)
    {
        ArgumentNullException.ThrowIfNull(whole);
        ArgumentOutOfRangeException.ThrowIfLessThan(fromPart, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(fromPart, MaximumParts);

        var result = new List<ReplicationDocument>();
        // The page budget starts below the frame by the chunk header, and each document then costs
        // its envelope header plus its body.
        int budget = MaximumPayload - ChunkHeaderLength;
        bool first = true;

        foreach (ReplicationDocument document in whole)
        {
            if (document.TotalLength > MaximumDocument)
            {
                throw new ArgumentException(FormattableString.Invariant($"A document of {document.TotalLength} bytes at seq {document.Coordinate.Seq} is over the {MaximumDocument}-byte ceiling and is refused rather than truncated (O283)."), nameof(whole));
            }

            // A document up to MaximumSlice is one part. Above it, the count is a ceiling
            // division: with a slice of 1000, 2500 bytes give (2499 / 1000) + 1 = 3 parts, and
            // exactly 2000 gives 2.
            int parts = PartsOf(document.TotalLength);
            // Only the first document may resume mid-way. Every later one starts at part one,
            // because a page that reaches it never carried any of its parts.
            int from = first ? fromPart : 1;
            first = false;

            if (parts == 1 && from == 1)
            {
                // Never starve a whole document off a page: when one cannot fit
                // in what is left of an otherwise non-empty page, it waits for
                // the next one.
                if (budget < EnvelopeHeaderLength + document.Body.Length && result.Count > 0)
                {
                    // Stopping rather than skipping keeps the page in sequence order, so a smaller
                    // document further on never overtakes this one.
                    break;
                }

                // On an empty page this always fits: a body of at most MaximumSlice plus the
                // envelope header is exactly what a fresh budget holds.
                result.Add(document);
                budget -= EnvelopeHeaderLength + document.Body.Length;
                continue;
            }

            // An oversize document only ever travels alone, so one that follows
            // other documents stops the page before it.
            if (result.Count > 0)
            {
                // Stopping here leaves the oversize document first on the next page, where its
                // parts can be sent.
                break;
            }

            // fromPart can be up to MaximumParts, so a short document may not have the part asked
            // for.
            if (from > parts)
            {
                throw new ArgumentException(FormattableString.Invariant($"Slice {from} was asked for and seq {document.Coordinate.Seq} has {parts}."), nameof(whole));
            }

            // Part n starts n - 1 whole slices in: with a slice of 1000, part 3 of a 2500-byte
            // document starts at 2000.
            int offset = (from - 1) * MaximumSlice;
            // Every part but the last is a full slice. The last carries the remainder, 500 bytes
            // in the same example.
            int length = Math.Min(MaximumSlice, document.TotalLength - offset);
            result.Add(new(document.Coordinate, document.Kind, document.Body.Slice(offset, length), from, parts, document.TotalLength));
            // A part of an oversize document fills the page on its own, so nothing follows it.
            break;
        }

        return result;
    }

    /// <summary>The number of parts <paramref name="totalLength"/> needs; at least one, even empty.</summary>
    public static int PartsOf(int totalLength) => totalLength <= MaximumSlice ? 1 : (totalLength - 1) / MaximumSlice + 1;

    /// <summary>Encodes a request in the field order the record names them.</summary>
    public static byte[] Encode(DocumentRequest request)
    {
        if (!request.IsWellFormed)
        {
            throw new ArgumentException(FormattableString.Invariant($"A document request must name a real run: device {request.DeviceOrdinal}, epoch {request.InstallEpoch}, {request.FromSeq}..{request.ThroughSeq}."), nameof(request));
        }

        var bytes = new byte[DocumentRequest.Length];
        // Offsets 0, 4, 12, 20 and 28 follow the field widths 4, 8, 8, 8 and 4, which add up to
        // DocumentRequest.Length.
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(0, 4), request.DeviceOrdinal);
        BinaryPrimitives.WriteInt64BigEndian(bytes.AsSpan(4, 8), request.InstallEpoch);
        BinaryPrimitives.WriteInt64BigEndian(bytes.AsSpan(12, 8), request.FromSeq);
        BinaryPrimitives.WriteInt64BigEndian(bytes.AsSpan(20, 8), request.ThroughSeq);
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(28, 4), request.FromPart);
        return bytes;
    }

    /// <summary>
    /// Reads a request back, refusing anything the encoder could not have made.
    /// </summary>
    public static bool TryDecodeRequest(ReadOnlySpan<byte> source, out DocumentRequest request)
    {
        request = default;

        // The request has a fixed size, so any other length is refused before any field is read.
        if (source.Length != DocumentRequest.Length)
        {
            return false;
        }

        var decoded = new DocumentRequest(BinaryPrimitives.ReadInt32BigEndian(source.Slice(0, 4)), BinaryPrimitives.ReadInt64BigEndian(source.Slice(4, 8)), BinaryPrimitives.ReadInt64BigEndian(source.Slice(12, 8)), BinaryPrimitives.ReadInt64BigEndian(source.Slice(20, 8)),
            BinaryPrimitives.ReadInt32BigEndian(source.Slice(28, 4)));

        // Each field may be individually legal while the request names no run:
        // an epoch before the first, or a window that ends before it starts.

        if (!decoded.IsWellFormed)
        {
            return false;
        }

        request = decoded;
        return true;
    }

    /// <summary>Encodes a bounded page of documents in one stream.</summary>
    /// <remarks>
    /// Refuses a document whose coordinate differs from the chunk's header, a
    /// document that is not a possible slicing, and a chunk larger than
    /// <see cref="MaximumPayload"/>.
    /// </remarks>
    public static byte[] Encode(DocumentChunk chunk)
    {
        ArgumentNullException.ThrowIfNull(chunk);

        // The size is worked out before allocating so the buffer is exact and the frame check can
        // refuse before anything is written.
        int length = ChunkHeaderLength;

        foreach (ReplicationDocument document in chunk.Documents)
        {
            if (document.Coordinate.DeviceOrdinal != chunk.DeviceOrdinal || document.Coordinate.InstallEpoch != chunk.InstallEpoch)
            {
                throw new ArgumentException(FormattableString.Invariant($"A document for ({document.Coordinate.DeviceOrdinal}, {document.Coordinate.InstallEpoch}) cannot travel in a chunk headed ({chunk.DeviceOrdinal}, {chunk.InstallEpoch}). The header names the stream once and the decoder rebuilds every coordinate from it."), nameof(chunk));
            }

            if (!document.IsWellFormed)
            {
                throw new ArgumentException(FormattableString.Invariant($"A document at seq {document.Coordinate.Seq} declares slice {document.Part} of {document.Parts} carrying {document.Body.Length} of {document.TotalLength} bytes, which is not a possible slicing."), nameof(chunk));
            }

            length += EnvelopeHeaderLength + document.Body.Length;
        }

        // A chunk over the frame is refused rather than written.
        if (length > MaximumPayload)
        {
            throw new ArgumentException(FormattableString.Invariant($"A document chunk of {length} bytes is over the {MaximumPayload}-byte frame. Slice the bodies with Fragment before encoding."), nameof(chunk));
        }

        var bytes = new byte[length];
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(0, 4), chunk.DeviceOrdinal);
        BinaryPrimitives.WriteInt64BigEndian(bytes.AsSpan(4, 8), chunk.InstallEpoch);
        // The decoder trusts this count only once the bytes that follow can hold that many
        // envelope headers.
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(12, 4), chunk.Documents.Count);

        int offset = ChunkHeaderLength;

        foreach (ReplicationDocument document in chunk.Documents)
        {
            // Only the sequence travels per document: the device and epoch act
            // once in the header; the part, the part count and the document's
            // own length ride beside it.
            BinaryPrimitives.WriteInt64BigEndian(bytes.AsSpan(offset, 8), document.Coordinate.Seq);
            // The decoder reads the kind back from this single byte at offset 8.
            bytes[offset + 8] = (byte)document.Kind;
            BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(offset + 9, 4), document.Part);
            BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(offset + 13, 4), document.Parts);
            BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(offset + 17, 4), document.TotalLength);
            BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(offset + 21, 4), document.Body.Length);
            offset += EnvelopeHeaderLength;

            // The buffer was sized from these same body lengths, so the copy always has room.
            document.Body.Span.CopyTo(bytes.AsSpan(offset));
            offset += document.Body.Length;
        }

        return bytes;
    }

    /// <summary>
    /// Reads a chunk back, refusing anything the encoder could not have made.
    /// </summary>
    public static bool TryDecodeChunk(ReadOnlySpan<byte> source, out DocumentChunk? chunk)
    {
        return TryDecodeChunk(source, out chunk, out _);
    }

    /// <summary>
    /// Reads a chunk back and says <i>why</i> it refused when its claims are
    /// internally inconsistent rather than merely short.
    /// </summary>
    public static bool TryDecodeChunk(ReadOnlySpan<byte> source, out DocumentChunk? chunk, out ReplicationRefusal refusal)
    {
        chunk = null;
        // Unreadable is the answer for short, truncated or header-invalid input. Only the checks
        // further down name a more specific reason.
        refusal = ReplicationRefusal.Unreadable;

        if (source.Length < ChunkHeaderLength)
        {
            return false;
        }

        int device = BinaryPrimitives.ReadInt32BigEndian(source.Slice(0, 4));
        long epoch = BinaryPrimitives.ReadInt64BigEndian(source.Slice(4, 8));
        int count = BinaryPrimitives.ReadInt32BigEndian(source.Slice(12, 4));

        // Refuse a header that does not name a real (device, epoch) or a
        // negative count.
        if (device < 1 || epoch < 1 || count < 0)
        {
            return false;
        }

        // The count is untrusted until the buffer can actually hold that many
        // envelope headers, and only then is an allocation of it safe.
        if (count > (source.Length - ChunkHeaderLength) / EnvelopeHeaderLength)
        {
            return false;
        }

        var result = new List<ReplicationDocument>(count);
        int offset = ChunkHeaderLength;

        for (int index = 0; index < count; index++)
        {
            // The pre-check bounded only envelope headers, not bodies, so each envelope is checked
            // again as bodies use up the buffer.
            if (source.Length - offset < EnvelopeHeaderLength)
            {
                return false;
            }

            long sequence = BinaryPrimitives.ReadInt64BigEndian(source.Slice(offset, 8));
            byte kind = source[offset + 8];
            int part = BinaryPrimitives.ReadInt32BigEndian(source.Slice(offset + 9, 4));
            int parts = BinaryPrimitives.ReadInt32BigEndian(source.Slice(offset + 13, 4));
            int total = BinaryPrimitives.ReadInt32BigEndian(source.Slice(offset + 17, 4));
            int length = BinaryPrimitives.ReadInt32BigEndian(source.Slice(offset + 21, 4));
            offset += EnvelopeHeaderLength;

            // A body length that runs past the buffer makes the stream unreadable, not
            // inconsistent, so the refusal stays Unreadable.
            if (sequence < 1 || length < 0 || source.Length - offset < length)
            {
                return false;
            }

            // These fields were read in full but contradict one another or the limits, which is
            // reported apart from plain truncation.
            if (part < 1 || parts < 1 || parts > MaximumParts || part > parts || total < 0 || total > MaximumDocument || length > total)
            {
                refusal = ReplicationRefusal.DocumentPartsDisagree;
                return false;
            }

            // A whole document carries its entire body and must say so.
            if (parts == 1 && length != total)
            {
                refusal = ReplicationRefusal.DocumentPartsDisagree;
                return false;
            }

            // A kind this build does not carry is reported as such rather than
            // as unreadable bytes.
            if (!ReplicationWireKinds.Carries(kind))
            {
                refusal = ReplicationRefusal.UnknownDocumentKind;
                return false;
            }

            // The body is copied out because a span cannot be stored, and the returned chunk must
            // not depend on the caller's buffer.
            result.Add(new(new(device, epoch, sequence), (OplogEntityKind)kind, source.Slice(offset, length).ToArray(), part, parts, total));
            offset += length;
        }

        // Trailing bytes after the counted documents mean the encoder did not produce this stream,
        // so it is refused.
        if (offset != source.Length)
        {
            return false;
        }

        chunk = new(device, epoch, result);
        // Success resets the refusal so no reason is left set on a good chunk.
        refusal = default;
        return true;
    }
}
