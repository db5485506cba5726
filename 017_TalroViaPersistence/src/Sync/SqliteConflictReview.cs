/*
 * Lists conflicts recorded in oplog_conflict that have no matching sync_resolution row, newest
 * first and capped by a caller-given limit. The query runs through the writer's submission, and
 * the caller blocks until the rows come back.
 */
using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Sync;

/// <summary>Reads <c>oplog_conflict</c> for the register that owns this database:
/// every row except the ones a <c>CONFLICT.KEEP</c> or <c>CONFLICT.REPLACE</c> verb has already
/// decided, newest first, bounded by the given limit. It joins <c>sync_resolution</c>
/// rather than reading a flag <c>oplog_conflict</c> does not have.</summary>
[EditionFeature(Feature.AdvancedSync)]
public sealed class SqliteConflictReview : IConflictReview
{
    /// <summary>
    /// Only a resolution with subject_kind 1 hides a conflict, so a resolution of another kind that
    /// shares the uid leaves it listed; seq DESC orders conflicts detected at the same time.
    /// </summary>
    private const string ReadSql =
        """
        SELECT uid, device_ordinal, install_epoch, seq,
               entity_uid, occupant_entity_uid, detected_at_utc
        FROM oplog_conflict
        WHERE NOT EXISTS (
          SELECT 1 FROM sync_resolution r WHERE r.subject_kind = 1 AND r.subject_uid = oplog_conflict.uid)
        ORDER BY detected_at_utc DESC, seq DESC
        LIMIT ?1;
        """;

    private readonly DatastoreWriter writer;

    public SqliteConflictReview(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    public IReadOnlyList<ConflictRow> Unresolved(int limit)
    {
        // A limit of 0 or less throws instead of returning an empty list.
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        return writer.Submit(connection => Read(connection, limit), CancellationToken.None).GetAwaiter().GetResult();
    }

    private static List<ConflictRow> Read(DatastoreConnection connection, int limit)
    {
        var rows = new List<ConflictRow>();
        sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, ReadSql);
        try
        {
            raw.sqlite3_bind_int(statement, 1, limit);
            while (SqliteCall.Step(statement, connection.Handle))
            {
                // Values are read in SELECT order: columns 0, 4 and 5 are uid blobs decoded
                // through Uuid7Storage, device_ordinal is read as a 32-bit int and the rest as
                // 64-bit.
                rows.Add(new ConflictRow(
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                    raw.sqlite3_column_int(statement, 1),
                    raw.sqlite3_column_int64(statement, 2),
                    raw.sqlite3_column_int64(statement, 3),
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 4)),
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 5)),
                    raw.sqlite3_column_int64(statement, 6)));
            }
        }
        finally
        {
            // Finalizing in finally releases the statement even when a step throws partway through
            // the rows.
            raw.sqlite3_finalize(statement);
        }
        return rows;
    }
}
