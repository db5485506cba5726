/*
 * Reads audit log rows and grouped counts from SQLite through a DatastoreReader and never writes
 * to them. Query and Tally both start from Where, which turns the optional filters of an
 * AuditQuery into a WHERE clause and one callback that binds every parameter in the order its
 * placeholder appears. Query puts that clause inside a row listing, newest first and capped by a
 * LIMIT, and ReadRow turns each row into an AuditLogEntry. Tally puts the same clause inside a
 * grouping by action, actor and approver. Each prepared statement is stepped to the end and then
 * finalized in a finally block.
 */
namespace TalroVia.Persistence.Audit;

using System.Collections.Generic;
using SQLitePCL;
using TalroVia.Core.Identity;
using static SQLitePCL.raw;
using TalroVia.Core.Auditing;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;

/// <summary>Reads the append-only log. Nothing here writes.</summary>
public sealed class AuditQueryStore
{
    private readonly DatastoreReader reader;

    public AuditQueryStore(DatastoreReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        this.reader = reader;
    }

    public IReadOnlyList<AuditLogEntry> Query(AuditQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Build writes Limit straight into the SQL text, so it is checked here; zero or a negative
        // value throws before any connection is touched.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(query.Limit);

        return reader.Read(connection => Execute(connection, query));
    }

    /// <summary>Operator-level counts: per action, per actor, per approver.</summary>
    public IReadOnlyList<AuditTally> Tally(AuditQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);

        return reader.Read(connection =>
        {
            var (where, bind) = Where(query);
            // ORDER BY 4 refers to the count(*) column, so the largest groups come first and equal
            // counts fall back to ascending action.
            var sql = $"""
                       SELECT action, actor_uid, approver_uid, count(*)
                       FROM audit{where}
                       GROUP BY action, actor_uid, approver_uid
                       ORDER BY 4 DESC, action;
                       """;

            var result = new List<AuditTally>();
            var statement = SqliteCall.PrepareForRead(connection.Handle, sql);
            try
            {
                bind(statement);
                while (SqliteCall.Step(statement, connection.Handle))
                {
                    // The actor column is read as a plain id, while the approver goes through
                    // NullableId so that SQL NULL becomes a null Guid.
                    result.Add(new AuditTally(
                        (AuditAction)raw.sqlite3_column_int(statement, 0),
                        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1)),
                        NullableId(statement, 2),
                        raw.sqlite3_column_int(statement, 3)));
                }
            }
            finally
            {
                // Finalizing in finally releases the statement even when binding or stepping
                // throws.
                raw.sqlite3_finalize(statement);
            }

            return result;
        });
    }

    private static List<AuditLogEntry> Execute(DatastoreConnection connection, AuditQuery query)
    {
        // The first value here is the whole SELECT statement from Build, not only the WHERE
        // clause.
        var (where, bind) = Build(query);

        var result = new List<AuditLogEntry>();
        var statement = SqliteCall.PrepareForRead(connection.Handle, where);
        try
        {
            bind(statement);
            while (SqliteCall.Step(statement, connection.Handle))
            {
                result.Add(ReadRow(statement));
            }
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }

        return result;
    }

    private static (string Sql, Action<sqlite3_stmt> Bind) Build(AuditQuery query)
    {
        var (clause, bind) = Where(query);
        // This column order fixes the indexes that ReadRow reads by, so a change to this list
        // needs the same change there.
        var sql = $"""
                   SELECT seq, uid, action, entity_type, entity_uid, actor_uid, approver_uid,
                          before_value, after_value, reason, branch_uid, register_uid,
                          app_version, online_state, device_ordinal,
                          occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence
                   FROM audit{clause}
                   ORDER BY occurred_at_utc DESC, seq DESC
                   LIMIT {query.Limit};
                   """;

        return (sql, bind);
    }

    /// <summary>One WHERE clause for both the listing and the tally.</summary>
    private static (string Clause, Action<sqlite3_stmt> Bind) Where(AuditQuery query)
    {
        var clauses = new List<string>();
        // The binds stay parallel to the ? placeholders added to clauses, which is what lets the
        // final callback number them by position.
        var binds = new List<Action<sqlite3_stmt, int>>();

        void Id(string column, Guid value)
        {
            clauses.Add($"{column} = ?");
            // Each id filter gets its own byte array, and the bind closure captures that array.
            var bytes = new byte[Uuid7Storage.ByteLength];
            Uuid7Storage.WriteBytes(value, bytes);
            binds.Add((statement, index) => sqlite3_bind_blob(statement, index, bytes));
        }

        void Number(string clause, long value)
        {
            clauses.Add(clause);
            binds.Add((statement, index) => sqlite3_bind_int64(statement, index, value));
        }

        if (query.ActorUid is { } actor)
        {
            Id("actor_uid", actor);
        }

        if (query.EntityUid is { } entity)
        {
            Id("entity_uid", entity);
        }

        if (query.BranchUid is { } branch)
        {
            Id("branch_uid", branch);
        }

        if (query.RegisterUid is { } register)
        {
            Id("register_uid", register);
        }

        if (query.Action is { } action)
        {
            Number("action = ?", (long)action);
        }

        if (query.Category is { } category)
        {
            // With N actions per category, category 3 matches action codes from 3N up to, but not
            // including, 4N.
            Number("action >= ?", (long)category * AuditQuery.ActionsPerCategory);
            Number("action < ?", ((long)category + 1) * AuditQuery.ActionsPerCategory);
        }

        if (query.EntityType is { } entityType)
        {
            Number("entity_type = ?", (long)entityType);
        }

        if (query.DeviceOrdinal is { } device)
        {
            Number("device_ordinal = ?", device);
        }

        if (query.From is { } from)
        {
            Number("occurred_at_utc >= ?", ToMicroseconds(from));
        }

        if (query.Before is { } before)
        {
            Number("occurred_at_utc < ?", ToMicroseconds(before));
        }

        var prefix = query.ReasonPrefix;
        // A null or empty prefix adds no filter at all.
        if (prefix is { Length: > 0 })
        {
            // One clause takes two parameters, the length and then the prefix. For example, "void"
            // binds 4 and then "void" and matches reasons whose first four characters are those.
            clauses.Add("substr(reason, 1, ?) = ?");
            binds.Add((statement, index) => sqlite3_bind_int(statement, index, prefix.Length));
            binds.Add((statement, index) => sqlite3_bind_text(statement, index, prefix));
        }

        // With no filters the clause is empty and FROM audit stands alone; otherwise the leading
        // space keeps it apart from the table name.
        var where = clauses.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", clauses);

        return (
            where,
            statement =>
            {
                // SQLite parameter indexes start at 1, so bind i fills slot i+1. For example, an
                // actor filter plus From binds the actor blob at 1 and the microsecond bound at 2.
                for (var i = 0; i < binds.Count; i++)
                {
                    binds[i](statement, i + 1);
                }
            });
    }

    private static AuditLogEntry ReadRow(sqlite3_stmt statement) => new(
        Seq: sqlite3_column_int64(statement, 0),
        Uid: Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 1)),
        Action: (AuditAction)sqlite3_column_int(statement, 2),
        EntityType: (AuditEntityType)sqlite3_column_int(statement, 3),
        EntityUid: NullableId(statement, 4),
        ActorUid: Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 5)),
        ApproverUid: NullableId(statement, 6),
        Reason: sqlite3_column_text(statement, 9).utf8_to_string(),
        BranchUid: Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 10)),
        RegisterUid: NullableId(statement, 11),
        DeviceOrdinal: sqlite3_column_int(statement, 14),
        AppVersion: sqlite3_column_text(statement, 12).utf8_to_string(),
        OnlineState: (AuditOnlineState)sqlite3_column_int(statement, 13),
        Timestamps: new DocumentTimestamps(
            OccurredAtUtc: FromMicroseconds(sqlite3_column_int64(statement, 15)),
            SystemClockUtc: FromMicroseconds(sqlite3_column_int64(statement, 16)),
            Monotonic: new MonotonicReading(
                BootSessionId.FromBytes(sqlite3_column_blob(statement, 17)),
                TimeSpan.FromTicks(sqlite3_column_int64(statement, 18) * 10)),
            Confidence: (TimeConfidence)sqlite3_column_int(statement, 19)),
        BeforeValue: NullableBlob(statement, 7),
        AfterValue: NullableBlob(statement, 8));

    /// <summary>Nullable blob/text: SQLite type Null, never an empty value.</summary>
    private static Guid? NullableId(sqlite3_stmt statement, int index) =>
        sqlite3_column_type(statement, index) == SQLITE_NULL
            ? null
            : Uuid7Storage.FromBytes(sqlite3_column_blob(statement, index));

    /// <summary>
    /// ToArray copies the span, because the span points into statement memory that the next step or
    /// finalize releases.
    /// </summary>
    private static byte[]? NullableBlob(sqlite3_stmt statement, int index) =>
        sqlite3_column_type(statement, index) == SQLITE_NULL
            ? null
            : sqlite3_column_blob(statement, index).ToArray();

    /// <summary>Filter bounds are written in the same micro-integer the log stores.</summary>
    private static long ToMicroseconds(DateTimeOffset value) => value.ToUnixTimeMilliseconds() * 1000;

    /// <summary>
    /// A tick is 100 ns, so 1,000,000 stored microseconds become 10,000,000 ticks, one second after
    /// the Unix epoch.
    /// </summary>
    private static DateTimeOffset FromMicroseconds(long microseconds) => DateTimeOffset.UnixEpoch.AddTicks(microseconds * 10);
}
