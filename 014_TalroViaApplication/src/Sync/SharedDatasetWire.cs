using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Sync;

/// <summary>
/// Message bodies for the shared-dataset exchange. The operation code in the frame header
/// says which exchange a body belongs to.
/// </summary>
/// <remarks>
/// <para>
/// <b>One body codec for several exchanges.</b> Request and response bodies have different shapes, so a
/// reader that parsed "the body" as one of them would misread the other. <c>SharedManifestRequest</c>,
/// <c>SharedManifestPage</c>, <c>SharedRowRequest</c> and <c>SharedRowPage</c> are separate types, and
/// every decoder refuses a body that does not decode exactly as its own type.
/// </para>
/// <para>
/// <b>Opaque payloads.</b> A row carries its payload as bytes this codec does not read.
/// </para>
/// </remarks>
[EditionFeature(Feature.MultiTerminal)]
public static class SharedDatasetWire
{
    // A key is identified by its union's tag -- the first byte.
    private const byte KeyIsUid = 1;
    /// <summary>
    /// The tag values are wire format. Renumbering either one makes every peer misread keys that
    /// are already in flight, and TryReadKey refuses any other tag byte.
    /// </summary>
    private const byte KeyIsSetting = 2;

    /// <summary>
    /// The most entries one manifest page or entity page holds.
    /// </summary>
    /// <remarks>
    /// Bounds the decode loop, so a corrupted count is refused before it is walked.
    /// </remarks>
    public static int MaximumEntries => 512;

    /// <summary>
    /// The most bytes one entity page's body may total; the same bound as
    /// <see cref="ReplicationWire.MaximumPayload"/>.
    /// </summary>
    public static int MaximumPayload => ReplicationWire.MaximumPayload;

    // ---------- manifest request ----------

    /// <summary>
    /// Encodes a manifest request: entity class and next page index. Eight bytes.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="request"/> is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="request"/>.<see cref="SharedManifestRequest.AfterIndex"/> is negative.
    /// </exception>
    public static byte[] Encode(SharedManifestRequest request)
    {
        // Both checks run before allocating, so a bad request never yields a partial body.
        ArgumentNullException.ThrowIfNull(request);
        // A negative position is refused here because the decoder refuses it too. Encoding it
        // would produce a body no peer accepts.
        ArgumentOutOfRangeException.ThrowIfNegative(request.AfterIndex);
        var bytes = new byte[8];
        // The kind is written as its numeric value. The decoder accepts only values this revision
        // defines, so adding a member is compatible but renumbering one is not.
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(0, 4), (int)request.Kind);
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(4, 4), request.AfterIndex);
        return bytes;
    }

    /// <summary>
    /// Decodes a manifest request. A number that is not a defined <see cref="SharedEntityKind"/> or a
    /// negative position is not a request this computer can name, and is refused.
    /// </summary>
    public static bool TryDecodeManifestRequest(ReadOnlySpan<byte> source, out SharedManifestRequest? request)
    {
        request = null;
        // A manifest request is always exactly eight bytes: four for the kind and four for the
        // position. A shorter or longer body belongs to some other exchange.
        if (source.Length != 8) return false;
        var kind = BinaryPrimitives.ReadInt32BigEndian(source[..4]);
        var afterIndex = BinaryPrimitives.ReadInt32BigEndian(source[4..]);
        // The cast does not check the value, so Enum.IsDefined is what keeps an undefined kind out
        // of the request.
        if (afterIndex < 0 || !Enum.IsDefined((SharedEntityKind)kind)) return false;
        request = new SharedManifestRequest((SharedEntityKind)kind, afterIndex);
        return true;
    }

    // ---------- manifest page ----------

    /// <summary>
    /// Encodes one page of a manifest.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="page"/> is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="page"/> holds more entries than <see cref="MaximumEntries"/>, which no decoder
    /// accepts; the sender must clamp the page first.
    /// </exception>
    public static byte[] Encode(SharedManifestPage page)
    {
        ArgumentNullException.ThrowIfNull(page);
        // The decoder refuses a count above MaximumEntries, so the sender is stopped here rather
        // than sending a page every peer rejects.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(page.Entries.Count, MaximumEntries);

        // Field order is the wire layout and must match TryDecodeManifestPage: kind, position, one
        // "more" byte, count, then each entry as kind, key and hash.
        var payload = new List<byte>();
        WriteInt32(payload, (int)page.Kind);
        WriteInt32(payload, page.AfterIndex);
        // The flag is exactly 0 or 1. The decoder refuses any other byte rather than reading it as
        // true.
        payload.Add((byte)(page.More ? 1 : 0));
        WriteInt32(payload, page.Entries.Count);
        foreach (var entry in page.Entries)
        {
            WriteInt32(payload, (int)entry.Kind);
            WriteKey(payload, entry.Key);
            WriteInt64(payload, entry.ContentHash);
        }
        return payload.ToArray();
    }

    /// <summary>
    /// Decodes a manifest page. Any entry whose kind is not one this revision defines refuses the whole
    /// page: dropping it in silence would hand the caller a page that looks complete but is not.
    /// </summary>
    public static bool TryDecodeManifestPage(ReadOnlySpan<byte> source, out SharedManifestPage? page)
    {
        page = null;
        var at = 0;
        if (!TryReadInt32(source, ref at, out var kind)
            || !TryReadInt32(source, ref at, out var afterIndex)
            || !TryReadByte(source, ref at, out var moreByte)
            || !TryReadInt32(source, ref at, out var count)) return false;
        // The count is checked against MaximumEntries before the loop, so a corrupted count fails
        // at once instead of being walked entry by entry.
        if (afterIndex < 0 || moreByte > 1 || count < 0 || count > MaximumEntries
            || !Enum.IsDefined((SharedEntityKind)kind)) return false;

        // Capacity is capped so that even a count that passes the checks cannot reserve more than
        // MaximumEntries slots before the bytes for those entries have been seen.
        var entries = new List<SharedManifestEntry>(Math.Min(count, MaximumEntries));
        for (var index = 0; index < count; index++)
        {
            // Each read advances at only on success. A truncated entry fails partway through, and
            // the caller gets false and no page.
            if (!TryReadInt32(source, ref at, out var entryKind)
                || !Enum.IsDefined((SharedEntityKind)entryKind)
                || !TryReadKey(source, ref at, out var key)
                || !TryReadInt64(source, ref at, out var contentHash)) return false;
            entries.Add(new SharedManifestEntry((SharedEntityKind)entryKind, key, contentHash));
        }
        // Leftover bytes mean the body is not a manifest page, even if a valid page forms its
        // prefix. This is what keeps a body from another exchange from decoding here.
        if (at != source.Length) return false;
        page = new SharedManifestPage((SharedEntityKind)kind, afterIndex, entries, moreByte == 1);
        return true;
    }

    // ---------- entity request ----------

    /// <summary>
    /// Encodes the keys a requester is missing.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="request"/> is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="request"/> names more keys than <see cref="MaximumEntries"/>. The caller clamps
    /// the request and asks again for the remainder.
    /// </exception>
    public static byte[] Encode(SharedRowRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // There is the same bound on the decode side. A request of 600 keys must go out as one
        // request of 512 keys and then one of 88.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(request.Keys.Count, MaximumEntries);

        var payload = new List<byte>();
        // Layout: kind, count, then each key. The decoder refuses keys that run past the body and
        // bytes left over after them.
        WriteInt32(payload, (int)request.Kind);
        WriteInt32(payload, request.Keys.Count);
        foreach (var key in request.Keys) WriteKey(payload, key);
        return payload.ToArray();
    }

    /// <summary>
    /// Decodes a request for rows. A key whose identity this revision cannot name refuses the whole
    /// request: sending the surviving keys would obey the request in part and hide a version mismatch
    /// behind a page that looked complete.
    /// </summary>
    public static bool TryDecodeRowRequest(ReadOnlySpan<byte> source, out SharedRowRequest? request)
    {
        request = null;
        var at = 0;
        if (!TryReadInt32(source, ref at, out var kind)
            || !TryReadInt32(source, ref at, out var count)) return false;
        // The kind is checked once for the whole request; the keys carry no kind of their own.
        if (count < 0 || count > MaximumEntries || !Enum.IsDefined((SharedEntityKind)kind)) return false;

        var keys = new List<SharedEntityKey>(Math.Min(count, MaximumEntries));
        for (var index = 0; index < count; index++)
        {
            if (!TryReadKey(source, ref at, out var key)) return false;
            keys.Add(key);
        }
        // An exact length is required, for the same reason as in the manifest page.
        if (at != source.Length) return false;
        request = new SharedRowRequest((SharedEntityKind)kind, keys);
        return true;
    }

    // ---------- entity page ----------

    /// <summary>
    /// Encodes the rows a peer asked for. Payloads travel opaque.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="page"/> is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="page"/> holds more rows than <see cref="MaximumEntries"/>, or its body totals more
    /// than <see cref="MaximumPayload"/>.
    /// </exception>
    public static byte[] Encode(SharedRowPage page)
    {
        ArgumentNullException.ThrowIfNull(page);
        // This is checked first because it is cheap. The byte bound below can only be checked once
        // the page has been built.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(page.Rows.Count, MaximumEntries);

        var payload = new List<byte>();
        // There is no page-level kind. Each row carries its own kind, so one page may mix kinds.
        WriteInt32(payload, page.Rows.Count);
        foreach (var row in page.Rows)
        {
            WriteInt32(payload, (int)row.Kind);
            WriteKey(payload, row.Key);
            WriteInt64(payload, row.ContentHash);
            // The length prefix is what lets the decoder step over an opaque payload without
            // reading into it.
            WriteInt32(payload, row.Payload.Length);
            payload.AddRange(row.Payload);
        }
        // This is checked on the finished body, so it covers keys and headers as well as payloads.
        // The protocol layer can avoid the exception by summing PageOverhead and EncodedSize for
        // each row.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(payload.Count, MaximumPayload);
        return payload.ToArray();
    }

    /// <summary>
    /// The exact bytes one row adds to an entity page's body -- its header, key and payload. Named so the
    /// protocol layer's size bound reads plainly and cannot drift from what <see cref="Encode(SharedRowPage)"/>
    /// writes for that row.
    /// </summary>
    public static int EncodedSize(SharedRow row)
    {
        // Must match Encode(SharedRowPage) byte for byte: 4 for the kind, the key, 8 for the hash,
        // 4 for the length, then the payload.
        ArgumentNullException.ThrowIfNull(row);
        // The key's variable part: a tag byte and sixteen bytes of uid, or a tag byte, the scope type,
        // the scope uid, the definition's length and its UTF-8 bytes.
        var keyVariable = row.Key.IsComposite ? 25 + Encoding.UTF8.GetByteCount(row.Key.DefinitionId!) : 17;
        // Example: a setting key with definition "ab" gives 25 + 2 = 27 (tag 1, scope type 4,
        // scope uid 16, length 4, text 2). With a 100-byte payload the row is 4 + 27 + 8 + 4 + 100
        // = 143 bytes. A uid key with the same payload is 133 bytes.
        return 4 + keyVariable + 8 + 4 + row.Payload.Length;
    }

    /// <summary>
    /// The fixed bytes of an entity page's body, so the protocol layer can bound a response it is about to
    /// send by actual size rather than by counting rows under an assumed one.
    /// </summary>
    public static int PageOverhead => 4;

    /// <summary>
    /// Decodes an entity page.
    /// </summary>
    public static bool TryDecodeRowPage(ReadOnlySpan<byte> source, out SharedRowPage? page)
    {
        page = null;
        var at = 0;
        if (!TryReadInt32(source, ref at, out var count)) return false;
        // Without a bound, the count would size the list and drive the loop before any bytes were
        // seen.
        if (count < 0 || count > MaximumEntries) return false;

        var rows = new List<SharedRow>(Math.Min(count, MaximumEntries));
        for (var index = 0; index < count; index++)
        {
            if (!TryReadInt32(source, ref at, out var kind)
                || !Enum.IsDefined((SharedEntityKind)kind)
                || !TryReadKey(source, ref at, out var key)
                || !TryReadInt64(source, ref at, out var contentHash)
                || !TryReadInt32(source, ref at, out var payloadLength)) return false;
            // A negative length would slice backward, and a length past the end would throw. Both
            // are refused as a malformed page instead.
            if (payloadLength < 0 || payloadLength > source.Length - at) return false;
            // The payload is copied out of source, so the row does not depend on the caller's
            // buffer once decoding returns.
            rows.Add(new SharedRow((SharedEntityKind)kind, key, contentHash,
                source.Slice(at, payloadLength).ToArray()));
            at += payloadLength;
        }
        // An exact length is required. A trailing fragment of a row makes the whole page invalid.
        if (at != source.Length) return false;
        page = new SharedRowPage(rows);
        return true;
    }

    // ---------- primitives ----------

    private static void WriteKey(List<byte> payload, SharedEntityKey key)
    {
        // A setting key is written as tag, scope type, scope uid, definition length, then UTF-8
        // text. A uid key is written as tag and sixteen uid bytes. TryReadKey reads them in the
        // same order.
        if (key.IsComposite)
        {
            payload.Add(KeyIsSetting);
            WriteInt32(payload, key.ScopeType);
            WriteUid(payload, key.ScopeUid);
            // The byte count, not the character count, is written: non-ASCII text takes more bytes
            // than characters.
            var definition = Encoding.UTF8.GetBytes(key.DefinitionId!);
            WriteInt32(payload, definition.Length);
            payload.AddRange(definition);
            return;
        }
        payload.Add(KeyIsUid);
        WriteUid(payload, key.Uid);
    }

    /// <summary>
    /// Returns false for any unknown tag, truncation or invalid setting. at is then left partway
    /// through, and callers must discard the whole body.
    /// </summary>
    private static bool TryReadKey(ReadOnlySpan<byte> source, ref int at, out SharedEntityKey key)
    {
        key = default;
        if (!TryReadByte(source, ref at, out var variant)) return false;
        switch (variant)
        {
            case KeyIsUid:
                if (!TryReadUid(source, ref at, out var uid)) return false;
                key = SharedEntityKey.ForUid(uid);
                return true;

            case KeyIsSetting:
                if (!TryReadInt32(source, ref at, out var scopeType)
                    || !TryReadUid(source, ref at, out var scopeUid)
                    || !TryReadInt32(source, ref at, out var definitionLength)) return false;
                // A zero length is refused because a definition can never be empty. The bounds
                // check comes before Slice so that a length running past the end returns false
                // instead of throwing.
                if (definitionLength <= 0 || definitionLength > source.Length - at) return false;
                // Any scope this revision does not define refuses the key. Storing it would write a row
                // no scope of this computer can overlay, and then answer that it had synchronised.
                if (scopeType is < 1 or > 4) return false;
                // Invalid UTF-8 becomes replacement characters rather than failing. The
                // white-space check below only catches text that is empty after decoding.
                var definition = Encoding.UTF8.GetString(source.Slice(at, definitionLength));
                at += definitionLength;
                if (string.IsNullOrWhiteSpace(definition)) return false;
                // The scope and definition have already been checked here, so ForSetting's own
                // checks cannot throw inside this Try method.
                key = SharedEntityKey.ForSetting(definition, scopeType, scopeUid);
                return true;

            default:
                return false;
        }
    }

    private static void WriteInt32(List<byte> payload, int value)
    {
        // stackalloc avoids allocating on the heap for each field. Every integer is big-endian,
        // matching BinaryPrimitives on the reading side.
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        payload.AddRange(bytes);
    }

    private static void WriteInt64(List<byte> payload, long value)
    {
        Span<byte> bytes = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(bytes, value);
        payload.AddRange(bytes);
    }

    private static void WriteUid(List<byte> payload, Guid uid)
    {
        Span<byte> bytes = stackalloc byte[16];
        // Written big-endian, so that the bytes follow the uid's text order and TryReadUid on any
        // peer rebuilds the same Guid.
        uid.TryWriteBytes(bytes, bigEndian: true, out _);
        payload.AddRange(bytes);
    }

    private static bool TryReadByte(ReadOnlySpan<byte> source, ref int at, out byte value)
    {
        value = 0;
        // The same pattern holds for every reader: check the room left, read, then advance. A
        // failed read leaves at unchanged.
        if (at + 1 > source.Length) return false;
        value = source[at];
        at += 1;
        return true;
    }

    private static bool TryReadInt32(ReadOnlySpan<byte> source, ref int at, out int value)
    {
        value = 0;
        if (at + 4 > source.Length) return false;
        value = BinaryPrimitives.ReadInt32BigEndian(source.Slice(at, 4));
        at += 4;
        return true;
    }

    private static bool TryReadInt64(ReadOnlySpan<byte> source, ref int at, out long value)
    {
        value = 0;
        if (at + 8 > source.Length) return false;
        value = BinaryPrimitives.ReadInt64BigEndian(source.Slice(at, 8));
        at += 8;
        return true;
    }

    private static bool TryReadUid(ReadOnlySpan<byte> source, ref int at, out Guid uid)
    {
        uid = Guid.Empty;
        if (at + 16 > source.Length) return false;
        // The bigEndian flag must match WriteUid. Reading with the default byte order would
        // produce a different Guid from the same bytes.
        uid = new Guid(source.Slice(at, 16), bigEndian: true);
        at += 16;
        return true;
    }
}

/// <summary>
/// Names one shared row without depending on a table's key shape.
/// </summary>
/// <remarks>
/// <para>
/// <b>The key union.</b> Most tables this exchange carries are keyed on their <c>uid</c> alone, so the
/// key is the <c>uid</c> itself. Setting values are keyed on <c>(definition_id, scope_type, scope_uid)</c>,
/// so a key on <c>uid</c> alone could not name them.
/// </para>
/// <para>
/// <b>The shape.</b> A closed union -- exactly one of <see cref="Uid"/> and <see cref="DefinitionId"/>
/// is set -- built only through <see cref="ForUid"/> and <see cref="ForSetting"/>.
/// <see cref="IsComposite"/> tells which arm a key holds.
/// </para>
/// </remarks>
[EditionFeature(Feature.MultiTerminal)]
public readonly record struct SharedEntityKey
{
    /// <summary>The primary key of the row an entity applies, for every table keyed on its uid.</summary>
    public Guid Uid { get; }

    /// <summary>
    /// The setting definition a key names, or <see langword="null"/> when this key identifies its row by
    /// uid alone. The remaining members are meaningful only when this is non-null.
    /// </summary>
    public string? DefinitionId { get; }

    /// <summary>The scope level a setting is stored at.</summary>
    public int ScopeType { get; }

    /// <summary>
    /// The object a setting belongs to -- a business, a branch, that branch's register, or a user.
    /// </summary>
    public Guid ScopeUid { get; }

    /// <summary>
    /// Private, so the only ways to build a key are ForUid and ForSetting. Together they keep
    /// exactly one arm set. A default key has a null definition, so it reads as a uid key with an
    /// empty uid.
    /// </summary>
    private SharedEntityKey(Guid uid, string? definitionId, int scopeType, Guid scopeUid)
    {
        Uid = uid;
        DefinitionId = definitionId;
        ScopeType = scopeType;
        ScopeUid = scopeUid;
    }

    /// <summary>True when this key names a setting rather than a uid.</summary>
    public bool IsComposite => DefinitionId is not null;

    /// <summary>Identifies a row by its primary key, for every table whose key is its uid.</summary>
    public static SharedEntityKey ForUid(Guid uid) => new(uid, null, 0, Guid.Empty);

    /// <summary>
    /// Identifies one setting by its definition, scope level and scope object.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="definitionId"/> is empty or white space.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="scopeType"/> is not a scope this revision defines -- 1 through 4.
    /// </exception>
    public static SharedEntityKey ForSetting(string definitionId, int scopeType, Guid scopeUid)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(definitionId, nameof(definitionId));
        // The range 1 through 4 is the same one TryReadKey enforces, so every key that can be
        // built can also be encoded and decoded again.
        if (scopeType is < 1 or > 4)
            throw new ArgumentOutOfRangeException(nameof(scopeType), scopeType,
                "A setting scope is 1 business, 2 branch, 3 register or 4 user.");
        return new SharedEntityKey(Guid.Empty, definitionId, scopeType, scopeUid);
    }

    /// <summary>
    /// Invariant formatting keeps the text the same on every terminal whatever its culture. "N"
    /// prints the uid as 32 hex digits without hyphens.
    /// </summary>
    public override string ToString() => IsComposite
        ? FormattableString.Invariant($"{DefinitionId}@{ScopeType}:{ScopeUid:N}")
        : Uid.ToString("N", global::System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// How one row's values become the ordered bytes a content hash is taken over, and back.
/// </summary>
/// <remarks>
/// <para>
/// Every value carries its own tag, so a reader never infers a column's type from a schema.
/// </para>
/// <para>
/// <b>Column names are not in the bytes;</b> values are written and read in the order the caller names
/// them.
/// </para>
/// </remarks>
[EditionFeature(Feature.MultiTerminal)]
public static class SharedRowCodec
{
    /// <summary>
    /// The first byte of every payload: the format the rest of the payload is written in.
    /// </summary>
    /// <remarks>
    /// A payload declaring any other format is refused by <see cref="Reader"/> rather than read under the
    /// wrong layout.
    /// </remarks>
    public const byte FormatVersion = 1;

    /// <summary>
    /// These are the standard 64-bit FNV-1a constants. Changing either one changes every content
    /// hash, and terminals would then see every row as different.
    /// </summary>
    private const ulong FnvOffsetBasis = 14695981039346656037UL;
    private const ulong FnvPrime = 1099511628211UL;

    /// <summary>
    /// A content identity: FNV-1a over the payload bytes.
    /// </summary>
    /// <remarks>
    /// The value is compared, never shown. It is deterministic: two fixed constants and one
    /// xor-multiply per byte, with nothing seeded and nothing that differs from run to run.
    /// </remarks>
    public static long ContentHash(ReadOnlySpan<byte> payload)
    {
        ulong hash = FnvOffsetBasis;
        foreach (var @byte in payload)
        {
            // The XOR comes before the multiply, which is what makes this FNV-1a rather than
            // FNV-1. Swapping the two steps changes every hash.
            hash ^= @byte;
            hash *= FnvPrime;
        }
        // The bits are reinterpreted as long without an overflow check. Values above long.MaxValue
        // come out negative, and that is expected.
        return unchecked((long)hash);
    }

    // ---------- value tags ----------
    private enum Tag : byte { Null = 1, Number = 2, Text = 3, Blob = 4 }

    /// <summary>
    /// Writes a row's columns in the order the caller names them, into one payload.
    /// </summary>
    public sealed class Writer
    {
        /// <summary>
        /// Every payload starts with the format byte, so even an empty row is one byte long and
        /// Reader accepts it.
        /// </summary>
        private readonly List<byte> _bytes = [FormatVersion];

        /// <summary>Writes an explicit SQL NULL.</summary>
        public void WriteNull() => _bytes.Add((byte)Tag.Null);

        /// <summary>Writes one 64-bit integer; <c>null</c> as <see cref="Tag.Null"/>.</summary>
        public void Write(long? value)
        {
            if (value is null)
            {
                WriteNull();
                return;
            }
            _bytes.Add((byte)Tag.Number);
            Span<byte> eight = stackalloc byte[8];
            // Numbers are eight big-endian bytes after the tag. Both a flag and any integer take
            // this form.
            BinaryPrimitives.WriteInt64BigEndian(eight, value.Value);
            _bytes.AddRange(eight);
        }

        /// <summary>Writes one flag.</summary>
        public void Write(bool value) => Write(value ? 1L : 0L);

        /// <summary>Writes one text; <c>null</c> as <see cref="Tag.Null"/>.</summary>
        public void Write(string? value)
        {
            if (value is null)
            {
                WriteNull();
                return;
            }
            _bytes.Add((byte)Tag.Text);
            // A text value is its tag, a four-byte length and the UTF-8 bytes. The length is in
            // bytes, not characters.
            WriteLengthPrefixed(Encoding.UTF8.GetBytes(value));
        }

        /// <summary>Writes one <c>uid</c> as its sixteen bytes; <c>null</c> as <see cref="Tag.Null"/>.</summary>
        public void WriteUid(Guid? value)
        {
            if (value is null)
            {
                WriteNull();
                return;
            }
            // A uid is stored under the Blob tag with a length of 16. ReadUid refuses any other
            // length, and ReadValue returns it as a byte array.
            _bytes.Add((byte)Tag.Blob);
            Span<byte> bytes = stackalloc byte[16];
            value.Value.TryWriteBytes(bytes, bigEndian: true, out _);
            WriteLengthPrefixed(bytes);
        }

        /// <summary>Writes one binary value exactly as it is; <c>null</c> as <see cref="Tag.Null"/>.</summary>
        public void WriteBlob(byte[]? value)
        {
            if (value is null) { WriteNull(); return; }
            _bytes.Add((byte)Tag.Blob);
            WriteLengthPrefixed(value);
        }

        private void WriteLengthPrefixed(ReadOnlySpan<byte> value)
        {
            Span<byte> length = stackalloc byte[4];
            // The length is big-endian and comes before the value, which is how ReadLengthPrefixed
            // knows where the value ends.
            BinaryPrimitives.WriteInt32BigEndian(length, value.Length);
            _bytes.AddRange(length);
            _bytes.AddRange(value);
        }

        public byte[] ToArray() => [.. _bytes];
    }

    /// <summary>
    /// Reads the same payload back into values, in the order they were written.
    /// </summary>
    /// <remarks>
    /// A payload that ends before a requested value is refused rather than read as far as it goes.
    /// </remarks>
    public sealed class Reader
    {
        private readonly byte[] _payload;
        private int _at;

        /// <summary>
        /// Opens a payload for reading.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// The payload is empty, or its format version is one this build does not know. Refused here
        /// because the version chooses the meaning of every byte after it.
        /// </exception>
        public Reader(byte[] payload)
        {
            ArgumentNullException.ThrowIfNull(payload);
            // An empty payload has no version byte to check. It is refused here, before indexing
            // [0] could throw.
            if (payload.Length == 0)
                throw new InvalidOperationException("A shared row payload is empty.");
            // The version byte is checked once, up front. Every tag and length after it is read
            // under this format.
            if (payload[0] != FormatVersion)
                throw new InvalidOperationException(FormattableString.Invariant(
                    $"A shared row payload declares format {payload[0]}; this build writes and reads {FormatVersion}."));
            _payload = payload;
            _at = 1; // [0] is the version, above
        }

        /// <summary>True when every column has been read.</summary>
        public bool AtEnd => _at >= _payload.Length;

        /// <summary>The next column as an integer, or <c>null</c> for SQL NULL.</summary>
        public long? ReadNumber()
        {
            // A Null tag returns null for any requested type. Any other defined tag is read as a
            // number without checking which tag it was.
            if (ReadTag() == Tag.Null) return null;
            Require(8);
            var value = BinaryPrimitives.ReadInt64BigEndian(_payload.AsSpan(_at, 8));
            _at += 8;
            return value;
        }

        /// <summary>The next column as a flag; SQL NULL reads as false.</summary>
        public bool ReadBoolean() => ReadNumber() is { } value && value != 0;

        /// <summary>The next column as text, or <c>null</c> for SQL NULL.</summary>
        public string? ReadText()
        {
            if (ReadTag() == Tag.Null) return null;
            var bytes = ReadLengthPrefixed();
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>The next column as a <c>uid</c>, or <c>null</c> for SQL NULL.</summary>
        public Guid? ReadUid()
        {
            if (ReadTag() == Tag.Null) return null;
            var bytes = ReadLengthPrefixed();
            if (bytes.Length != 16)
                throw new InvalidOperationException(FormattableString.Invariant(
                    $"A uid is sixteen bytes; this one is {bytes.Length}."));
            return new Guid(bytes, bigEndian: true);
        }

        /// <summary>
        /// The next column with its own type, for generic consumers that have no known definition to read
        /// it by.
        /// </summary>
        public object? ReadValue() => PeekTag() switch
        {
            Tag.Null => Skip(),
            Tag.Number => ReadNumber(),
            Tag.Text => ReadText(),
            _ => ReadBlob(),
        };

        /// <summary>The next column as an exact binary value, or <c>null</c> for SQL NULL.</summary>
        public byte[]? ReadBlob()
        {
            if (ReadTag() == Tag.Null) return null;
            return ReadLengthPrefixed().ToArray();
        }

        // Reads one value's tag WITHOUT consuming it: the one place a column's type is inspected rather
        // than asserted.
        private Tag PeekTag()
        {
            Require(1);
            // The tag is not consumed, so the typed reader that follows can read it again.
            var tag = (Tag)_payload[_at];
            if (!Enum.IsDefined(tag))
                throw new InvalidOperationException(FormattableString.Invariant(
                    $"A shared row payload carries value tag {(byte)tag}, which this build does not define."));
            return tag;
        }

        // Consumes a NULL column.
        private object? Skip()
        {
            // Only called after PeekTag has confirmed a Null tag, so there is no byte left to
            // check.
            _at += 1; // the Null tag byte itself; NULL carries no payload
            return null;
        }

        private Tag ReadTag()
        {
            Require(1);
            // at advances before validation. An exception here ends reading, so the advanced
            // position is never used.
            var tag = (Tag)_payload[_at];
            _at += 1;
            if (!Enum.IsDefined(tag))
                throw new InvalidOperationException(FormattableString.Invariant(
                    $"A shared row payload carries value tag {(byte)tag}, which this build does not define."));
            return tag;
        }

        private ReadOnlySpan<byte> ReadLengthPrefixed()
        {
            Require(4);
            var length = BinaryPrimitives.ReadInt32BigEndian(_payload.AsSpan(_at, 4));
            _at += 4;
            // A negative length would pass Require and then fail inside AsSpan. It is refused here
            // with a clear message.
            if (length < 0)
                throw new InvalidOperationException("A shared row payload declares a negative length.");
            Require(length);
            // The span views the payload array and is not copied. ReadBlob copies it; ReadText and
            // ReadUid use it only before returning.
            var value = _payload.AsSpan(_at, length);
            _at += length;
            return value;
        }

        private void Require(int bytes)
        {
            // Example: in a 10-byte payload at position 8, asking for 4 fails, because 8 + 4 > 10.
            if (bytes > _payload.Length - _at)
                throw new InvalidOperationException(FormattableString.Invariant(
                    $"A shared row payload ended after {_payload.Length} bytes with {bytes} more expected. A truncated payload is never decoded as far as it goes."));
        }
    }
}
