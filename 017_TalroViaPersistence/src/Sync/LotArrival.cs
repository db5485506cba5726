using System.Globalization;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// Lot creation's half of the arrival contract, mirroring the catalogue's. A batch arrives as
/// its creation CHANGE and as stock referencing it afterwards. If the creation did not extend
/// what was already held, it is either one we hold under another uid (the same lot number made
/// on two devices while apart) or a different lot under a number already taken. The first is
/// pointed at the lot it is the same as; the second is written under a relabelled number with a
/// disclosure. No held row ever changes a number out from under its label or its barcode. The
/// whole reconciliation runs in the transaction before the extension is written, so the stock
/// referencing it writes through the repointing.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.StockControl)]
internal static class LotArrival
{
    private const string LotColumn = "batch_uid";

    /// <summary>
    /// The rows with the arrivals' references repointed at the lots they are the same as and
    /// the creations carrying a number someone else has taken relabelled. The input unchanged
    /// when there is nothing to repoint. Held and aliased arrivals are matched by literal uid;
    /// a lot number is matched within its product.
    /// </summary>
    internal static IReadOnlyList<TalroVia.Application.Sync.DocumentRow> Reconcile(
        TalroVia.Persistence.Engine.DatastoreConnection connection,
        TalroVia.Core.Capabilities.IIdGenerator? ids,
        long detectedAtUtc,
        int peerDeviceOrdinal,
        IReadOnlyList<TalroVia.Application.Sync.DocumentRow> rows)
    {
        // A batch with no lot rows may still carry stock pointing at an alias recorded by an
        // earlier batch, so the alias table is checked before the rows are returned untouched.
        bool creation = rows.Any(row => row.Table == TalroVia.Application.Sync.DocumentTable.Batch);
        bool aliases = Exists(connection, "SELECT 1 FROM batch_alias LIMIT 1;");
        if (!creation && !aliases)
        {
            return rows;
        }

        var repointed = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var disclosed = new HashSet<int>();
        var numbers = new Dictionary<int, TalroVia.Application.Sync.DocumentRow>();
        for (int index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            if (row.Table != TalroVia.Application.Sync.DocumentTable.Batch)
            {
                continue;
            }

            var uid = Blob(row, "uid");
            var product = Blob(row, "product_uid");
            // A lot whose uid is already held extends that row. It needs no matching and keeps its
            // number.
            if (uid is null || product is null || Exists(connection, "SELECT 1 FROM batch WHERE uid = ?1;", uid))
            {
                continue;
            }

            // An alias recorded by an earlier arrival settles the lot, so the creation is dropped
            // and only the repointing is kept.
            var aliased = AliasOf(connection, uid);
            if (aliased is not null)
            {
                repointed[Key(uid)] = aliased;
                disclosed.Add(index);
                continue;
            }

            // A lot with no number cannot clash, so it is written as it came.
            var number = Text(row, "batch_no") ?? string.Empty;
            if (number.Length == 0)
            {
                continue;
            }

            var held = LocalLot(connection, product, number);
            if (held is not null)
            {
                // Matching the number alone is not enough. Equal expiries, both unknown included,
                // mark the same lot, and any difference marks a different lot.
                if (SameExpiry(held.Value.expiresOn, row.Field("expires_on")))
                {
                    // The same lot, already recorded under another uid. The incoming uid is
                    // pinned to the held lot, so stock referencing it that arrives later
                    // resolves to this lot, not to a fresh one of its own.
                    RecordAlias(connection, uid, held.Value.uid, detectedAtUtc);
                    repointed[Key(uid)] = held.Value.uid;
                    disclosed.Add(index);
                    continue;
                }

                // The same number with what looks like a different lot. One held per key either
                // way, so the incoming one is relabelled with the peer it came from and the
                // collision is disclosed.
                numbers[index] = Renumbered(connection, row, uid, product, number, peerDeviceOrdinal);
                Disclose(connection, ids, detectedAtUtc, peerDeviceOrdinal, uid);
            }
        }

        var ordinals = new Dictionary<TalroVia.Application.Sync.DocumentTable, int>();
        var written = new List<TalroVia.Application.Sync.DocumentRow>(rows.Count);
        // Both the dropped creations and the relabelled ones mean the output differs from the
        // input, even when no reference is repointed later.
        bool addressed = disclosed.Count > 0 || numbers.Count > 0;
        for (int index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            // Creations matched to a held lot are left out, so the held row is never overwritten
            // and its number never changes.
            if (disclosed.Contains(index))
            {
                continue;
            }

            if (numbers.TryGetValue(index, out var relabelled))
            {
                written.Add(relabelled);
                continue;
            }

            if (row.Table == TalroVia.Application.Sync.DocumentTable.Batch)
            {
                written.Add(row);
                continue;
            }

            // The column position is looked up once per table, and a negative result means that
            // table has no lot reference.
            if (!ordinals.TryGetValue(row.Table, out int ordinal))
            {
                ordinal = row.IndexOf(LotColumn);
                ordinals[row.Table] = ordinal;
            }

            // Only a binary reference of uid length can name a lot. Anything else passes through
            // as it came.
            if (ordinal < 0
                || row.Fields[ordinal] is not { Kind: TalroVia.Application.Sync.DocumentValueKind.Blob } value
                || value.Bytes.Length != TalroVia.Core.Identity.Uuid7Storage.StorageLength)
            {
                written.Add(row);
                continue;
            }

            byte[] uid = value.Bytes.ToArray();
            if (!repointed.TryGetValue(Key(uid), out byte[]? named))
            {
                // A null lookup is cached as well, so each distinct uid costs at most one alias
                // query per call.
                named = AliasOf(connection, uid);
                repointed[Key(uid)] = named!;
            }

            if (named is null)
            {
                written.Add(row);
                continue;
            }

            var fields = row.Fields.ToArray();
            fields[ordinal] = TalroVia.Application.Sync.DocumentValue.Of(named);
            written.Add(new TalroVia.Application.Sync.DocumentRow(row.Table, fields));
            addressed = true;
        }

        // The original list comes back when nothing was dropped, relabelled or repointed.
        return addressed ? written : rows;
    }

    private static TalroVia.Application.Sync.DocumentRow Renumbered(
        TalroVia.Persistence.Engine.DatastoreConnection connection,
        TalroVia.Application.Sync.DocumentRow lot,
        byte[] uid,
        byte[] product,
        string number,
        int peerDeviceOrdinal)
    {
        // The peer's ordinal names where the lot came from. If that label is taken as well,
        // a part of the lot's own uid follows it.
        string label = string.Create(CultureInfo.InvariantCulture, $"{number} ({peerDeviceOrdinal})");
        if (LocalLot(connection, product, label) is not null)
        {
            // The suffix takes four bytes at offset 12 of the uid, shown as eight hex digits. This
            // label is not checked again.
            label = string.Create(
                CultureInfo.InvariantCulture,
                $"{number} ({peerDeviceOrdinal}-{Convert.ToHexString(uid.AsSpan(12, 4))})");
        }

        var fields = lot.Fields.ToArray();
        fields[lot.IndexOf("batch_no")] = TalroVia.Application.Sync.DocumentValue.Of(label);
        return new TalroVia.Application.Sync.DocumentRow(lot.Table, fields);
    }

    private static void Disclose(
        TalroVia.Persistence.Engine.DatastoreConnection connection,
        TalroVia.Core.Capabilities.IIdGenerator? ids,
        long detectedAtUtc,
        int peerDeviceOrdinal,
        byte[] lotUid)
    {
        // The incident log needs an id generator, so without one the relabel still happens but no
        // notice is recorded.
        if (ids is null)
        {
            return;
        }

        var line = new Guid(lotUid, bigEndian: true);
        var log = new SqliteSyncIncidentLog(connection, ids);
        // The check is keyed by reason, peer and lot uid, so a redelivered creation discloses
        // once.
        if (log.AlreadyRecorded(TalroVia.Application.Sync.SyncIncidentReason.LotClash, peerDeviceOrdinal, line))
        {
            return;
        }

        log.Record(new TalroVia.Application.Sync.SyncIncident(
            TalroVia.Application.Sync.SyncIncidentKind.ImpossibleStateDisclosed,
            TalroVia.Application.Sync.SyncIncidentReason.LotClash,
            peerDeviceOrdinal,
            line,
            detectedAtUtc));
    }

    /// <summary>
    /// Two lots agree when their expiry is the same, known or unknown.
    /// </summary>
    private static bool SameExpiry(long? local, TalroVia.Application.Sync.DocumentValue? incoming)
    {
        return incoming is { Kind: TalroVia.Application.Sync.DocumentValueKind.Number }
            ? local == incoming.Value.Number
            : local is null;
    }

    /// <summary>The lot held under this number for this product, with its expiry.</summary>
    private static (byte[] uid, long? expiresOn)? LocalLot(
        TalroVia.Persistence.Engine.DatastoreConnection connection,
        byte[] product,
        string number)
    {
        var statement = TalroVia.Persistence.Engine.SqliteCall.PrepareForRead(
            connection.Handle,
            "SELECT uid, expires_on FROM batch WHERE product_uid = ?1 AND batch_no = ?2;");
        try
        {
            SQLitePCL.raw.sqlite3_bind_blob(statement, 1, product);
            SQLitePCL.raw.sqlite3_bind_text(statement, 2, number);
            return !TalroVia.Persistence.Engine.SqliteCall.Step(statement, connection.Handle)
                ? null
                : (SQLitePCL.raw.sqlite3_column_blob(statement, 0).ToArray(),
                   SQLitePCL.raw.sqlite3_column_type(statement, 1) == SQLitePCL.raw.SQLITE_NULL
                       ? null
                       : SQLitePCL.raw.sqlite3_column_int64(statement, 1));
        }
        finally
        {
            SQLitePCL.raw.sqlite3_finalize(statement);
        }
    }

    private static byte[]? AliasOf(
        TalroVia.Persistence.Engine.DatastoreConnection connection, byte[] uid)
    {
        var statement = TalroVia.Persistence.Engine.SqliteCall.PrepareForRead(
            connection.Handle,
            "SELECT batch_uid FROM batch_alias WHERE alias_uid = ?1;");
        try
        {
            SQLitePCL.raw.sqlite3_bind_blob(statement, 1, uid);
            return !TalroVia.Persistence.Engine.SqliteCall.Step(statement, connection.Handle)
                ? null
                : SQLitePCL.raw.sqlite3_column_blob(statement, 0).ToArray();
        }
        finally
        {
            SQLitePCL.raw.sqlite3_finalize(statement);
        }
    }

    private static void RecordAlias(
        TalroVia.Persistence.Engine.DatastoreConnection connection,
        byte[] alias,
        byte[] lot,
        long detectedAtUtc)
    {
        var statement = TalroVia.Persistence.Engine.SqliteCall.PrepareForRead(
            connection.Handle,
            "INSERT INTO batch_alias (alias_uid, batch_uid, created_at_utc) VALUES (?1, ?2, ?3);");
        try
        {
            SQLitePCL.raw.sqlite3_bind_blob(statement, 1, alias);
            SQLitePCL.raw.sqlite3_bind_blob(statement, 2, lot);
            // detectedAtUtc is stored as given, in the same unit the incident log receives.
            SQLitePCL.raw.sqlite3_bind_int64(statement, 3, detectedAtUtc);
            TalroVia.Persistence.Engine.SqliteCall.Step(statement, connection.Handle);
        }
        finally
        {
            SQLitePCL.raw.sqlite3_finalize(statement);
        }
    }

    private static bool Exists(
        TalroVia.Persistence.Engine.DatastoreConnection connection, string sql, byte[]? key = null)
    {
        var statement = TalroVia.Persistence.Engine.SqliteCall.PrepareForRead(connection.Handle, sql);
        try
        {
            if (key is not null)
            {
                SQLitePCL.raw.sqlite3_bind_blob(statement, 1, key);
            }

            return TalroVia.Persistence.Engine.SqliteCall.Step(statement, connection.Handle);
        }
        finally
        {
            SQLitePCL.raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Hex of the raw bytes is used as the key because byte arrays compare by reference in a
    /// dictionary.
    /// </summary>
    private static string Key(byte[] uid) => Convert.ToHexString(uid);

    private static byte[]? Blob(TalroVia.Application.Sync.DocumentRow row, string column)
    {
        // Only a binary value of uid length counts. A wrong kind or length reads as absent, so the
        // row is skipped.
        return row.Field(column) is { Kind: TalroVia.Application.Sync.DocumentValueKind.Blob } value
            && value.Bytes.Length == TalroVia.Core.Identity.Uuid7Storage.StorageLength
            ? value.Bytes.ToArray()
            : null;
    }

    private static string? Text(TalroVia.Application.Sync.DocumentRow row, string column)
    {
        return row.Field(column) is { Kind: TalroVia.Application.Sync.DocumentValueKind.Text } value
            ? value.Text
            : null;
    }
}
