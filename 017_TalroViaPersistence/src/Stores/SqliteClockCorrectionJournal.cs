/*
 * Appends and reads clock-correction entries on a single DatastoreConnection supplied by the
 * caller. Append first computes the next per-device sequence with its own query, then binds every
 * entry field into one INSERT and returns a record carrying that sequence. ReadMostRecent and
 * ReadRange both go through Query, which rebuilds each entry column by column. Instants are kept
 * as Unix microseconds derived from milliseconds, and monotonic elapsed time as microseconds
 * derived from ticks. A high-water mark occupies three adjacent columns.
 */
namespace TalroVia.Persistence.Stores;

using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using SQLitePCL;

/// <summary>
/// The clock-correction journal on one connection: the <c>clock_correction</c> table, one row per
/// entry, each device's rows numbered by a <c>seq</c> the journal gives them. It runs inside the
/// caller's transaction and opens none of its own.
/// </summary>
public sealed class SqliteClockCorrectionJournal : IClockCorrectionJournal
{
    /// <summary>
    /// Query reads these by zero-based position and Append binds them at position plus one. So seq
    /// is ?1 and column 0, the before mark fills ?4 to ?6 and columns 3 to 5, and the audit uid is
    /// ?18 and column 17.
    /// </summary>
    private const string Columns =
        "seq, device_ordinal, kind, before_instant_utc, before_session_id, before_ticks, after_instant_utc, "
        + "after_session_id, after_ticks, observed_utc, source, outcome, occurred_at_utc, sys_clock_utc, "
        + "boot_session_id, mono_ticks, time_confidence, authorising_audit_uid";

    /// <summary>
    /// The caller's connection is kept as is; the journal has no dispose of its own.
    /// </summary>
    private readonly DatastoreConnection connection;

    /// <summary>The journal on <paramref name="connection"/>.</summary>
    public SqliteClockCorrectionJournal(DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        this.connection = connection;
    }

    /// <inheritdoc />
    public ClockCorrectionRecord Append(ClockCorrectionEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The next seq is one more than this device's highest, so a device with no rows starts at
        // 1. The ordinal is an int formatted invariantly into the SQL rather than bound, and ?? 1L
        // covers ScalarInteger giving null.
        var sequence = (SqliteCall.ScalarInteger(
            connection.Handle,
            FormattableString.Invariant(
                $"SELECT COALESCE(max(seq), 0) + 1 FROM clock_correction WHERE device_ordinal = {entry.DeviceOrdinal};")) ?? 1L);
        using var statement = SqliteCall.PrepareForRead(
            connection.Handle,
            "INSERT INTO clock_correction (" + Columns + ") VALUES "
            + "(?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18);");
        raw.sqlite3_bind_int64(statement, 1, sequence);
        raw.sqlite3_bind_int(statement, 2, entry.DeviceOrdinal);
        raw.sqlite3_bind_int(statement, 3, (int)entry.Kind);
        // Each mark takes three slots: the before mark uses ?4 to ?6 and the after mark ?7 to ?9.
        BindMark(statement, 4, entry.MarkBefore);
        BindMark(statement, 7, entry.MarkAfter);
        // A missing observed instant is stored as NULL, and Query reads it back as null.
        if (entry.ObservedUtc is { } observed)
        {
            raw.sqlite3_bind_int64(statement, 10, Micros(observed));
        }
        else
        {
            raw.sqlite3_bind_null(statement, 10);
        }

        BindNullableInt(statement, 11, entry.Source is { } source ? (int)source : null);
        BindNullableInt(statement, 12, entry.Outcome is { } outcome ? (int)outcome : null);
        raw.sqlite3_bind_int64(statement, 13, Micros(entry.Evidence.OccurredAtUtc));
        raw.sqlite3_bind_int64(statement, 14, Micros(entry.Evidence.SystemClockUtc));
        raw.sqlite3_bind_blob(statement, 15, SessionBytes(entry.Evidence.Monotonic.Session));
        // A tick is 100 ns, so dividing by 10 gives microseconds and drops the remainder. For
        // example, 15 ticks are stored as 1 and read back as 10 ticks.
        raw.sqlite3_bind_int64(statement, 16, entry.Evidence.Monotonic.Elapsed.Ticks / 10);
        raw.sqlite3_bind_int(statement, 17, (int)entry.Evidence.Confidence);
        if (entry.AuthorisingAuditUid is { } audit)
        {
            // The audit uid is written as 16 bytes through Uuid7Storage and read back with
            // Uuid7Storage.FromBytes.
            var bytes = new byte[16];
            Uuid7Storage.WriteBytes(audit, bytes);
            raw.sqlite3_bind_blob(statement, 18, bytes);
        }
        else
        {
            raw.sqlite3_bind_null(statement, 18);
        }

        // Nothing here begins or commits a transaction; the insert joins whatever the caller has
        // open on this connection.
        SqliteCall.Step(statement, connection.Handle);
        return new ClockCorrectionRecord(sequence, entry);
    }

    /// <inheritdoc />
    public IReadOnlyList<ClockCorrectionRecord> ReadMostRecent(int deviceOrdinal, int maximumEntries) =>
        maximumEntries <= 0
            ? []
            : Query(
                "SELECT " + Columns + " FROM clock_correction WHERE device_ordinal = ?1 ORDER BY seq DESC LIMIT ?2;",
                statement =>
                {
                    // Results come newest first because of seq DESC. The guard above has already
                    // returned an empty list for a maximum of zero or less, so LIMIT never
                    // receives one.
                    raw.sqlite3_bind_int(statement, 1, deviceOrdinal);
                    raw.sqlite3_bind_int(statement, 2, maximumEntries);
                });

    /// <inheritdoc />
    public IReadOnlyList<ClockCorrectionRecord> ReadRange(int deviceOrdinal, long firstSequence, long lastSequence) =>
        Query(
            "SELECT " + Columns + " FROM clock_correction WHERE device_ordinal = ?1 AND seq BETWEEN ?2 AND ?3 ORDER BY seq;",
            statement =>
            {
                // BETWEEN is inclusive at both ends, and results come oldest first. A first
                // sequence above the last returns no rows.
                raw.sqlite3_bind_int(statement, 1, deviceOrdinal);
                raw.sqlite3_bind_int64(statement, 2, firstSequence);
                raw.sqlite3_bind_int64(statement, 3, lastSequence);
            });

    /// <summary>
    /// The caller's bind fills the parameters. Each row then becomes a record whose seq comes from
    /// column 0 and whose entry is rebuilt through ClockCorrectionEntry.Restore.
    /// </summary>
    private List<ClockCorrectionRecord> Query(string sql, Action<sqlite3_stmt> bind)
    {
        var records = new List<ClockCorrectionRecord>();
        using var statement = SqliteCall.PrepareForRead(connection.Handle, sql);
        bind(statement);
        while (SqliteCall.Step(statement, connection.Handle))
        {
            // Columns 12 to 16 hold the time evidence of the write itself, read back with the same
            // micro and tick scaling Append uses.
            var evidence = new DocumentTimestamps(
                FromMicros(raw.sqlite3_column_int64(statement, 12)),
                FromMicros(raw.sqlite3_column_int64(statement, 13)),
                new MonotonicReading(
                    BootSessionId.FromBytes(raw.sqlite3_column_blob(statement, 14)),
                    TimeSpan.FromTicks(raw.sqlite3_column_int64(statement, 15) * 10)),
                (TimeConfidence)raw.sqlite3_column_int(statement, 16));
            // Optional columns are checked for NULL first, because sqlite3_column_int64 and
            // sqlite3_column_int read a NULL as 0.
            var entry = ClockCorrectionEntry.Restore(
                raw.sqlite3_column_int(statement, 1),
                (ClockCorrectionEntryKind)raw.sqlite3_column_int(statement, 2),
                ReadMark(statement, 3),
                ReadMark(statement, 6),
                IsNull(statement, 9) ? null : FromMicros(raw.sqlite3_column_int64(statement, 9)),
                IsNull(statement, 10) ? null : (TrustedTimeSource)raw.sqlite3_column_int(statement, 10),
                IsNull(statement, 11) ? null : (AdvanceOutcome)raw.sqlite3_column_int(statement, 11),
                evidence,
                IsNull(statement, 17) ? null : Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 17)));
            records.Add(new ClockCorrectionRecord(raw.sqlite3_column_int64(statement, 0), entry));
        }

        return records;
    }

    /// <summary>An unestablished mark is stored as three NULLs.</summary>
    private static void BindMark(sqlite3_stmt statement, int first, HighWaterMark mark)
    {
        // When reading, only the first of the three columns is checked for NULL, so all three must
        // be written as NULL together.
        if (!mark.IsEstablished)
        {
            raw.sqlite3_bind_null(statement, first);
            raw.sqlite3_bind_null(statement, first + 1);
            raw.sqlite3_bind_null(statement, first + 2);
            return;
        }

        raw.sqlite3_bind_int64(statement, first, Micros(mark.Instant));
        raw.sqlite3_bind_blob(statement, first + 1, SessionBytes(mark.Anchor.Session));
        raw.sqlite3_bind_int64(statement, first + 2, mark.Anchor.Elapsed.Ticks / 10);
    }

    /// <summary>
    /// Inverse of BindMark. A NULL instant column gives HighWaterMark.None, and the other two
    /// columns are then not read.
    /// </summary>
    private static HighWaterMark ReadMark(sqlite3_stmt statement, int first) =>
        IsNull(statement, first)
            ? HighWaterMark.None
            : HighWaterMark.Establish(
                FromMicros(raw.sqlite3_column_int64(statement, first)),
                new MonotonicReading(
                    BootSessionId.FromBytes(raw.sqlite3_column_blob(statement, first + 1)),
                    TimeSpan.FromTicks(raw.sqlite3_column_int64(statement, first + 2) * 10)));

    private static void BindNullableInt(sqlite3_stmt statement, int index, int? value)
    {
        if (value is { } number)
        {
            raw.sqlite3_bind_int(statement, index, number);
            return;
        }

        raw.sqlite3_bind_null(statement, index);
    }

    private static bool IsNull(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL;

    private static byte[] SessionBytes(BootSessionId session)
    {
        var bytes = new byte[16];
        session.WriteBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// Unix milliseconds times 1000, so the stored number is always a multiple of 1000 and anything
    /// finer than a millisecond is lost. FromMicros divides by 1000 to undo it; for example, 1700
    /// stored reads back as 1 ms.
    /// </summary>
    private static long Micros(DateTimeOffset instant) => instant.ToUnixTimeMilliseconds() * 1000L;

    private static DateTimeOffset FromMicros(long micros) => DateTimeOffset.FromUnixTimeMilliseconds(micros / 1000L);
}
