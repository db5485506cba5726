/*
 * Serves the local oplog to replication. Streams lists each device ordinal and install epoch with
 * its highest seq. ReadAfter returns up to a given number of entries after a seq, each paired with
 * the operation that wrote its entity and that operation's time. The read query is built once from
 * the wire kinds, and reading stops at the first entry with no owner or time, which is reported as
 * a hole.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Sync;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// Reads the local coordinate log for replication.
/// </summary>
[EditionFeature(Feature.Sync3d)]
public sealed class SqliteOplogSource : IOplogSource
{
    private const string StreamsSql = """
        SELECT device_ordinal, install_epoch, coalesce(max(seq), 0)
        FROM oplog
        GROUP BY device_ordinal, install_epoch
        ORDER BY device_ordinal, install_epoch;
        """;
    // Column order is load-bearing: the reader below indexes by these positions.
    // Each wire kind's root table is joined to find the operation that wrote
    // the entity, and refused documents are joined too, so an operation whose
    // body was kept as refused still reads back with its owner.
    private static readonly string ReadSql = BuildReadSql();

    private readonly DatastoreConnection connection;

    /// <summary>
    /// Each wire kind gets a LEFT JOIN aliased r0, r1 and so on, limited by entity kind; the owner
    /// is the first non-null operation_uid among them and then the refused document's, so two kinds
    /// give COALESCE(r0.operation_uid, r1.operation_uid, x.operation_uid).
    /// </summary>
    private static string BuildReadSql()
    {
        var joins = new StringBuilder();
        var roots = new List<string>();
        foreach (var wire in ReplicationWireKinds.All)
        {
            var alias = FormattableString.Invariant($"r{roots.Count}");
            var kind = (int)wire.Kind;
            roots.Add($"{alias}.operation_uid");
            joins.Append(FormattableString.Invariant(
                $"LEFT JOIN {wire.RootTable} AS {alias} ON o.entity_kind = {kind} AND {alias}.uid = o.entity_uid\n"));
        }

        // Refused documents match on the full oplog coordinate rather than the entity, so a
        // refused body still names its operation.
        joins.Append(
            "LEFT JOIN refused_document AS x ON x.device_ordinal = o.device_ordinal AND x.install_epoch = o.install_epoch AND x.seq = o.seq\n");
        roots.Add("x.operation_uid");

        var root = "COALESCE(" + string.Join(", ", roots) + ")";
        // The time comes from the joined operation row when there is one and otherwise from the
        // refused document; the nine selected columns fix the positions ReadAfter reads.
        return "SELECT o.device_ordinal, o.install_epoch, o.seq, o.entity_kind, o.entity_uid,\n" +
               "       o.hlc_micros, o.hlc_counter, " + root + ", COALESCE(p.occurred_at_utc, x.operation_occurred_at_utc)\n" +
               "FROM oplog AS o\n" + joins +
               "LEFT JOIN operation AS p ON p.uid = " + root + "\n" +
               "WHERE o.device_ordinal = ?1 AND o.install_epoch = ?2 AND o.seq > ?3\n" +
               "ORDER BY o.seq\n" +
               "LIMIT ?4;";
    }

    public SqliteOplogSource(DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        this.connection = connection;
    }

    /// <summary>
    /// Ordered by device ordinal then epoch; an empty oplog gives an empty list.
    /// </summary>
    public IReadOnlyList<StreamPosition> Streams()
    {
        var streams = new List<StreamPosition>();
        var statement = SqliteCall.PrepareForRead(connection.Handle, StreamsSql);
        try
        {
            while (SqliteCall.Step(statement, connection.Handle))
            {
                streams.Add(new StreamPosition(
                    sqlite3_column_int(statement, 0),
                    sqlite3_column_int64(statement, 1),
                    sqlite3_column_int64(statement, 2)));
            }
        }
        finally
        {
            sqlite3_finalize(statement);
        }

        return streams;
    }

    public OplogRun ReadAfter(int deviceOrdinal, long installEpoch, OplogCoordinate after, int maximumRows)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(deviceOrdinal, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(installEpoch, 1L);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumRows);

        // Only a cursor into this very stream resumes; anything else starts at
        // its beginning rather than guessing what the other means.
        var lastSeq = after.DeviceOrdinal == deviceOrdinal && after.InstallEpoch == installEpoch ? after.Seq : 0L;

        var operations = new List<ReplicationOperation>();
        OplogHole? hole = null;
        var statement = SqliteCall.PrepareForRead(connection.Handle, ReadSql);
        try
        {
            sqlite3_bind_int(statement, 1, deviceOrdinal);
            sqlite3_bind_int64(statement, 2, installEpoch);
            sqlite3_bind_int64(statement, 3, lastSeq);
            // The limit counts a hole row too, so at most maximumRows entries are read.
            sqlite3_bind_int(statement, 4, maximumRows);

            // Rows arrive in seq order; a cursor at (2, 5, 30) on stream (2, 5) reads from seq 31,
            // while a cursor on another stream reads every seq above 0.
            while (SqliteCall.Step(statement, connection.Handle))
            {
                // No owning operation or time stands behind this entry: the
                // run stops here and the hole is reported at this seq.
                if (sqlite3_column_type(statement, 7) == SQLITE_NULL ||
                    sqlite3_column_type(statement, 8) == SQLITE_NULL)
                {
                    hole = new OplogHole(
                        sqlite3_column_int64(statement, 2),
                        Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 4)));
                    // Entries before the hole are still returned; none after it are read.
                    break;
                }

                // Column 7, the owning operation uid stored as bytes, becomes the operation key,
                // and column 8 is the occurred time.
                operations.Add(new ReplicationOperation(
                    new OplogCoordinate(
                        sqlite3_column_int(statement, 0),
                        sqlite3_column_int64(statement, 1),
                        sqlite3_column_int64(statement, 2)),
                    (OplogEntityKind)sqlite3_column_int(statement, 3),
                    Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 4)),
                    new HybridLogicalTimestamp(
                        sqlite3_column_int64(statement, 5),
                        sqlite3_column_int(statement, 6)),
                    OperationKey.FromStoredValue(Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 7))),
                    sqlite3_column_int64(statement, 8)));
            }
        }
        finally
        {
            sqlite3_finalize(statement);
        }

        return new OplogRun(operations, hole);
    }
}
