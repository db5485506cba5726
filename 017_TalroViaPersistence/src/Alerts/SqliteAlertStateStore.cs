/*
 * Keeps alert episodes in SQLite through one DatastoreWriter. ReadOpen loads every open episode,
 * keyed by alert id and subject. Record writes the found and cleared lists in a single submitted
 * job. ReadHistory returns one page of a merged view of acknowledgements and closed episodes,
 * along with the total count. Reads go through writer.Read and the write goes through
 * writer.Submit. On both read paths, rows whose alert id the AlertCatalog does not declare are
 * skipped, though they stay in the tables.
 */
using System.Text;
using TalroVia.Application.Alerts;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Alerts;

/// <summary>
/// <para>The SQLite alert state; the engine's ONE writer.</para>
/// <para>Found and change are recorded together, the check isn't: what's open must repeat, where 300 alerts
/// must not make 300 round trips. Between two checks the outcome moves one way while the write queue holds
/// it, in this order, which is why the orders below are the contract: ACKNOWLEDGE (queued) → CHECK (read-only,
/// all three) → <see cref="Record"/> (queued, submits synchronously, its job only after it) → DESPATCH.</para>
/// <para>A lost check needs no heartbeat: what the engine stops saying withdraws by itself.</para>
/// </summary>
[EditionFeature(Feature.Alerts)]
public sealed class SqliteAlertStateStore : IAlertStateStore
{
    /// <summary>
    /// Every read and write of this store goes through this writer, so the store keeps no
    /// connection or state of its own.
    /// </summary>
    private readonly DatastoreWriter writer;

    public SqliteAlertStateStore(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    /// <summary>
    /// A single SELECT over alert_open fills the dictionary by indexer assignment, so if two rows
    /// share a key the later row wins. The statement is finalized in the finally block even when
    /// stepping throws.
    /// </summary>
    public IReadOnlyDictionary<(string AlertId, Guid Subject), AlertEpisode> ReadOpen() =>
        writer.Read(connection =>
        {
            var open = new Dictionary<(string, Guid), AlertEpisode>();
            var statement = SqliteCall.PrepareForRead(connection.Handle,
                "SELECT alert_id, subject_uid, since_utc, last_count, peak_count\n" +
                "FROM alert_open;");
            try
            {
                while (SqliteCall.Step(statement, connection.Handle))
                {
                    var alertId = raw.sqlite3_column_text(statement, 0).utf8_to_string();
                    // An open row for an alert the catalogue no longer declares is left out of the
                    // result but is not deleted.
                    if (!AlertCatalog.IsDeclared(alertId))
                        continue;

                    // The subject uid is stored as a blob and since_utc as microseconds; both are
                    // converted back here.
                    open[(alertId, Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1)))] = new AlertEpisode(
                        SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 2)),
                        raw.sqlite3_column_int(statement, 3),
                        raw.sqlite3_column_int(statement, 4));
                }
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }

            return open;
        });

    public void Record(
        IReadOnlyList<AlertEpisodeWrite> found,
        IReadOnlyList<(string AlertId, Guid Subject)> cleared,
        DateTimeOffset atUtc)
    {
        ArgumentNullException.ThrowIfNull(found);
        ArgumentNullException.ThrowIfNull(cleared);
        // When both lists are empty, no job is submitted to the writer at all.
        if (found.Count == 0 && cleared.Count == 0)
            return; // a check that died early

        // One timestamp serves both as since_utc for newly opened episodes and as fixed_at_utc for
        // cleared ones.
        var at = SecurityRowStamp.ToMicroseconds(atUtc);
        // GetAwaiter().GetResult() blocks the caller until the submitted job's task completes and
        // rethrows any failure it raised.
        writer.Submit<bool>(connection =>
        {
            // The episode existing is from the write that raised it, a check that finds it again must
            // repeat, so it upserts (and a colder replica's live total never lowers an already-seen peak).
            foreach (var write in found)
            {
                // ?4 is bound once and fills both last_count and peak_count on insert. On
                // conflict, since_utc is kept, last_count is overwritten and peak_count takes the
                // larger value. For example, with a stored peak of 7, a count of 4 gives last 4
                // and peak 7, while a count of 9 gives peak 9.
                var statement = SqliteCall.PrepareForRead(connection.Handle,
                    "INSERT INTO alert_open (alert_id, subject_uid, since_utc, last_count, peak_count)\n" +
                    "VALUES (?1, ?2, ?3, ?4, ?4)\n" +
                    "ON CONFLICT (alert_id, subject_uid) DO UPDATE\n" +
                    "SET last_count = excluded.last_count,\n" +
                    "    peak_count = MAX(peak_count, excluded.peak_count);");
                try
                {
                    raw.sqlite3_bind_text(statement, 1, write.AlertId);
                    SecurityRowStamp.BindUid(statement, 2, write.SubjectUid);
                    raw.sqlite3_bind_int64(statement, 3, at);
                    raw.sqlite3_bind_int(statement, 4, write.Count);
                    _ = SqliteCall.Step(statement, connection.Handle);
                }
                finally
                {
                    raw.sqlite3_finalize(statement);
                }
            }

            // An episode that stops being asserted is history, and its peak is why: "the fridge was open"
            // is a sentence about how far it went.
            foreach (var episode in cleared)
            {
                // The open row is copied into history with fixed_at_utc set to the record time. If
                // no open row exists, nothing is inserted, and clearing again with the same
                // raised_at_utc adds no duplicate.
                var history = SqliteCall.PrepareForRead(connection.Handle,
                    "INSERT INTO alert_history (alert_id, subject_uid, raised_at_utc, fixed_at_utc, peak_count)\n" +
                    "SELECT alert_id, subject_uid, since_utc, ?3, peak_count\n" +
                    "FROM alert_open\n" +
                    "WHERE alert_id = ?1 AND subject_uid = ?2\n" +
                    "ON CONFLICT (alert_id, subject_uid, raised_at_utc) DO NOTHING;");
                try
                {
                    raw.sqlite3_bind_text(history, 1, episode.AlertId);
                    SecurityRowStamp.BindUid(history, 2, episode.Subject);
                    raw.sqlite3_bind_int64(history, 3, at);
                    _ = SqliteCall.Step(history, connection.Handle);
                }
                finally
                {
                    raw.sqlite3_finalize(history);
                }

                // The delete must run after the history copy: in the reverse order the SELECT
                // would find no row and the episode's history would be lost.
                var delete = SqliteCall.PrepareForRead(connection.Handle,
                    "DELETE FROM alert_open WHERE alert_id = ?1 AND subject_uid = ?2;");
                try
                {
                    raw.sqlite3_bind_text(delete, 1, episode.AlertId);
                    SecurityRowStamp.BindUid(delete, 2, episode.Subject);
                    _ = SqliteCall.Step(delete, connection.Handle);
                }
                finally
                {
                    raw.sqlite3_finalize(delete);
                }
            }

            // The value only satisfies Submit's bool result type; Record ignores it.
            return true;
        }).GetAwaiter().GetResult();
    }

    public AlertHistoryPage ReadHistory(AlertHistoryQuery query)
    {
        // Page size is held to 1..100 and offset to at least 0. For example, a page size of 0
        // becomes 1, 250 becomes 100, and an offset of -5 becomes 0.
        var pageSize = Math.Clamp(query.PageSize, 1, 100);
        var offset = Math.Max(query.Offset, 0);
        var alertIds = query.AlertIds;

        // The union is built once and reused in both round trips, the predicates are the same.
        var from = query.FromUtc is { } lowerUtc ? SecurityRowStamp.ToMicroseconds(lowerUtc) : long.MinValue;
        // A missing bound becomes long.MinValue or long.MaxValue, so that side of the range
        // filters nothing. The upper bound is exclusive (ts < ?2).
        var to = query.ToUtc is { } upperUtc ? SecurityRowStamp.ToMicroseconds(upperUtc) : long.MaxValue;
        // A null kind becomes 0, and "?3 = 0" then disables the kind filter; the union produces
        // only kinds 1 and 2.
        var kind = (int?)query.Kind ?? 0;

        var predicate = new StringBuilder("WHERE ts >= ?1 AND ts < ?2 AND (?3 = 0 OR kind = ?3)");
        var firstId = 4;
        // A null list means no id filter, while an empty list appends " AND 0", which matches no
        // row.
        if (alertIds is not null)
        {
            if (alertIds.Count == 0)
                predicate.Append(" AND 0");
            else
            {
                predicate.Append(" AND alert_id IN (");
                // Id placeholders start at ?4. For example, three ids give "alert_id IN (?4, ?5,
                // ?6)", and the select then uses LIMIT ?7 OFFSET ?8.
                for (var i = 0; i < alertIds.Count; i++)
                    predicate.Append(i == 0 ? "?" : ", ?").Append(firstId + i);
                predicate.Append(')');
            }
        }

        // Kind 1 rows are acknowledgements with count_seen above 0 and carry the acting uid. Kind
        // 2 rows are closed episodes, with peak_count as n, fixed_at_utc as ts and a NULL who.
        const string Union =
            "SELECT 1 AS kind, alert_id, subject_uid, count_seen AS n, acknowledged_at_utc AS ts, actor_uid AS who\n" +
            "FROM alert_acknowledgement\n" +
            "WHERE count_seen > 0\n" +
            "UNION ALL\n" +
            "SELECT 2, alert_id, subject_uid, peak_count, fixed_at_utc, NULL\n" +
            "FROM alert_history";

        var order = query.OldestFirst ? "ASC" : "DESC";

        // The count uses the same predicate without LIMIT or OFFSET, so the total covers the whole
        // filtered set rather than the page.
        var count =
            "WITH h AS (" + Union + ") " +
            "SELECT COUNT(*) FROM h " + predicate + ";";

        // alert_id breaks ties between rows that share a timestamp, in ascending order whichever
        // way ts is sorted.
        var select =
            "WITH h AS (" + Union + ") " +
            "SELECT kind, alert_id, subject_uid, n, ts, who FROM h " + predicate + " " +
            "ORDER BY ts " + order + ", alert_id " +
            "LIMIT ?" + (firstId + (alertIds?.Count ?? 0)) + " OFFSET ?" + (firstId + (alertIds?.Count ?? 0) + 1) + ";";

        // The ids are copied into an array once so that Bind can index them inside the read
        // callback.
        var ids = alertIds?.ToArray() ?? [];

        return writer.Read(connection =>
        {
            // This binds the parameters both statements share: range, kind and the ids from ?4
            // onward.
            void Bind(sqlite3_stmt statement)
            {
                raw.sqlite3_bind_int64(statement, 1, from);
                raw.sqlite3_bind_int64(statement, 2, to);
                raw.sqlite3_bind_int(statement, 3, kind);
                for (var i = 0; i < ids.Length; i++)
                    raw.sqlite3_bind_text(statement, firstId + i, ids[i]);
            }

            var total = 0;
            var countStatement = SqliteCall.PrepareForRead(connection.Handle, count);
            try
            {
                Bind(countStatement);
                // When stepping yields no row, total stays 0.
                if (SqliteCall.Step(countStatement, connection.Handle))
                    total = raw.sqlite3_column_int(countStatement, 0);
            }
            finally
            {
                raw.sqlite3_finalize(countStatement);
            }

            var rows = new List<AlertHistoryRow>();
            var selectStatement = SqliteCall.PrepareForRead(connection.Handle, select);
            try
            {
                Bind(selectStatement);
                // Limit and offset take the two placeholder numbers that follow the last id.
                raw.sqlite3_bind_int(selectStatement, firstId + ids.Length, pageSize);
                raw.sqlite3_bind_int(selectStatement, firstId + ids.Length + 1, offset);

                while (SqliteCall.Step(selectStatement, connection.Handle))
                {
                    var id = raw.sqlite3_column_text(selectStatement, 1).utf8_to_string();
                    // Undeclared ids are dropped after paging, so a page can hold fewer rows than
                    // the page size.
                    if (!AlertCatalog.IsDeclared(id))
                        continue;

                    // who is NULL on kind 2 rows, which gives a null acknowledger.
                    Guid? acknowledgedBy = raw.sqlite3_column_type(selectStatement, 5) == raw.SQLITE_NULL
                        ? null
                        : Uuid7Storage.FromBytes(raw.sqlite3_column_blob(selectStatement, 5));

                    rows.Add(new AlertHistoryRow(
                        (AlertHistoryKind)raw.sqlite3_column_int(selectStatement, 0),
                        id,
                        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(selectStatement, 2)),
                        raw.sqlite3_column_int(selectStatement, 3),
                        SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(selectStatement, 4)),
                        acknowledgedBy));
                }
            }
            finally
            {
                raw.sqlite3_finalize(selectStatement);
            }

            return new AlertHistoryPage(rows, total);
        });
    }
}
