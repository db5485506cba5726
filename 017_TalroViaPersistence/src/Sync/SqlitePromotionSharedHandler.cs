using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;
using static TalroVia.Persistence.Engine.SqliteCall;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// One promotion crossing the wire as its head and however many parts its product links
/// take. Head and links are one entity, so the link rows travel with the head. A body
/// outgrowing an envelope is split, and every part repeats the head together with the
/// declared link count and the digest over all links.
///
/// Each part is applied inside one savepoint, so a reader never sees a part half written.
///
/// What it will never do is imply a product out of an incomplete membership. While the
/// links held locally differ from what the head declares, the promotion stands as a
/// draft, and nothing downstream takes discounts from it.
/// </summary>
[EditionFeature(Feature.SalesAndPayments)]
public sealed partial class SqlitePromotionSharedHandler : ISharedEntityHandler
{
    /// <summary>
    /// Links per envelope. Exposed so the tests build a body that straddles the boundary
    /// rather than restating the constant.
    /// </summary>
    public const int PartSize = 400;

    private const int NameColumn = 1;    // name
    private const int LinkValuesPerRow = 4; // product_uid, is_removed, user_uid, and the row's own uid

    /// <summary>
    /// PromotionState.Draft (Draft = 1). A local write may only take a promotion back to
    /// the draft state; left Active it would go on implying discounts while its membership
    /// is still arriving.
    /// </summary>
    private const long DraftState = 1;

    private readonly DatastoreConnection connection;
    private readonly SecurityRowStamp stamp;

    public SqlitePromotionSharedHandler(
        DatastoreConnection connection,
        IClock clock,
        Func<TimeConfidence> confidence,
        int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        this.connection = connection;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    public SharedEntityKind Kind => SharedEntityKind.Promotion;

    /// <summary>
    /// Every part of every promotion under its own key, with the hash of its body. The
    /// link rows travel in the body, so a local write that altered a membership under an
    /// unchanged head changes the hash as well.
    /// </summary>
    public IReadOnlyList<SharedManifestEntry> Manifest()
    {
        var entries = new List<SharedManifestEntry>();
        entries.AddRange(Parts().Select(part => new SharedManifestEntry(
            Kind,
            SharedEntityKey.ForUid(part.Uid),
            SharedRowCodec.ContentHash(part.Payload))));
        return entries;
    }

    /// <summary>
    /// Reads the requested parts as the bodies they travel in. A composite key names no
    /// part and is passed over.
    /// </summary>
    public IReadOnlyList<SharedRow> Read(IReadOnlyList<SharedEntityKey> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        var wanted = keys.Where(key => !key.IsComposite).Select(key => key.Uid).ToHashSet();
        var rows = new List<SharedRow>();
        rows.AddRange(Parts()
            .Where(part => wanted.Contains(part.Uid))
            .Select(part => new SharedRow(
                Kind,
                SharedEntityKey.ForUid(part.Uid),
                SharedRowCodec.ContentHash(part.Payload),
                part.Payload)));
        return rows;
    }

    public SharedRefusal? Write(SharedRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.Kind != Kind)
        {
            throw new InvalidOperationException(FormattableString.Invariant($"A {row.Kind} row reached the promotion handler."));
        }

        var key = row.Key;
        if (key.IsComposite)
        {
            throw new InvalidOperationException("A promotion part is named by a uid, never by a composite key.");
        }

        var reader = new SharedRowCodec.Reader(row.Payload);
        var header = SharedTableRows.Decode(reader, Promotion.Columns.Count);
        if (header[0] is not byte[] {Length: 16} uidBytes)
        {
            throw new InvalidOperationException("A promotion payload carries no uid in its first column.");
        }

        var uid = new Guid(uidBytes, bigEndian: true);
        var linkCount = reader.ReadNumber() ?? throw new InvalidOperationException("A promotion payload declares no link count.");
        var linkDigest = reader.ReadNumber() ?? throw new InvalidOperationException("A promotion payload declares no link digest.");
        var part = reader.ReadNumber() ?? throw new InvalidOperationException("A promotion payload declares no part number.");
        var sliceCount = reader.ReadNumber() ?? throw new InvalidOperationException("A promotion payload declares no slice size.");

        // A part whose numbers describe no real body is refused whole - a declared count
        // that disagrees with the rows of its own slices would complete the membership
        // against rows that were never written.
        var expectedParts = PartsFor(linkCount);
        // Checked before the slot is derived, so a negative or out-of-range part never becomes a
        // key. With 950 links a sender cuts 3 parts of 400, 400 and 150; a part 3, or a part 2
        // declaring 400, is refused.
        if (linkCount < 0 || part < 0 || part >= expectedParts || sliceCount != SliceSize(linkCount, (int)part))
        {
            throw new InvalidOperationException(FormattableString.Invariant(
                $"A promotion part {part} of {expectedParts} declares {sliceCount} links of {linkCount}, which no honest sender writes."));
        }

        // The key is recomputed from the body's own uid and part number, so the envelope key alone
        // never decides where a part lands.
        var slot = PartKey(uid, (int)part);
        if (slot != key.Uid)
        {
            // A part whose body names another row could never be stored under the
            // envelope's name and go right - it would overwrite a part it did not come from.
            throw new InvalidOperationException(FormattableString.Invariant(
                $"A promotion payload describes part {part} of {uid:N} and arrived keyed {row.Key}. A body and its envelope naming two rows is never applied to either."));
        }

        // Every link is decoded and type-checked before the savepoint opens, so one malformed link
        // refuses the whole part and nothing of it is written.
        var links = new List<IReadOnlyList<object?>>();
        for (var position = 0L; position < sliceCount; position++)
        {
            var link = SharedTableRows.Decode(reader, LinkValuesPerRow);
            // The positions follow the sender's link order: uid, product_uid, is_removed and
            // user_uid. Both uids must be 16-byte blobs and is_removed must be 0 or 1.
            if (link[0] is not byte[] {Length: 16} || link[1] is not byte[] {Length: 16}
                || link[2] is not (0L or 1L)
                || link[3] is not byte[] {Length: 16})
            {
                throw new InvalidOperationException("A promotion link carries a value that no promotion_product column can hold.");
            }

            links.Add(link);
        }

        // One stamp for the whole part, so the head and every link it carries share the same
        // device and time.
        var timestamps = stamp.Take();
        Execute(connection.Handle, "SAVEPOINT shared_apply_promotion;");
        try
        {
            // The head is upserted on every part, not just part 0, so parts may arrive in any
            // order and each still has its promotion row to hang links on.
            SharedTableRows.Execute(
                connection,
                SharedTableRows.Upsert(Promotion, new[] {Promotion.KeyColumn}),
                statement =>
                {
                    SharedTableRows.Bind(statement, header, 1);
                    stamp.BindDeviceAndTime(statement, Promotion.Columns.Count + 1, timestamps);
                });

            foreach (var link in links)
            {
                SharedTableRows.Execute(
                    connection,
                    UpsertLink,
                    statement =>
                    {
                        // promotion_uid comes from the head's uid rather than from the link, so a
                        // link can only land under the promotion its envelope names.
                        SharedTableRows.Bind(statement, [link[0], uidBytes, link[1], link[2], link[3]], 1);
                        stamp.BindDeviceAndTime(statement, Link.Columns.Count + 1, timestamps);
                    });
            }

            // The count and digest are taken over everything now held locally, including links
            // from earlier parts. Only the last part to arrive can make them match the head.
            var (held, digest) = Held(uid);
            // More rows than declared cannot be settled by waiting for more parts, so this case is
            // refused as well as drafted. The savepoint is released, not rolled back, so the draft
            // state and the links just written stay.
            if (held > linkCount)
            {
                // The local set holds rows this same head does not declare (a removal the
                // sender had not seen when it cut the envelope, or a re-add that minted a
                // new uid) - the membership is now unknowable from here, so it stands as a
                // draft until a head arrives that names an empty or different set.
                MarkDraft(uid);
                Execute(connection.Handle, "RELEASE shared_apply_promotion;");
                return Refusal(uid, header);
            }

            // A mismatch here is the normal state between parts. The part is still accepted, and
            // only the head's state is held back.
            if (held != linkCount || digest != linkDigest)
            {
                // Incomplete membership implies nothing, so the product keeps its full
                // price until the links arrive.
                MarkDraft(uid);
            }

            Execute(connection.Handle, "RELEASE shared_apply_promotion;");
            return null;
        }
        catch (SqliteOperationException ex) when (ex.ResultCode == raw.SQLITE_CONSTRAINT)
        {
            RollBackSavepoint();
            return Refusal(uid, header);
        }
        catch
        {
            RollBackSavepoint();
            throw;
        }
    }

    private void RollBackSavepoint()
    {
        // ROLLBACK TO leaves the savepoint open, so it is released afterwards to keep the
        // savepoints from stacking up on the connection.
        Execute(connection.Handle, "ROLLBACK TO shared_apply_promotion;");
        Execute(connection.Handle, "RELEASE shared_apply_promotion;");
    }

    /// <summary>
    /// state &lt;&gt; ?2 skips a promotion already in draft. stopped_day is cleared along with the
    /// move to draft.
    /// </summary>
    private void MarkDraft(Guid uid) => SharedTableRows.Execute(
        connection,
        "UPDATE promotion SET state = ?2, stopped_day = NULL WHERE uid = ?1 AND state <> ?2;",
        statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, uid);
            raw.sqlite3_bind_int64(statement, 2, DraftState);
        });

    /// <summary>
    /// The refusal carries the promotion's name when the head has text in that column, and an empty
    /// string otherwise.
    /// </summary>
    private SharedRefusal Refusal(Guid uid, IReadOnlyList<object?> header) => new(
        Kind,
        uid,
        Guid.Empty,
        header[NameColumn] as string ?? string.Empty,
        SharedRefusalReason.PromotionIncomplete);

    /// <summary>
    /// The links held locally for a promotion, counted and folded into one digest the
    /// same way the sender folds the links it declares.
    /// </summary>
    private (long Count, long Digest) Held(Guid uid)
    {
        // This must encode the same columns, in the same order and by uid, as Parts() and Links()
        // do for the sender. Otherwise a complete set would never match its declared digest.
        var writer = new SharedRowCodec.Writer();
        long count = 0;
        CatalogRead.Many(
            connection,
            "SELECT uid, product_uid, is_removed, user_uid FROM promotion_product WHERE promotion_uid = ?1 ORDER BY uid;",
            statement => SecurityRowStamp.BindUid(statement, 1, uid),
            statement =>
            {
                SharedTableRows.Encode(statement, LinkValuesPerRow, writer);
                count++;
                return 0;
            });
        return (count, SharedRowCodec.ContentHash(writer.ToArray()));
    }

    /// <summary>
    /// The key one part travels under: part 0 is the promotion's own uid, so a promotion that fits
    /// one body keeps its name; every later part takes a name derived from the uid and the part
    /// number alone, the same on every device.
    /// </summary>
    private static Guid PartKey(Guid uid, int part)
    {
        if (part == 0)
        {
            return uid;
        }

        Span<byte> seed = stackalloc byte[20];
        uid.TryWriteBytes(seed[..16], bigEndian: true, out _);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(seed[16..], part);
        Span<byte> digest = stackalloc byte[32];
        System.Security.Cryptography.SHA256.HashData(seed, digest);
        // Version 8 (name-derived, RFC 9562) and the RFC variant bits, so the key reads as a uid.
        digest[6] = (byte)((digest[6] & 0x0F) | 0x80);
        digest[8] = (byte)((digest[8] & 0x3F) | 0x80);
        return new Guid(digest[..16], bigEndian: true);
    }

    /// <summary>
    /// Rounds up, so 400 links make 1 part and 401 make 2. Zero links still make one part, which
    /// carries the empty membership.
    /// </summary>
    private static long PartsFor(long linkCount) => linkCount > 0 ? (linkCount + PartSize - 1) / PartSize : 1;

    /// <summary>
    /// The links left after the earlier parts, capped at PartSize. For 950 links, part 2 holds 950
    /// - 800 = 150. A part past the end gives 0 and never goes negative.
    /// </summary>
    private static long SliceSize(long linkCount, int part) => Math.Clamp(linkCount - (long)part * PartSize, 0, PartSize);

    /// <summary>
    /// Every promotion as the bodies that carry it - head, link count and content hash
    /// ahead of however many links that body holds, split when it would outgrow an
    /// envelope. A promotion with no links still travels as one part, because the
    /// absence of product_uid rows is itself a deliberate membership, and that must
    /// reach the peer rather than being mistaken for data not yet sent.
    /// </summary>
    private List<(Guid Uid, byte[] Payload)> Parts()
    {
        // All links are loaded once, up front, rather than queried per promotion inside the row
        // callback.
        var links = Links();
        var parts = new List<(Guid Uid, byte[] Payload)>();
        CatalogRead.Many(
            connection,
            FormattableString.Invariant($"SELECT {string.Join(", ", Promotion.Columns)} FROM promotion ORDER BY uid;"),
            null,
            statement =>
            {
                var uid = SharedTableRows.ReadUid(statement, 0);
                var header = ReadValues(statement, Promotion.Columns.Count, 0);
                // A promotion with no link rows gets an empty list, so it still yields its one
                // part with a count of 0.
                var members = links.TryGetValue(uid, out var found) ? found : [];
                var writer = new SharedRowCodec.Writer();
                foreach (var link in members)
                {
                    WriteValues(writer, link);
                }

                // The digest covers the whole membership, not this slice, so the receiver can only
                // match it once every part has landed.
                var digest = SharedRowCodec.ContentHash(writer.ToArray());
                long declared = members.Count;
                var partCount = PartsFor(declared);
                for (var part = 0; part < partCount; part++)
                {
                    var envelope = new SharedRowCodec.Writer();
                    WriteValues(envelope, header);
                    // The field order here (count, digest, part, slice size) is the order Write
                    // reads back after the head. Changing one side alone breaks every incoming
                    // part.
                    envelope.Write(declared);
                    envelope.Write(digest);
                    envelope.Write(part);
                    envelope.Write(SliceSize(declared, part));
                    // The same slice bounds as SliceSize, so the declared slice size always equals
                    // the links written after it.
                    foreach (var link in members.Skip(part * PartSize).Take(PartSize))
                    {
                        WriteValues(envelope, link);
                    }

                    // Each part gets its own key, so the manifest tracks parts separately and a
                    // single changed part can be fetched alone.
                    parts.Add((PartKey(uid, part), envelope.ToArray()));
                }

                return 0;
            });
        return parts;
    }

    /// <summary>
    /// Every link in the store, grouped by the promotion it belongs to and in uid order,
    /// so the digest every part of a promotion declares covers one canonical sequence no
    /// matter which machine answered.
    /// </summary>
    private Dictionary<Guid, List<object?[]>> Links()
    {
        var byPromotion = new Dictionary<Guid, List<object?[]>>();
        CatalogRead.Many(
            connection,
            "SELECT promotion_uid, uid, product_uid, is_removed, user_uid FROM promotion_product ORDER BY promotion_uid, uid;",
            null,
            statement =>
            {
                var owner = SharedTableRows.ReadUid(statement, 0);
                if (!byPromotion.TryGetValue(owner, out var members))
                {
                    members = [];
                    byPromotion[owner] = members;
                }

                // Column 0 is the owner and is left out, so each link holds uid, product_uid,
                // is_removed and user_uid, in the order Held encodes them.
                members.Add(ReadValues(statement, LinkValuesPerRow, firstColumn: 1));
                return 0;
            });
        return byPromotion;
    }

    private static object?[] ReadValues(sqlite3_stmt statement, int count, int firstColumn)
    {
        var values = new object?[count];
        for (var i = 0; i < count; i++)
        {
            var column = firstColumn + i;
            // Any storage class other than null, integer or text, which includes REAL, is read as
            // a blob copy.
            values[i] = raw.sqlite3_column_type(statement, column) switch
            {
                raw.SQLITE_NULL => null,
                raw.SQLITE_INTEGER => raw.sqlite3_column_int64(statement, column),
                raw.SQLITE_TEXT => raw.sqlite3_column_text(statement, column).utf8_to_string(),
                _ => raw.sqlite3_column_blob(statement, column).ToArray(),
            };
        }

        return values;
    }

    private static void WriteValues(SharedRowCodec.Writer writer, object?[] values)
    {
        foreach (var value in values)
        {
            // A value of another type writes nothing, which would shift every later field in the
            // body. ReadValues only produces these four types.
            switch (value)
            {
                case null:
                    writer.WriteNull();
                    break;
                case long number:
                    writer.Write(number);
                    break;
                case string text:
                    writer.Write(text);
                    break;
                case byte[] bytes:
                    writer.WriteBlob(bytes);
                    break;
            }
        }
    }

    private static readonly SharedTable Promotion = new(
        "promotion",
        "uid",
        ["uid", "name", "description", "kind", "scaled_percentage", "amount_e4", "starts_day",
         "ends_day", "state", "stopped_day", "is_archived", "created_by_uid", "created_at_utc",
         "updated_by_uid", "updated_at_utc", "device_conditions"]);

    private static readonly SharedTable Link = new(
        "promotion_product",
        "promotion_uid",
        ["uid", "promotion_uid", "product_uid", "is_removed", "user_uid"]);

    /// <summary>
    /// Links are upserted on their own uid, so a re-sent part overwrites its rows in place instead
    /// of duplicating them.
    /// </summary>
    private static readonly string UpsertLink = SharedTableRows.Upsert(Link, ["uid"]);

    /// <summary>
    /// Both tables the handler carries, for the schema's validation - head and link are
    /// one entity and must exist together on both sides.
    /// </summary>
    public static IReadOnlyList<SharedTable> CarriedTables { get; } = [Promotion, Link];
}
