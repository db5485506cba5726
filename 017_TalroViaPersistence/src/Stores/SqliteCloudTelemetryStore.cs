/*
 * Keeps three cloud outboxes and one state row in SQLite, all changed through a DatastoreWriter
 * whose submitted work the caller waits on. Events are enqueued one at a time and read when due.
 * They are then deleted on acknowledgement, or pushed back with an attempt counted. Analytics flow
 * in two steps: CreateClosedDaySnapshot writes one unbatched record per closed day, and
 * ReadDueAnalyticsBatch later returns the waiting batch or claims unbatched records into a new
 * one. Without the state row that EnsureCollectionStarted writes, CreateClosedDaySnapshot records
 * nothing; multi-statement changes run in InTransaction.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using TalroVia.Application.Telemetry;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The telemetry outboxes: events waiting for the cloud in <c>cloud_device_event_outbox</c>, one
/// analytics record per closed business day in <c>cloud_analytics_record_outbox</c>, and the batch
/// those records are sent in, kept whole in <c>cloud_analytics_batch_outbox</c> so a retry sends
/// the same body. <c>cloud_telemetry_state</c> remembers when collection started and the last day
/// recorded, so the days before collection started are never reported.
/// </summary>
public sealed class SqliteCloudTelemetryStore : ICloudTelemetryStore
{
    /// <summary>How long an analytics record or batch waits for the cloud before it is dropped.</summary>
    private static readonly TimeSpan AnalyticsLifetime = TimeSpan.FromDays(30);

    /// <summary>
    /// Both the insert and ReadDueEvents use this order; the read maps columns 0 to 6 by position.
    /// </summary>
    private const string EventColumns =
        "event_id, event_type, payload_json, occurred_at_utc, attempts, next_eligible_at_utc, expires_at_utc";

    private readonly DatastoreWriter writer;

    public SqliteCloudTelemetryStore(DatastoreWriter writer) =>
        this.writer = writer ?? throw new ArgumentNullException(nameof(writer));

    /// <summary>Records <paramref name="now"/> as the start of collection, once.</summary>
    public void EnsureCollectionStarted(DateTimeOffset now) =>
        Run("INSERT INTO cloud_telemetry_state (id, collection_started_at_utc, last_snapshot_day) VALUES (0, ?1, NULL) ON CONFLICT (id) DO NOTHING;",
            statement => raw.sqlite3_bind_int64(statement, 1, SecurityRowStamp.ToMicroseconds(now)));

    public void EnqueueEvent(TelemetryEventOutboxItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Enqueuing the same event id again is ignored, so the repeat keeps the first row's
        // attempts and schedule.
        Run("INSERT INTO cloud_device_event_outbox (" + EventColumns + ") VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7) ON CONFLICT (event_id) DO NOTHING;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, item.EventId);
                raw.sqlite3_bind_int(statement, 2, (int)item.EventType);
                raw.sqlite3_bind_text(statement, 3, item.PayloadJson);
                raw.sqlite3_bind_int64(statement, 4, SecurityRowStamp.ToMicroseconds(item.OccurredAtUtc));
                raw.sqlite3_bind_int(statement, 5, item.Attempts);
                raw.sqlite3_bind_int64(statement, 6, SecurityRowStamp.ToMicroseconds(item.NextEligibleAt));
                raw.sqlite3_bind_int64(statement, 7, SecurityRowStamp.ToMicroseconds(item.ExpiresAt));
            });
    }

    /// <summary>The events due by <paramref name="now"/> and not expired, oldest first, at most <paramref name="limit"/>.</summary>
    public IReadOnlyList<TelemetryEventOutboxItem> ReadDueEvents(DateTimeOffset now, int limit) =>
        writer.Read(connection => CatalogRead.Many(connection,
            "SELECT " + EventColumns + " FROM cloud_device_event_outbox WHERE next_eligible_at_utc <= ?1 AND expires_at_utc > ?1 ORDER BY occurred_at_utc, event_id LIMIT ?2;",
            statement =>
            {
                // ?1 serves both tests: an event is due when next_eligible_at_utc is at or before
                // now, and alive while expires_at_utc is after now. A negative limit is clamped to
                // 0, returning no rows, because SQLite would treat a negative LIMIT as no limit.
                raw.sqlite3_bind_int64(statement, 1, SecurityRowStamp.ToMicroseconds(now));
                raw.sqlite3_bind_int(statement, 2, Math.Max(0, limit));
            },
            statement => new TelemetryEventOutboxItem(
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                (CloudTelemetryEventType)raw.sqlite3_column_int(statement, 1),
                raw.sqlite3_column_text(statement, 2).utf8_to_string() ?? "{}",
                SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 3)),
                raw.sqlite3_column_int(statement, 4),
                SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 5)),
                SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 6)))));

    /// <summary>Drops the events the cloud took.</summary>
    public void AcknowledgeEvents(IReadOnlyList<Guid> eventIds) =>
        ForEach(eventIds, "DELETE FROM cloud_device_event_outbox WHERE event_id = ?1;", null);

    /// <summary>Holds the unsent events back until <paramref name="nextEligibleAt"/>, counting the attempt.</summary>
    public void RescheduleEvents(IReadOnlyList<Guid> eventIds, DateTimeOffset nextEligibleAt) =>
        ForEach(eventIds, "UPDATE cloud_device_event_outbox SET attempts = attempts + 1, next_eligible_at_utc = ?2 WHERE event_id = ?1;",
            statement => raw.sqlite3_bind_int64(statement, 2, SecurityRowStamp.ToMicroseconds(nextEligibleAt)));

    /// <summary>Drops every event, analytics record and batch whose lifetime has passed.</summary>
    public void DeleteExpired(DateTimeOffset now) =>
        writer.Submit(connection => InTransaction(connection, () =>
        {
            var at = SecurityRowStamp.ToMicroseconds(now);
            // Order matters inside the one transaction. Records of expired batches go before the
            // batches themselves, because the subquery finds them through the batch rows.
            // Unbatched records then expire on their own date, while a record already in a batch
            // is removed only with that batch, whatever its own expires_at_utc.
            foreach (var sql in new[]
                     {
                         "DELETE FROM cloud_device_event_outbox WHERE expires_at_utc <= ?1;",
                         "DELETE FROM cloud_analytics_record_outbox WHERE batch_id IN (SELECT batch_id FROM cloud_analytics_batch_outbox WHERE expires_at_utc <= ?1);",
                         "DELETE FROM cloud_analytics_batch_outbox WHERE expires_at_utc <= ?1;",
                         "DELETE FROM cloud_analytics_record_outbox WHERE batch_id IS NULL AND expires_at_utc <= ?1;",
                     })
            {
                SecurityRowStamp.Execute(connection, sql, statement => raw.sqlite3_bind_int64(statement, 1, at));
            }

            // The value only satisfies InTransaction's result type.
            return true;
        })).GetAwaiter().GetResult();

    /// <summary>
    /// Records one analytics record for each business day that has surely closed (two UTC dates
    /// behind <paramref name="now"/>, whatever the shop's time zone), from the day collection
    /// started and after the last day recorded: how many sales, voids and returns the day had.
    /// </summary>
    public void CreateClosedDaySnapshot(DateTimeOffset now, IIdGenerator ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // The last closed day is two UTC dates before now, as a DayNumber; if now's UTC date is
        // day N, the loop ends at N-2.
        var lastClosed = DateOnly.FromDateTime(now.UtcDateTime).AddDays(-2).DayNumber;
        // Both instants are taken once, so every record written by one call shares the same
        // created and expiry times.
        var at = SecurityRowStamp.ToMicroseconds(now);
        var expires = SecurityRowStamp.ToMicroseconds(now + AnalyticsLifetime);
        writer.Submit(connection => InTransaction(connection, () =>
        {
            var state = CatalogRead.One(connection,
                "SELECT collection_started_at_utc, last_snapshot_day FROM cloud_telemetry_state WHERE id = 0;",
                bind: null,
                statement => ((long Started, int? LastDay)?)(raw.sqlite3_column_int64(statement, 0),
                    SecurityRowStamp.ReadNullableInt(statement, 1)));
            // With no state row, the transaction commits having written nothing, and false is
            // returned.
            if (state is not { } known)
            {
                return false;
            }

            // For example, with last_snapshot_day N-5 and now on day N, days N-4, N-3 and N-2 each
            // get a record. With no day recorded yet, the first day is the UTC date of the
            // collection start, so earlier days are never counted.
            var firstDay = known.LastDay is { } last
                ? last + 1
                : DateOnly.FromDateTime(SecurityRowStamp.FromMicroseconds(known.Started).UtcDateTime).DayNumber;
            for (var day = firstDay; day <= lastClosed; day++)
            {
                // Each count matches rows whose business_day equals this DayNumber. Voids are
                // counted by the business day of the sale they belong to.
                var body = new JsonObject
                {
                    ["day"] = DateOnly.FromDayNumber(day).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ["sales"] = Count(connection, "SELECT count(*) FROM sale WHERE business_day = ?1;", day),
                    ["voids"] = Count(connection, "SELECT count(*) FROM void_record v JOIN sale s ON s.uid = v.sale_uid WHERE s.business_day = ?1;", day),
                    ["returns"] = Count(connection, "SELECT count(*) FROM return_document WHERE business_day = ?1;", day),
                }.ToJsonString();
                var recordId = ids.NewId();
                // Records are inserted with no batch; ReadDueAnalyticsBatch assigns one later.
                SecurityRowStamp.Execute(connection,
                    "INSERT INTO cloud_analytics_record_outbox (record_id, business_day, body_json, batch_id, created_at_utc, expires_at_utc) VALUES (?1, ?2, ?3, NULL, ?4, ?5);",
                    statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, recordId);
                        raw.sqlite3_bind_int(statement, 2, day);
                        raw.sqlite3_bind_text(statement, 3, body);
                        raw.sqlite3_bind_int64(statement, 4, at);
                        raw.sqlite3_bind_int64(statement, 5, expires);
                    });
            }

            // The day advances only when at least one day was recorded. A second call on the same
            // UTC date, or one before any day has closed since collection began, changes nothing.
            if (firstDay <= lastClosed)
            {
                SecurityRowStamp.Execute(connection, "UPDATE cloud_telemetry_state SET last_snapshot_day = ?1 WHERE id = 0;",
                    statement => raw.sqlite3_bind_int(statement, 1, lastClosed));
            }

            return true;
        })).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The batch waiting for the cloud when it is due; with none waiting, a new batch of up to
    /// <paramref name="limit"/> unsent records, oldest day first. <c>null</c> when a waiting batch
    /// is not due yet or nothing is left to send.
    /// </summary>
    public TelemetryAnalyticsBatch? ReadDueAnalyticsBatch(DateTimeOffset now, int limit, IIdGenerator ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        var at = SecurityRowStamp.ToMicroseconds(now);
        var expires = SecurityRowStamp.ToMicroseconds(now + AnalyticsLifetime);
        // A fresh id is drawn on every call, even when a waiting batch is returned or nothing is
        // sent; it is used only when a new batch is formed.
        var batchId = ids.NewId();
        return writer.Submit(connection => InTransaction(connection, () =>
        {
            // Only the earliest-eligible unexpired batch is considered. Its stored body is
            // returned unchanged, so a retry resends the same text.
            var waiting = CatalogRead.One(connection,
                "SELECT batch_id, body_json, attempts, next_eligible_at_utc, expires_at_utc FROM cloud_analytics_batch_outbox WHERE expires_at_utc > ?1 ORDER BY next_eligible_at_utc, batch_id LIMIT 1;",
                statement => raw.sqlite3_bind_int64(statement, 1, at),
                statement => new TelemetryAnalyticsBatch(
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                    raw.sqlite3_column_text(statement, 1).utf8_to_string() ?? "{}",
                    [],
                    raw.sqlite3_column_int(statement, 2),
                    SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 3)),
                    SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 4))));
            // While any unexpired batch is waiting, no new batch is formed, even when that batch
            // is not yet due and null is returned.
            if (waiting is not null)
            {
                // The batch row keeps no list of records, so its record ids are read back from the
                // records that point at it.
                return waiting.NextEligibleAt <= now
                    ? waiting with { RecordIds = RecordsOf(connection, waiting.BatchId) }
                    : null;
            }

            // Candidates are unbatched, unexpired records, oldest business day first. A negative
            // limit is clamped to 0, which gives no records and therefore no batch.
            var records = CatalogRead.Many(connection,
                "SELECT record_id, body_json FROM cloud_analytics_record_outbox WHERE batch_id IS NULL AND expires_at_utc > ?1 ORDER BY business_day, record_id LIMIT ?2;",
                statement =>
                {
                    raw.sqlite3_bind_int64(statement, 1, at);
                    raw.sqlite3_bind_int(statement, 2, Math.Max(0, limit));
                },
                statement => (Id: Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                    Body: raw.sqlite3_column_text(statement, 1).utf8_to_string() ?? "{}"));
            if (records.Count == 0)
            {
                return null;
            }

            var days = new JsonArray();
            foreach (var record in records)
            {
                // Each stored record body is parsed and nested as one element of days, giving a
                // batch body shaped as batchId plus a days array.
                days.Add(JsonNode.Parse(record.Body));
            }

            var body = new JsonObject { ["batchId"] = batchId, ["days"] = days }.ToJsonString();
            // The new batch is due at once, with next eligibility set to now and zero attempts,
            // and it lives for AnalyticsLifetime from now.
            SecurityRowStamp.Execute(connection,
                "INSERT INTO cloud_analytics_batch_outbox (batch_id, body_json, attempts, next_eligible_at_utc, expires_at_utc) VALUES (?1, ?2, 0, ?3, ?4);",
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, batchId);
                    raw.sqlite3_bind_text(statement, 2, body);
                    raw.sqlite3_bind_int64(statement, 3, at);
                    raw.sqlite3_bind_int64(statement, 4, expires);
                });
            // Setting batch_id claims each record, so later calls do not batch it again and
            // DeleteExpired no longer drops it on its own date.
            foreach (var record in records)
            {
                SecurityRowStamp.Execute(connection, "UPDATE cloud_analytics_record_outbox SET batch_id = ?2 WHERE record_id = ?1;",
                    statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, record.Id);
                        SecurityRowStamp.BindUid(statement, 2, batchId);
                    });
            }

            // The returned value mirrors the row just written, with the record ids in their query
            // order.
            return new TelemetryAnalyticsBatch(batchId, body, records.Select(record => record.Id).ToList(), 0, now,
                now + AnalyticsLifetime);
        })).GetAwaiter().GetResult();
    }

    /// <summary>Drops the batch the cloud took, and its records.</summary>
    public void AcknowledgeAnalyticsBatch(Guid batchId) =>
        writer.Submit(connection => InTransaction(connection, () =>
        {
            // Records are deleted before the batch, and both deletes share one transaction, so an
            // acknowledgement never removes one without the other.
            SecurityRowStamp.Execute(connection, "DELETE FROM cloud_analytics_record_outbox WHERE batch_id = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, batchId));
            SecurityRowStamp.Execute(connection, "DELETE FROM cloud_analytics_batch_outbox WHERE batch_id = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, batchId));
            return true;
        })).GetAwaiter().GetResult();

    /// <summary>Holds the batch back until <paramref name="nextEligibleAt"/>, counting the attempt.</summary>
    public void RescheduleAnalyticsBatch(Guid batchId, DateTimeOffset nextEligibleAt) =>
        Run("UPDATE cloud_analytics_batch_outbox SET attempts = attempts + 1, next_eligible_at_utc = ?2 WHERE batch_id = ?1;",
            statement =>
            {
                // A single statement with no explicit transaction; an unknown batch id simply
                // changes no row.
                SecurityRowStamp.BindUid(statement, 1, batchId);
                raw.sqlite3_bind_int64(statement, 2, SecurityRowStamp.ToMicroseconds(nextEligibleAt));
            });

    /// <summary>
    /// The record ids of one batch, in the same day order used when the batch was formed.
    /// </summary>
    private static IReadOnlyList<Guid> RecordsOf(DatastoreConnection connection, Guid batchId) =>
        CatalogRead.Many(connection, "SELECT record_id FROM cloud_analytics_record_outbox WHERE batch_id = ?1 ORDER BY business_day, record_id;",
            statement => SecurityRowStamp.BindUid(statement, 1, batchId),
            statement => Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)));

    private static int Count(DatastoreConnection connection, string sql, int day) =>
        CatalogRead.Count(connection, sql, statement => raw.sqlite3_bind_int(statement, 1, day));

    /// <summary>
    /// Submits one statement to the writer and waits for it, with no BEGIN or COMMIT.
    /// </summary>
    private void Run(string sql, Action<sqlite3_stmt> bind) =>
        writer.Submit(connection => SecurityRowStamp.Execute(connection, sql, bind)).GetAwaiter().GetResult();

    /// <summary>
    /// Runs sql once per uid, with ?1 bound to that uid and bindRest filling any further
    /// parameters. An empty list returns before anything is submitted. Otherwise all runs share one
    /// transaction, so a failure partway undoes the earlier ones.
    /// </summary>
    private void ForEach(IReadOnlyList<Guid> uids, string sql, Action<sqlite3_stmt>? bindRest)
    {
        ArgumentNullException.ThrowIfNull(uids);
        if (uids.Count == 0)
        {
            return;
        }

        writer.Submit(connection => InTransaction(connection, () =>
        {
            foreach (var uid in uids)
            {
                SecurityRowStamp.Execute(connection, sql, statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, uid);
                    bindRest?.Invoke(statement);
                });
            }

            return true;
        })).GetAwaiter().GetResult();
    }

    /// <summary>
    /// BEGIN IMMEDIATE takes the write lock at the start rather than at the first write. Any
    /// exception from work triggers a rollback and is rethrown, so the caller sees the original
    /// failure. A normal return commits, including a false result.
    /// </summary>
    private static T InTransaction<T>(DatastoreConnection connection, Func<T> work)
    {
        SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
        try
        {
            var result = work();
            SqliteCall.Execute(connection.Handle, "COMMIT;");
            return result;
        }
        catch
        {
            SqliteCall.Execute(connection.Handle, "ROLLBACK;");
            throw;
        }
    }
}
