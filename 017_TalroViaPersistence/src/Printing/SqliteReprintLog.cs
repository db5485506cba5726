/*
 * Appends reprint records to reprint_log and reads them back per document. Record inserts one row,
 * CountFor counts a document's rows, and CopiesOf lists them newest first, breaking ties at the
 * same time by the higher copy number. CountFor goes through the writer's Submit, the same path
 * Record uses, rather than Read. An absent business number is stored as SQL NULL, and CopiesOf
 * returns it as null.
 */
using TalroVia.Application.Printing;
using TalroVia.Core.Capabilities;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Printing;

/// <summary>
/// Who reprinted which document, in <c>reprint_log</c>. A record is never changed; the count is
/// read through the writer so it reflects every record already written.
/// </summary>
public sealed class SqliteReprintLog : IReprintLog
{
    private readonly DatastoreWriter writer;
    private readonly IClock clock;

    public SqliteReprintLog(DatastoreWriter writer, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        this.writer = writer;
        this.clock = clock;
    }

    /// <inheritdoc />
    public int CountFor(Guid documentUid) => writer.Submit(connection => CatalogRead.Count(connection,
        "SELECT count(*) FROM reprint_log WHERE document_uid = ?1;",
        statement => SecurityRowStamp.BindUid(statement, 1, documentUid))).GetAwaiter().GetResult();

    /// <inheritdoc />
    public void Record(ReprintRecord record)
    {
        // A record with no time set (the default DateTimeOffset) takes the clock's effective time.
        // Any other time is kept as given, and either one is stored as microseconds.
        var occurred = record.OccurredAt == default ? clock.Effective : record.OccurredAt;
        writer.Submit(connection =>
        {
            SecurityRowStamp.Execute(connection, """
                INSERT INTO reprint_log (uid, document_uid, business_number, actor_uid, copy_number, was_voided, beyond_limit, occurred_at_utc)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8);
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, record.Uid);
                    SecurityRowStamp.BindUid(statement, 2, record.DocumentUid);
                    if (record.BusinessNumber is null)
                    {
                        sqlite3_bind_null(statement, 3);
                    }
                    else
                    {
                        sqlite3_bind_text(statement, 3, record.BusinessNumber);
                    }

                    SecurityRowStamp.BindUid(statement, 4, record.ActorUid);
                    sqlite3_bind_int(statement, 5, record.CopyNumber);
                    // Both flags are stored as 1 or 0, and CopiesOf treats any nonzero value as
                    // true.
                    sqlite3_bind_int(statement, 6, record.WasVoided ? 1 : 0);
                    sqlite3_bind_int(statement, 7, record.BeyondLimit ? 1 : 0);
                    sqlite3_bind_int64(statement, 8, SecurityRowStamp.ToMicroseconds(occurred));
                });
            // Submit's result is unused. GetResult makes Record wait until the row is inserted and
            // rethrows if the insert fails.
            return 0;
        }).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public IReadOnlyList<ReprintRecord> CopiesOf(Guid documentUid) => writer.Read(connection => CatalogRead.Many(connection, """
        SELECT uid, document_uid, business_number, actor_uid, copy_number, was_voided, beyond_limit, occurred_at_utc
        FROM reprint_log WHERE document_uid = ?1 AND uid IS NOT NULL ORDER BY occurred_at_utc DESC, copy_number DESC;
        """,
        statement => SecurityRowStamp.BindUid(statement, 1, documentUid),
        statement => new ReprintRecord(
            CatalogRead.NullableUid(statement, 0) ?? Guid.Empty,
            CatalogRead.NullableUid(statement, 1) ?? Guid.Empty,
            sqlite3_column_type(statement, 2) == SQLITE_NULL ? null : sqlite3_column_text(statement, 2).utf8_to_string(),
            CatalogRead.NullableUid(statement, 3) ?? Guid.Empty,
            sqlite3_column_int(statement, 4),
            sqlite3_column_int(statement, 5) != 0,
            sqlite3_column_int(statement, 6) != 0,
            SecurityRowStamp.FromMicroseconds(sqlite3_column_int64(statement, 7)))));
}
