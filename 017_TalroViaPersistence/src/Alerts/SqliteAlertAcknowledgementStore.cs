using TalroVia.Application.Alerts;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Alerts;

/// <summary>
/// SQLite acknowledgement store. One row per acknowledged alert occurrence.
/// </summary>
[EditionFeature(Feature.BusinessAlerts)]
public sealed class SqliteAlertAcknowledgementStore : IAlertAcknowledgementStore
{
    private readonly DatastoreWriter writer;

    /// <summary>Initializes a new instance of the <see cref="SqliteAlertAcknowledgementStore"/> class.</summary>
    public SqliteAlertAcknowledgementStore(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);

        this.writer = writer;
    }

    /// <inheritdoc />
    public bool Acknowledge(
        string alertId,
        Guid subjectUid,
        DateOnly occurrence,
        Guid actorUid,
        int countSeen,
        DateTimeOffset atUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(alertId);
        ArgumentOutOfRangeException.ThrowIfNegative(countSeen);

        // Runs on the writer and blocks until done; returns true only when a new row was inserted.
        return writer.Submit(connection =>
        {
            // RETURNING 1 yields a row for a fresh insert, or for a repeat whose answer a later one
            // (a "show again") has since replaced: that row takes the new time, so it is the latest
            // again. A repeat of the latest answer steps to nothing and reports false.
            var statement = SqliteCall.PrepareForRead(
                connection.Handle,
                "INSERT INTO alert_acknowledgement\n" +
                "    (alert_id, subject_uid, occurrence, actor_uid, count_seen, acknowledged_at_utc)\n" +
                "VALUES (?1, ?2, ?3, ?4, ?5, ?6)\n" +
                "ON CONFLICT (alert_id, subject_uid, occurrence, actor_uid, count_seen) DO UPDATE\n" +
                "SET acknowledged_at_utc = excluded.acknowledged_at_utc\n" +
                "WHERE EXISTS (SELECT 1 FROM alert_acknowledgement later\n" +
                "    WHERE later.alert_id = excluded.alert_id AND later.subject_uid = excluded.subject_uid\n" +
                "      AND later.occurrence = excluded.occurrence AND later.actor_uid = excluded.actor_uid\n" +
                "      AND later.acknowledged_at_utc > alert_acknowledgement.acknowledged_at_utc)\n" +
                "RETURNING 1;");

            try
            {
                raw.sqlite3_bind_text(statement, 1, alertId);
                SecurityRowStamp.BindUid(statement, 2, subjectUid);
                // Occurrence is stored as a day number so ReadSince can compare it with fromDay as
                // an integer.
                raw.sqlite3_bind_int(statement, 3, occurrence.DayNumber);
                SecurityRowStamp.BindUid(statement, 4, actorUid);
                raw.sqlite3_bind_int(statement, 5, countSeen);
                // Stored as microseconds so ordering by acknowledged_at_utc in ReadSince follows
                // time order.
                raw.sqlite3_bind_int64(statement, 6, SecurityRowStamp.ToMicroseconds(atUtc));

                return SqliteCall.Step(statement, connection.Handle);
            }
            finally
            {
                // Finalised in finally so a failed bind or step does not leak the statement.
                raw.sqlite3_finalize(statement);
            }
        }).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public IReadOnlyDictionary<(string AlertId, Guid SubjectUid), (Guid ActorUid, DateTimeOffset AtUtc, int CountSeen)> ReadSince(
        DateOnly fromDay,
        Guid actorUid)
    {
        return writer.Read(connection =>
        {
            // Rows whose alert_id this build no longer declares are ignored.
            var acknowledged = new Dictionary<(string AlertId, Guid SubjectUid), (Guid ActorUid, DateTimeOffset AtUtc, int CountSeen)>();

            var statement = SqliteCall.PrepareForRead(
                connection.Handle,
                "SELECT alert_id, subject_uid, actor_uid, acknowledged_at_utc, count_seen\n" +
                "FROM alert_acknowledgement\n" +
                "WHERE occurrence >= ?1 AND actor_uid = ?2\n" +
                "ORDER BY acknowledged_at_utc, count_seen;");

            try
            {
                raw.sqlite3_bind_int(statement, 1, fromDay.DayNumber);
                SecurityRowStamp.BindUid(statement, 2, actorUid);

                while (SqliteCall.Step(statement, connection.Handle))
                {
                    var alertId = raw.sqlite3_column_text(statement, 0).utf8_to_string();

                    // Skipped before decoding the rest so unknown alerts never reach the result.
                    if (!AlertCatalog.IsDeclared(alertId))
                    {
                        continue;
                    }

                    var subjectUid = Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1));

                    // ORDER BY acknowledged_at_utc means the row that survives the
                    // dictionary key is the latest acknowledgement of that occurrence.
                    acknowledged[(alertId, subjectUid)] = (
                        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 2)),
                        SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 3)),
                        raw.sqlite3_column_int(statement, 4));
                }
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }

            return acknowledged;
        });
    }
}
