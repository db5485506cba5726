namespace TalroVia.Persistence.Sync;

/// <summary>
/// Keeps what can never become a held row: a document whose entity uid does not satisfy its line
/// takes no place in it. What arrived is
/// kept here, addressed by exactly what the stream says about where it belongs, so a relay that
/// passes the bytes along still carries it and a reader can ask what was refused and from whom.
/// The oplog decision is unchanged wherever this is called from: the coordinate is still spent
/// and the frontier still advances.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.StockControl)]
internal static class RefusedDocuments
{
    /// <summary>
    /// The WHERE NOT EXISTS guard makes a repeat of one coordinate write nothing, with no error
    /// raised, so redecoding the same change is harmless.
    /// </summary>
    private const string InsertSql = """
        INSERT INTO refused_document (
          device_ordinal, install_epoch, seq, entity_kind, entity_uid,
          operation_uid, operation_occurred_at_utc, body, refused_at_utc)
        SELECT ?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9
         WHERE NOT EXISTS (
           SELECT 1 FROM refused_document WHERE device_ordinal = ?1 AND install_epoch = ?2 AND seq = ?3);
        """;

    /// <summary>
    /// Recorded once per coordinate: a change delayed in flight is decoded again, and two honest
    /// copies of one change are the same fact rather than two findings.
    /// </summary>
    internal static void Keep(
        TalroVia.Persistence.Engine.DatastoreConnection connection,
        TalroVia.Core.Sync.OplogCoordinate coordinate,
        TalroVia.Core.Sync.OplogEntityKind kind,
        Guid entityUid,
        IReadOnlyList<TalroVia.Application.Sync.DocumentRow> rows,
        ReadOnlyMemory<byte> body,
        long refusedAtMicroseconds)
    {
        var header = rows.FirstOrDefault(row => row.Table == TalroVia.Application.Sync.DocumentTable.Operation);
        // Without an operation header holding a uid-length uid and an integer time, nothing is
        // kept. The caller's oplog handling goes on regardless.
        if (header?.Field("uid") is not { Kind: TalroVia.Application.Sync.DocumentValueKind.Blob } operation
            || operation.Bytes.Length != TalroVia.Core.Identity.Uuid7Storage.StorageLength
            || header.Field("occurred_at_utc") is not { Kind: TalroVia.Application.Sync.DocumentValueKind.Number } occurredAt)
        {
            return;
        }

        var entityBytes = new byte[TalroVia.Core.Identity.Uuid7Storage.StorageLength];
        // The entity uid is stored in the same byte layout as other uid columns, so it can be
        // compared against them.
        TalroVia.Core.Identity.Uuid7Storage.WriteBytes(entityUid, entityBytes);

        var statement = TalroVia.Persistence.Engine.SqliteCall.PrepareForRead(connection.Handle, InsertSql);
        try
        {
            SQLitePCL.raw.sqlite3_bind_int(statement, 1, coordinate.DeviceOrdinal);
            SQLitePCL.raw.sqlite3_bind_int64(statement, 2, coordinate.InstallEpoch);
            SQLitePCL.raw.sqlite3_bind_int64(statement, 3, coordinate.Seq);
            SQLitePCL.raw.sqlite3_bind_int(statement, 4, (int)kind);
            SQLitePCL.raw.sqlite3_bind_blob(statement, 5, entityBytes);
            SQLitePCL.raw.sqlite3_bind_blob(statement, 6, operation.Bytes.ToArray());
            SQLitePCL.raw.sqlite3_bind_int64(statement, 7, occurredAt.Number);
            // The raw body is kept as it arrived, so it can be passed on or inspected later
            // without re-encoding.
            SQLitePCL.raw.sqlite3_bind_blob(statement, 8, body.ToArray());
            SQLitePCL.raw.sqlite3_bind_int64(statement, 9, refusedAtMicroseconds);
            TalroVia.Persistence.Engine.SqliteCall.Step(statement, connection.Handle);
        }
        finally
        {
            SQLitePCL.raw.sqlite3_finalize(statement);
        }
    }
}
