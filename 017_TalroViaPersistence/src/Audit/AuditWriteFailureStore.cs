using TalroVia.Core.Auditing;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Audit;

/// <summary>Owns the small, separate file that holds records of <i>failed</i> audit writes. It
/// opens no connection of its own: every operation runs on the datastore's single connection, through the
/// datastore's serialized writer. This keeps the serialization invariant absolute — two connections, two pagers,
/// two writers, which is exactly what makes SQLite return SQLITE_BUSY the moment both want the file — and it
/// keeps a failure <i>recorded</i> and a failure <i>acknowledged</i> in order: the queue cannot be read before
/// every record submitted ahead of it has landed.</summary>
public sealed class AuditWriteFailureStore
{
    private readonly DatastoreWriter writer;

    /// <summary>Initializes a new instance of the <see cref="AuditWriteFailureStore"/> class.</summary>
    public AuditWriteFailureStore(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    /// <summary>Records a failed audit write on the connection the writer already owns. Best-effort by design: a
    /// failure that cannot even be <i>recorded</i> must be reported, and then left behind, because the process
    /// this runs on is often dying (process-wide or out-of-memory). No timeout bounds the submission — the work
    /// is a single small insert against local SQLite, and giving up on it would only lose the trail.</summary>
    /// <param name="failure">The audit event that could not be written as a normal audit row.</param>
    /// <param name="deviceOrdinal">The recording terminal's ordinal.</param>
    /// <param name="timestamps">The recording instant's stamps.</param>
    /// <returns><see langword="true"/> when the writer accepted the record; otherwise <see langword="false"/>.</returns>
    public bool TryRecord(AuditWriteFailure failure, int deviceOrdinal, DocumentTimestamps timestamps)
    {
        ArgumentNullException.ThrowIfNull(failure);

        try
        {
            // Blocks the calling thread until the serialized writer has run the insert. A fault in
            // submission or in the insert lands in the catch below, so this method never throws
            // past its null check.
            writer.Submit(connection => Insert(connection, failure, deviceOrdinal, timestamps)).GetAwaiter().GetResult();
            return true;
        }
#pragma warning disable CA1031 // Best-effort on purpose: see the summary.
        catch (Exception exception)
#pragma warning restore CA1031
        {
            // The report is the only trace left when the record itself cannot be stored, so it has
            // to happen before returning false.
            Faults.Report(exception, $"{nameof(AuditWriteFailureStore)}.{nameof(TryRecord)}");
            return false;
        }
    }

    /// <summary>Marks one recorded failure acknowledged — its administrator alert has been shown or escalated.
    /// The row is kept, never deleted: the record of the loss is the point. Idempotent: acknowledging an unknown
    /// or already-acknowledged row changes nothing and reports <see langword="false"/>.</summary>
    /// <param name="uid">The recorded failure's uid.</param>
    /// <param name="cancellationToken">Cancels the wait for the serialized writer; it does not undo the acknowledgment.</param>
    public Task<bool> AcknowledgeAsync(Guid uid, CancellationToken cancellationToken = default)
        => writer.Submit(connection =>
        {
            // The buffer lives on the stack, which is fine because the whole lambda runs to
            // completion on the writer before it returns.
            Span<byte> bytes = stackalloc byte[Uuid7Storage.ByteLength];
            Uuid7Storage.WriteBytes(uid, bytes);

            var statement = SqliteCall.PrepareForRead(connection.Handle, "UPDATE audit_write_failure SET acknowledged = 1 WHERE uid = ?1 AND acknowledged = 0;");
            try
            {
                sqlite3_bind_blob(statement, 1, bytes);
                SqliteCall.Step(statement, connection.Handle);
            }
            finally
            {
                sqlite3_finalize(statement);
            }

            // sqlite3_changes counts the rows changed by the most recent statement on this
            // connection. Nothing else can run on the connection between the step and this read,
            // because both are inside the same submitted work. The "acknowledged = 0" filter makes
            // a repeat call change zero rows and so report false.
            return sqlite3_changes(connection.Handle) == 1;
        }, cancellationToken);

    /// <summary>Reads the unacknowledged failures, oldest first, at most <paramref name="limit"/>. This is what the
    /// administrator alert surface reads back when the recording instant was offline: "raise an alert;
    /// <i>or</i> queue for at-next-online administrator notification" — and because the record is
    /// durable, the alert still happens.</summary>
    /// <param name="limit">The maximum number of failures to return.</param>
    /// <param name="cancellationToken">Cancels the wait for the serialized writer.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="limit"/> is zero or negative.</exception>
    public Task<IReadOnlyList<RecordedAuditWriteFailure>> ReadUnacknowledgedAsync(int limit, CancellationToken cancellationToken = default)
    {
        // The limit is checked here, on the caller's thread, so a bad value never reaches the
        // writer queue.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);

        return writer.Submit<IReadOnlyList<RecordedAuditWriteFailure>>(connection => Read(connection, limit), cancellationToken);
    }

    private static void Insert(
        DatastoreConnection connection,
        AuditWriteFailure failure,
        int deviceOrdinal,
        DocumentTimestamps timestamps)
    {
        // acknowledged is written as the literal 0, so every new record starts in the
        // unacknowledged queue that Read returns.
        const string Sql = """
            INSERT INTO audit_write_failure (
              uid, device_ordinal, category, action, entity_type, entity_uid, actor_uid,
              failure_kind, detail, attempts, acknowledged,
              occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, 0, ?11, ?12, ?13, ?14, ?15);
            """;
        var statement = SqliteCall.PrepareForRead(connection.Handle, Sql);
        try
        {
            sqlite3_bind_blob(statement, 1, ToStorage(failure.Uid));
            sqlite3_bind_int(statement, 2, deviceOrdinal);
            sqlite3_bind_int(statement, 3, (int)failure.Category);
            sqlite3_bind_int(statement, 4, (int)failure.Action);
            sqlite3_bind_int(statement, 5, (int)failure.EntityType);
            // A missing entity is stored as SQL NULL. Read tests the column type for NULL before
            // decoding, so the two sides must stay in step.
            if (failure.EntityUid is { } entityUid)
            {
                sqlite3_bind_blob(statement, 6, ToStorage(entityUid));
            }
            else
            {
                sqlite3_bind_null(statement, 6);
            }

            sqlite3_bind_blob(statement, 7, ToStorage(failure.ActorUid));
            sqlite3_bind_int(statement, 8, (int)failure.Kind);
            sqlite3_bind_text(statement, 9, failure.Detail);
            sqlite3_bind_int(statement, 10, failure.Attempts);
            // Times are stored as microseconds but taken from whole milliseconds, so anything
            // below a millisecond is dropped. For example, 1,700,000,000,123 ms is stored as
            // 1,700,000,000,123,000.
            sqlite3_bind_int64(statement, 11, timestamps.OccurredAtUtc.ToUnixTimeMilliseconds() * AuditWriter.MicrosecondsPerMillisecond);
            sqlite3_bind_int64(statement, 12, timestamps.SystemClockUtc.ToUnixTimeMilliseconds() * AuditWriter.MicrosecondsPerMillisecond);
            sqlite3_bind_blob(statement, 13, SessionBytes(timestamps.Monotonic.Session));
            // Despite the column name, mono_ticks holds microseconds. The cast truncates any
            // fraction, so 2.7 µs is stored as 2. Read multiplies by TicksPerMicrosecond (10) to
            // get back to TimeSpan ticks.
            sqlite3_bind_int64(statement, 14, (long)timestamps.Monotonic.Elapsed.TotalMicroseconds);
            sqlite3_bind_int(statement, 15, (int)timestamps.Confidence);
            SqliteCall.Step(statement, connection.Handle);
        }
        finally
        {
            sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Column ordinals 0–14 below follow the order of the SELECT list. Reordering the list means
    /// renumbering every sqlite3_column_* call.
    /// </summary>
    private static List<RecordedAuditWriteFailure> Read(DatastoreConnection connection, int limit)
    {
        var result = new List<RecordedAuditWriteFailure>();
        // SQL text is invariant culture by contract. The LIMIT is an ordinal owned by
        // this binary, never operator input, so interpolating it cannot change what the SQL means.
        var sql = FormattableString.Invariant($"""
            SELECT uid, device_ordinal, action, entity_type, entity_uid, actor_uid,
                   failure_kind, detail, attempts, acknowledged,
                   occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence
            FROM audit_write_failure
            WHERE acknowledged = 0
            ORDER BY occurred_at_utc
            LIMIT {limit};
            """);

        var statement = SqliteCall.PrepareForRead(connection.Handle, sql);
        try
        {
            // Step returns true for each row and false once the rows are exhausted, so the LIMIT
            // bounds the loop.
            while (SqliteCall.Step(statement, connection.Handle))
            {
                var failure = new AuditWriteFailure
                {
                    Uid = FromStorage(sqlite3_column_blob(statement, 0)),
                    Action = (AuditAction)sqlite3_column_int(statement, 2),
                    EntityType = (AuditEntityType)sqlite3_column_int(statement, 3),
                    EntityUid = sqlite3_column_type(statement, 4) is SQLITE_NULL
                        ? null
                        : FromStorage(sqlite3_column_blob(statement, 4)),
                    ActorUid = FromStorage(sqlite3_column_blob(statement, 5)),
                    Kind = (AuditWriteFailureKind)sqlite3_column_int(statement, 6),
                    Detail = sqlite3_column_text(statement, 7).utf8_to_string(),
                    Attempts = sqlite3_column_int(statement, 8),
                };
                // The last argument is always false here, because the WHERE clause selects only
                // rows with acknowledged = 0.
                result.Add(new RecordedAuditWriteFailure(
                    failure,
                    sqlite3_column_int(statement, 1),
                    new DocumentTimestamps(
                        FromMicroseconds(sqlite3_column_int64(statement, 10)),
                        FromMicroseconds(sqlite3_column_int64(statement, 11)),
                        new MonotonicReading(
                            BootSessionId.FromBytes(sqlite3_column_blob(statement, 12)),
                            TimeSpan.FromTicks(sqlite3_column_int64(statement, 13) * TimeSpan.TicksPerMicrosecond)),
                        (TimeConfidence)sqlite3_column_int(statement, 14)),
                    sqlite3_column_int(statement, 9) is 1));
            }
        }
        finally
        {
            sqlite3_finalize(statement);
        }

        return result;
    }

    /// <summary>
    /// This is the inverse of the write side. For example, 1,000,000 µs becomes 10,000,000 ticks,
    /// which is one second after the Unix epoch.
    /// </summary>
    private static DateTimeOffset FromMicroseconds(long microseconds)
        => DateTimeOffset.UnixEpoch.AddTicks(microseconds * TimeSpan.TicksPerMicrosecond);

    private static byte[] ToStorage(Guid id)
    {
        var bytes = new byte[Uuid7Storage.ByteLength];
        Uuid7Storage.WriteBytes(id, bytes);
        return bytes;
    }

    private static Guid FromStorage(ReadOnlySpan<byte> bytes)
        => Uuid7Storage.FromBytes(bytes);

    private static byte[] SessionBytes(BootSessionId session)
    {
        var bytes = new byte[BootSessionId.ByteLength];
        session.WriteBytes(bytes);
        return bytes;
    }
}
