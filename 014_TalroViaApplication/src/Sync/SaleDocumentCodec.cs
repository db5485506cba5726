using System.Buffers.Binary;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Sync;

namespace TalroVia.Application.Sync;

/// <summary>
/// Frames a replicated document as a documents wire body, and reads one back for
/// the document kind it is expected to be.
/// </summary>
[EditionFeature(Feature.Replication)]
public static partial class SaleDocumentCodec
{
    /// <summary>The leading byte of a documents payload.</summary>
    public const byte FormatVersion = 1;

    /// <summary>
    /// Header up to the first table carried: format version (1), then the table
    /// carried count (2).
    /// </summary>
    public const int HeaderLength = 1 + 2;

    /// <summary>The largest body.</summary>
    public static int MaximumBody => DocumentWire.MaximumDocument;

    /// <summary>Writes a document as a documents wire body.</summary>
    /// <exception cref="ArgumentException">If the document cannot be written.</exception>
    public static byte[] Encode(SaleDocument document)
    {
        // TryEncode is the only path that writes a body; this wrapper turns its refusal into an
        // exception carrying the reason.
        if (!TryEncode(document, out var body, out var reason))
        {
            throw new ArgumentException(
                $"A Sale document could not be written: {reason}.",
                nameof(document));
        }

        return body;
    }

    /// <summary>
    /// Writes a document as a documents wire body, or says why it would not go.
    /// </summary>
    public static bool TryEncode(
        SaleDocument document, out byte[] body, out DocumentMalformation reason)
    {
        ArgumentNullException.ThrowIfNull(document);

        // A Sale document always frames as the Sale kind, so the receiver's TryDecode for Sale
        // checks the same table set and root key.
        return TryEncode(
            document.SaleUid, OplogEntityKind.Sale, document.Rows, out body, out reason);
    }

    /// <summary>
    /// Reads a Sale document's wire body. A body whose tables or root key are not
    /// this sale's is refused.
    /// </summary>
    public static bool TryDecode(
        ReadOnlySpan<byte> source, Guid saleUid,
        out SaleDocument? document, out DocumentMalformation reason)
    {
        document = null;

        // Framing and the root check are shared with the other kinds; only the table set and root
        // table differ by kind.
        if (!TryDecode(
                source, OplogEntityKind.Sale, saleUid, out var rows, out reason))
        {
            return false;
        }

        document = new SaleDocument(saleUid, rows);
        return true;
    }

    /// <summary>
    /// Writes one document's rows as a documents wire body for the kind it is, the form
    /// <see cref="TryDecode(ReadOnlySpan{byte}, OplogEntityKind, Guid, out IReadOnlyList{DocumentRow}?, out DocumentMalformation)"/>
    /// reads back. Rows go in the order given; each writes every column of its table, with an
    /// absent cell left out of the bitmap. A document that decode would refuse is refused here
    /// with the same reason, so nothing unreadable is ever put on the wire.
    /// </summary>
    public static bool TryEncode(
        Guid rootUid, OplogEntityKind kind, IReadOnlyList<DocumentRow> rows,
        out byte[] body, out DocumentMalformation reason)
    {
        ArgumentNullException.ThrowIfNull(rows);
        body = [];

        var root = DocumentTables.RootTableFor(kind);
        var rootTable = DocumentTables.Of(root);

        // The count travels as an unsigned 16-bit number.
        if (rows.Count > ushort.MaxValue)
        {
            reason = DocumentMalformation.TooLarge;
            return false;
        }

        var written = new List<byte>(HeaderLength) { FormatVersion };
        Span<byte> count = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(count, (ushort)rows.Count);
        written.AddRange(count);
        Span<byte> number = stackalloc byte[8];

        foreach (var row in rows)
        {
            // A table outside this kind's set would be refused by the receiver, so it is refused
            // before it is written.
            if (!DocumentTables.Carries(kind, (byte)row.Table))
            {
                reason = DocumentMalformation.UnknownTable;
                return false;
            }

            var table = DocumentTables.Of(row.Table);
            var columns = table.Columns.Count;
            if (row.Fields.Count != columns || columns > byte.MaxValue)
            {
                reason = DocumentMalformation.ColumnCountDisagrees;
                return false;
            }

            written.Add((byte)row.Table);
            written.Add((byte)columns);

            // One bit per present cell, low bit first, the layout TryDecode walks.
            var bitmap = new byte[BitmapLength(columns)];
            for (var c = 0; c < columns; c++)
            {
                if (row.Fields[c].HasValue)
                {
                    bitmap[c >> 3] |= (byte)(1 << (c & 7));
                }
            }

            written.AddRange(bitmap);

            for (var c = 0; c < columns; c++)
            {
                if (row.Fields[c] is not { } value)
                {
                    continue;
                }

                switch (value.Kind)
                {
                    case DocumentValueKind.Null:
                        written.Add(1);
                        break;

                    case DocumentValueKind.Number:
                        BinaryPrimitives.WriteInt64BigEndian(number, value.Number);
                        written.Add(2);
                        written.AddRange(number);
                        break;

                    case DocumentValueKind.Text:
                        written.Add(3);
                        WriteLengthPrefixed(written, System.Text.Encoding.UTF8.GetBytes(value.Text ?? string.Empty));
                        break;

                    case DocumentValueKind.Blob:
                        written.Add(4);
                        WriteLengthPrefixed(written, value.Bytes.Span);
                        break;

                    default:
                        reason = DocumentMalformation.UnknownValueKind;
                        return false;
                }
            }
        }

        // The root checks follow the rows, in the order TryDecode makes them.
        var roots = rows.Count(row => row.Table == root);
        if (roots == 0)
        {
            reason = DocumentMalformation.NoSaleRow;
            return false;
        }

        if (roots > 1)
        {
            reason = DocumentMalformation.TwoSaleRows;
            return false;
        }

        var key = rows.First(row => row.Table == root).Field(rootTable.KeyColumn);
        if (!key.HasValue
            || key.Value.Kind != DocumentValueKind.Blob
            || !key.Value.Bytes.Span.SequenceEqual(Uid(rootUid)))
        {
            reason = DocumentMalformation.WrongSale;
            return false;
        }

        // A body past the ceiling could never be fragmented onto the wire.
        if (written.Count > MaximumBody)
        {
            reason = DocumentMalformation.TooLarge;
            return false;
        }

        body = [.. written];
        reason = DocumentMalformation.None;
        return true;
    }

    /// <summary>
    /// Reads one document's wire body into rows, given the document kind it is
    /// expected to be -- so documents of different kinds share the framing but not
    /// the table set. The rows are returned in body order; the root table is the
    /// kind's (<see cref="DocumentTables.RootTableFor"/>), and its one row must
    /// carry <paramref name="rootUid"/> as its key.
    /// </summary>
    public static bool TryDecode(
        ReadOnlySpan<byte> source, OplogEntityKind kind, Guid rootUid,
        out IReadOnlyList<DocumentRow>? rows, out DocumentMalformation reason)
    {
        rows = null;
        // Truncated is the default reason, so every early return for a short buffer needs no
        // assignment of its own.
        reason = DocumentMalformation.Truncated;

        var root = DocumentTables.RootTableFor(kind);
        var rootTable = DocumentTables.Of(root);

        if (source.Length < HeaderLength)
        {
            return false;
        }

        if (source[0] != FormatVersion)
        {
            reason = DocumentMalformation.UnknownFormatVersion;
            return false;
        }

        // The count is unsigned big-endian, so at most 65535 rows; the list is sized up front from
        // it, before any row is known to exist.
        var tableCount = BinaryPrimitives.ReadUInt16BigEndian(source.Slice(1, 2));
        var decoded = new List<DocumentRow>(tableCount);
        var at = HeaderLength;

        for (var t = 0; t < tableCount; t++)
        {
            if (at + 2 > source.Length)
            {
                reason = DocumentMalformation.Truncated;
                return false;
            }

            var tag = source[at];
            // A tag outside this kind's table set is refused here, before the cast on the next
            // line, so an unlisted byte never becomes a table.
            if (!DocumentTables.Carries(kind, tag))
            {
                reason = DocumentMalformation.UnknownTable;
                return false;
            }

            var table = DocumentTables.Of((DocumentTable)tag);
            var columns = source[at + 1];
            // A sender may write fewer columns than the table now has, so an older body still
            // reads and the missing trailing columns stay absent; more columns than known is
            // refused.
            if (columns > table.Columns.Count)
            {
                reason = DocumentMalformation.ColumnCountDisagrees;
                return false;
            }

            at += 2;
            // One bit per column, low bit first: 9 columns need 2 bytes, with bits 0-7 in the
            // first byte and bit 8 as bit 0 of the second.
            var bitmapLength = BitmapLength(columns);
            if (at + bitmapLength > source.Length)
            {
                reason = DocumentMalformation.Truncated;
                return false;
            }

            var bitmap = source.Slice(at, bitmapLength);
            at += bitmapLength;

            // The array is sized to the table, not the body, so columns the body omitted or left
            // unset stay null, meaning absent, which differs from a present Null value.
            var values = new DocumentValue?[table.Columns.Count];
            for (var c = 0; c < columns; c++)
            {
                if ((bitmap[c >> 3] & (1 << (c & 7))) == 0)
                {
                    continue;
                }

                if (!TryReadValue(source, ref at, out var value, out reason))
                {
                    return false;
                }

                values[c] = value;
            }

            decoded.Add(new DocumentRow((DocumentTable)tag, values));
        }

        // Leftover bytes after the last row are refused, so a body that frames more than its count
        // declares is never taken as valid.
        if (at != source.Length)
        {
            reason = DocumentMalformation.TrailingBytes;
            return false;
        }

        // The root checks come after the whole body is read, so a malformed later row is reported
        // before a missing or doubled root.
        var roots = decoded.Count(row => row.Table == root);
        if (roots == 0)
        {
            reason = DocumentMalformation.NoSaleRow;
            return false;
        }

        if (roots > 1)
        {
            reason = DocumentMalformation.TwoSaleRows;
            return false;
        }

        var key = decoded.First(row => row.Table == root).Field(rootTable.KeyColumn);
        // The key must be a Blob equal to the expected uid's 16 stored bytes; a text key, a
        // missing key or another root's uid all count as WrongSale.
        if (!key.HasValue
            || key.Value.Kind != DocumentValueKind.Blob
            || !key.Value.Bytes.Span.SequenceEqual(Uid(rootUid)))
        {
            reason = DocumentMalformation.WrongSale;
            return false;
        }

        rows = decoded;
        reason = DocumentMalformation.None;
        return true;
    }

    /// <summary>The Sale uid that a body claims, without taking it apart into rows.</summary>
    public static bool TryDecodeRoot(ReadOnlySpan<byte> source, out Guid saleUid)
        => TryDecodeRoot(source, OplogEntityKind.Sale, out saleUid);

    /// <summary>The uid a body claims as its root, for the document's own kind.</summary>
    public static bool TryDecodeRoot(
        ReadOnlySpan<byte> source, OplogEntityKind kind, out Guid rootUid)
    {
        rootUid = Guid.Empty;

        var root = DocumentTables.RootTableFor(kind);
        var rootTable = DocumentTables.Of(root);
        // A position in the column list, matched against the column index c as the bitmap is
        // walked.
        var rootKeyColumn = rootTable.Columns.ToList().IndexOf(rootTable.KeyColumn);

        if (source.Length < HeaderLength || source[0] != FormatVersion)
        {
            return false;
        }

        var tableCount = BinaryPrimitives.ReadUInt16BigEndian(source.Slice(1, 2));
        var at = HeaderLength;

        for (var t = 0; t < tableCount; t++)
        {
            // Unlike TryDecode, this reports no reason; any framing fault simply means no root
            // uid.
            if (at + 2 > source.Length || !DocumentTables.Carries(kind, source[at]))
            {
                return false;
            }

            var table = (DocumentTable)source[at];
            var tableDefinition = DocumentTables.Of(table);
            var columns = source[at + 1];
            if (columns > tableDefinition.Columns.Count)
            {
                return false;
            }

            at += 2;
            var bitmapLength = BitmapLength(columns);
            if (at + bitmapLength > source.Length)
            {
                return false;
            }

            var bitmap = source.Slice(at, bitmapLength);
            at += bitmapLength;

            for (var c = 0; c < columns; c++)
            {
                if ((bitmap[c >> 3] & (1 << (c & 7))) == 0)
                {
                    continue;
                }

                if (!TryReadValue(source, ref at, out var value, out _))
                {
                    return false;
                }

                if (table == root
                    && c == rootKeyColumn
                    && value.Kind == DocumentValueKind.Blob)
                {
                    var bytes = value.Bytes;
                    // A key that is not 16 bytes is passed over, leaving rootUid empty, and
                    // scanning goes on.
                    if (bytes.Length == 16)
                    {
                        // The big-endian read mirrors the byte order Uid writes, so a uid written
                        // by the encoder is read back unchanged.
                        rootUid = new Guid(bytes.Span, bigEndian: true);
                    }
                }
            }

            // Returns as soon as a root key is found, without reading later rows; unlike
            // TryDecode, trailing bytes and a second root row are not checked.
            if (rootUid != Guid.Empty)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Rounds up to whole bytes: 0 columns give 0, 1 to 8 give 1, 9 give 2.
    /// </summary>
    public static int BitmapLength(int columns) => (columns + 7) / 8;

    private static bool TryReadValue(
        ReadOnlySpan<byte> source, ref int at, out DocumentValue value, out DocumentMalformation reason)
    {
        value = default;
        reason = DocumentMalformation.Truncated;

        // Each value starts with a one-byte kind: 1 Null, 2 a big-endian 64-bit integer, 3 UTF-8
        // text and 4 a blob, both of these with a 4-byte big-endian length.
        if (at >= source.Length)
        {
            return false;
        }

        var kind = source[at++];
        switch (kind)
        {
            case 1:
                value = DocumentValue.Null;
                reason = DocumentMalformation.None;
                return true;

            case 2:
                if (at + 8 > source.Length)
                {
                    return false;
                }

                value = DocumentValue.Of(BinaryPrimitives.ReadInt64BigEndian(source.Slice(at, 8)));
                at += 8;
                reason = DocumentMalformation.None;
                return true;

            case 3:
            case 4:
                if (at + 4 > source.Length)
                {
                    return false;
                }

                var length = BinaryPrimitives.ReadInt32BigEndian(source.Slice(at, 4));
                at += 4;

                // A negative length is refused before it is added to the position, so a length
                // with the top bit set cannot move the read backwards.
                if (length < 0 || length > source.Length - at)
                {
                    return false;
                }

                var bytes = source.Slice(at, length);
                at += length;
                value = kind == 3
                    ? DocumentValue.Of(System.Text.Encoding.UTF8.GetString(bytes))
                    : DocumentValue.Of((ReadOnlyMemory<byte>)bytes.ToArray());
                reason = DocumentMalformation.None;
                return true;

            default:
                reason = DocumentMalformation.UnknownValueKind;
                return false;
        }
    }

    private static void WriteLengthPrefixed(List<byte> written, ReadOnlySpan<byte> bytes)
    {
        Span<byte> prefix = stackalloc byte[4];
        // Big-endian 32-bit length ahead of the bytes, the same form TryReadValue reads for text
        // and blobs.
        BinaryPrimitives.WriteInt32BigEndian(prefix, bytes.Length);
        written.AddRange(prefix);
        written.AddRange(bytes);
    }

    private static byte[] Uid(Guid uid)
    {
        var bytes = new byte[16];
        // The byte order comes from Uuid7Storage; TryDecode compares root keys against these 16
        // bytes as stored.
        Uuid7Storage.WriteBytes(uid, bytes);
        return bytes;
    }
}
