/*
 * Records each backup run as a backup_record row and reads runs back. Save upserts through the
 * shared DatastoreWriter and waits for it to finish. Recent and LastVerified read through the same
 * writer and turn each row into a BackupRecord with Read. Read depends on the order of the Columns
 * list, which fixes the column index of each field.
 */
using System;
using System.Collections.Generic;
using TalroVia.Application.Backup;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Where the workstation's own backups are recorded.
/// </summary>
[EditionFeature(Feature.CompanyCopyBackupRestore)]
public sealed class SqliteBackupHistoryStore : IBackupHistoryStore
{
    private readonly int _deviceOrdinal;
    private readonly DatastoreWriter _writer;

    public SqliteBackupHistoryStore(DatastoreWriter writer, int deviceOrdinal)
    {
        _deviceOrdinal = deviceOrdinal;
        _writer = writer ?? throw new ArgumentNullException(nameof(writer));
    }

    public void Save(BackupRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        // Save blocks on the submitted write with GetAwaiter().GetResult(), so the row has been
        // written, or the error raised, before Save returns.
        _writer.Submit(connection =>
        {
            // Saving the same uid again, for example once when a run starts and once when it
            // finishes, changes only the six columns in the UPDATE list. The first save's
            // device_ordinal, started_at_utc, trigger_kind, artifact_path and requested_by_uid
            // stay as they were.
            SecurityRowStamp.Execute(connection,
                """
                INSERT INTO backup_record
                    (uid, device_ordinal, started_at_utc, finished_at_utc, trigger_kind,
                     artifact_path, artifact_bytes, outcome, detail, control_totals,
                     schema_version, requested_by_uid)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12)
                ON CONFLICT(uid) DO UPDATE SET
                    finished_at_utc = excluded.finished_at_utc,
                    artifact_bytes  = excluded.artifact_bytes,
                    outcome         = excluded.outcome,
                    detail          = excluded.detail,
                    control_totals  = excluded.control_totals,
                    schema_version  = excluded.schema_version;
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, record.Uid);
                    SQLitePCL.raw.sqlite3_bind_int(statement, 2, _deviceOrdinal);
                    SQLitePCL.raw.sqlite3_bind_int64(statement, 3, record.StartedAtUtc);
                    // A run with no finish time is stored as SQL NULL, and Read turns that NULL
                    // back into a null FinishedAtUtc.
                    if (record.FinishedAtUtc is { } finished)
                        SQLitePCL.raw.sqlite3_bind_int64(statement, 4, finished);
                    else
                        SQLitePCL.raw.sqlite3_bind_null(statement, 4);
                    // Trigger and outcome are stored as the integer values of their enums, and
                    // Read casts them back. Renumbering either enum would change the meaning of
                    // rows already stored.
                    SQLitePCL.raw.sqlite3_bind_int(statement, 5, (int)record.Trigger);
                    SQLitePCL.raw.sqlite3_bind_text(statement, 6, record.ArtifactPath);
                    SQLitePCL.raw.sqlite3_bind_int64(statement, 7, record.ArtifactBytes);
                    SQLitePCL.raw.sqlite3_bind_int(statement, 8, (int)record.Outcome);
                    SQLitePCL.raw.sqlite3_bind_text(statement, 9, record.Detail);
                    SQLitePCL.raw.sqlite3_bind_text(statement, 10, record.ControlTotals);
                    SQLitePCL.raw.sqlite3_bind_int64(statement, 11, record.SchemaVersion);
                    if (record.RequestedByUid is { } requested)
                        SecurityRowStamp.BindUid(statement, 12, requested);
                    else
                        SQLitePCL.raw.sqlite3_bind_null(statement, 12);
                });
        }).GetAwaiter().GetResult();
    }

    public IReadOnlyList<BackupRecord> Recent(int limit)
    {
        // A limit of 0 or below becomes 1, so at least one row can come back. Rows with the same
        // started_at_utc are ordered by rowid, so the row inserted later comes first.
        return _writer.Read(connection =>
            CatalogRead.Many(connection,
                $"SELECT {Columns} FROM backup_record ORDER BY started_at_utc DESC, rowid DESC LIMIT ?1;",
                statement => SQLitePCL.raw.sqlite3_bind_int(statement, 1, Math.Max(1, limit)),
                Read));
    }

    /// <summary>
    /// Only rows whose outcome is Verified count here; Failed and VerificationFailed runs are
    /// skipped. Returns null when no row is Verified.
    /// </summary>
    public BackupRecord? LastVerified()
    {
        return _writer.Read(connection =>
            CatalogRead.One(connection,
                $"SELECT {Columns} FROM backup_record WHERE outcome = ?1 ORDER BY started_at_utc DESC, rowid DESC LIMIT 1;",
                statement => SQLitePCL.raw.sqlite3_bind_int(statement, 1, (int)BackupOutcome.Verified),
                Read));
    }

    /// <summary>
    /// Read fetches fields by position in this list. For example, index 7 must stay outcome and
    /// index 10 must stay schema_version.
    /// </summary>
    private const string Columns =
        "uid, device_ordinal, started_at_utc, finished_at_utc, trigger_kind, artifact_path, artifact_bytes, " +
        "outcome, detail, control_totals, schema_version, requested_by_uid";

    private static BackupRecord Read(SQLitePCL.sqlite3_stmt statement)
    {
        // Column 1, device_ordinal, is selected but not read, because BackupRecord is built
        // without it.
        var uid = Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0));
        var startedAtUtc = SQLitePCL.raw.sqlite3_column_int64(statement, 2);
        long? finishedAtUtc = SQLitePCL.raw.sqlite3_column_type(statement, 3) == SQLitePCL.raw.SQLITE_NULL
            ? null : SQLitePCL.raw.sqlite3_column_int64(statement, 3);
        var trigger = (BackupTrigger)SQLitePCL.raw.sqlite3_column_int(statement, 4);
        var artifactPath = SQLitePCL.raw.sqlite3_column_text(statement, 5).utf8_to_string();
        var artifactBytes = SQLitePCL.raw.sqlite3_column_int64(statement, 6);
        var outcome = (BackupOutcome)SQLitePCL.raw.sqlite3_column_int(statement, 7);
        var detail = SQLitePCL.raw.sqlite3_column_text(statement, 8).utf8_to_string();
        var controlTotals = SQLitePCL.raw.sqlite3_column_text(statement, 9).utf8_to_string();
        var schemaVersion = SQLitePCL.raw.sqlite3_column_int64(statement, 10);
        // A NULL requested_by_uid reads back as a null Guid, matching the NULL that Save binds
        // when RequestedByUid is absent.
        Guid? requested = SQLitePCL.raw.sqlite3_column_type(statement, 11) == SQLitePCL.raw.SQLITE_NULL
            ? null : Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 11));

        return new BackupRecord(uid, startedAtUtc, finishedAtUtc, trigger, artifactPath,
            artifactBytes, outcome, detail, controlTotals, schemaVersion, requested);
    }
}
