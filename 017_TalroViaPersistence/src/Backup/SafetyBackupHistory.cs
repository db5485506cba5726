namespace TalroVia.Persistence.Backup;

using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

/// <summary>
/// One <c>backup_record</c> row per completed safety backup. Its uid conflict-ignores, so
/// recording the same backup twice leaves a single row.
/// </summary>
public static class SafetyBackupHistory
{
    /// <summary>
    /// Inserts one completed backup record from <paramref name="safety"/>.
    /// </summary>
    public static void Record(
        DatastoreConnection connection,
        SafetyBackupFacts safety,
        Guid? requestedByUid,
        int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(safety);
        SecurityRowStamp.Execute(connection, """
            INSERT INTO backup_record (uid, device_ordinal, started_at_utc, finished_at_utc, trigger_kind,
                artifact_path, artifact_bytes, outcome, detail, control_totals, schema_version, requested_by_uid)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12)
            ON CONFLICT(uid) DO NOTHING;
            """, statement =>
        {
            // The uid is also the conflict target, so a second Record for the same backup inserts
            // nothing and raises no error.
            SecurityRowStamp.BindUid(statement, 1, safety.Uid);
            SQLitePCL.raw.sqlite3_bind_int(statement, 2, deviceOrdinal);
            SQLitePCL.raw.sqlite3_bind_int64(statement, 3, safety.StartedAtUtc);
            // A backup that never finished stores NULL, not zero, so the column keeps "no finish"
            // apart from a real instant.
            if (safety.FinishedAtUtc is { } finished)
            {
                SQLitePCL.raw.sqlite3_bind_int64(statement, 4, finished);
            }
            else
            {
                SQLitePCL.raw.sqlite3_bind_null(statement, 4);
            }

            // Every row written here carries the same trigger kind, 3, and the same outcome, 2,
            // whatever the facts hold.
            SQLitePCL.raw.sqlite3_bind_int(statement, 5, 3);
            SQLitePCL.raw.sqlite3_bind_text(statement, 6, safety.ArtifactPath);
            SQLitePCL.raw.sqlite3_bind_int64(statement, 7, safety.ArtifactBytes);
            SQLitePCL.raw.sqlite3_bind_int(statement, 8, 2);
            SQLitePCL.raw.sqlite3_bind_text(statement, 9, safety.Detail);
            SQLitePCL.raw.sqlite3_bind_text(statement, 10, safety.ControlTotals);
            SQLitePCL.raw.sqlite3_bind_int64(statement, 11, safety.SchemaVersion);
            // With no requester the column gets an explicit NULL, so a value bound earlier cannot
            // carry into this row.
            if (requestedByUid is { } requester)
            {
                SecurityRowStamp.BindUid(statement, 12, requester);
            }
            else
            {
                SQLitePCL.raw.sqlite3_bind_null(statement, 12);
            }
        });
    }

    /// <summary>
    /// A backup copies its own <c>backup_record</c> row while that row is still running, so a
    /// store put back from it holds the backup unfinished. Each such row takes the finished values
    /// the store the restore displaced holds for it.
    /// </summary>
    public static void FinishFrom(DatastoreConnection connection, string displacedPath)
    {
        ArgumentNullException.ThrowIfNull(connection);
        SecurityRowStamp.Execute(connection, "ATTACH DATABASE ?1 AS displaced;",
            statement => SQLitePCL.raw.sqlite3_bind_text(statement, 1, displacedPath));
        try
        {
            SqliteCall.Execute(connection.Handle, """
                UPDATE backup_record SET (finished_at_utc, artifact_bytes, outcome, detail, control_totals, schema_version) =
                    (SELECT d.finished_at_utc, d.artifact_bytes, d.outcome, d.detail, d.control_totals, d.schema_version
                     FROM displaced.backup_record d WHERE d.uid = backup_record.uid)
                WHERE finished_at_utc IS NULL
                  AND uid IN (SELECT uid FROM displaced.backup_record WHERE finished_at_utc IS NOT NULL);
                """);
        }
        finally
        {
            SqliteCall.Execute(connection.Handle, "DETACH DATABASE displaced;");
        }
    }
}
