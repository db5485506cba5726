using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The terminal's remembered ceiling on honest wall-clock time, kept in the singleton
/// <c>time_high_water_mark</c> row (LIC-TIM-009).
/// </summary>
public sealed class SqliteHighWaterMarkStore : IHighWaterMarkStore
{
    private readonly DatastoreWriter _writer;
    private readonly int _deviceOrdinal;

    public SqliteHighWaterMarkStore(DatastoreWriter writer, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        _writer = writer;
        _deviceOrdinal = deviceOrdinal;
    }

    /// <summary>
    /// The method group binds to the static Read(DatastoreConnection) overload, so the instance and
    /// static readers share one query.
    /// </summary>
    public HighWaterMark Read() => _writer.Read(Read);

    /// <summary>
    /// Blocks the caller until the queued write has run, so a failed write surfaces here as an
    /// exception rather than being lost.
    /// </summary>
    public void Write(HighWaterMark mark)
        => _writer.Submit(connection => Write(connection, mark, _deviceOrdinal)).GetAwaiter().GetResult();

    /// <summary>
    /// Reads the remembered ceiling, or <see cref="HighWaterMark.None"/> when this terminal has
    /// not yet seen an honest instant — which is distinguishable from having seen one of zero.
    /// </summary>
    public static HighWaterMark Read(DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        using var statement = SqliteCall.PrepareForRead(
            connection.Handle,
            "SELECT instant_utc, boot_session_id, anchor_ticks FROM time_high_water_mark WHERE id = 0;");

        if (!SqliteCall.Step(statement, connection.Handle))
        {
            return HighWaterMark.None;
        }

        // The column holds microseconds; dividing by 1,000 gives milliseconds, so
        // 1,700,000,000,123,456 becomes 1,700,000,000,123 ms and sub-millisecond digits are
        // dropped.
        var instant = DateTimeOffset.FromUnixTimeMilliseconds(
            SQLitePCL.raw.sqlite3_column_int64(statement, 0) / 1_000);

        var session = BootSessionId.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 1));

        // Anchor ticks are stored in microseconds, so a stored anchor means the same elapsed
        // duration on any host.
        var elapsed = TimeSpan.FromTicks(SQLitePCL.raw.sqlite3_column_int64(statement, 2) * 10);

        return HighWaterMark.Establish(instant, new MonotonicReading(session, elapsed));
    }

    /// <summary>
    /// Persists the ceiling, overwriting the singleton row.
    ///
    /// <para>What this refuses, always, is an <em>unestablished</em> mark: a terminal that has
    /// never seen an honest instant has an absent row, not a zero row, and writing one would
    /// assert that it once had.</para>
    /// </summary>
    public static void Write(DatastoreConnection connection, HighWaterMark mark, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(connection);

        if (!mark.IsEstablished)
        {
            throw new ArgumentException(
                "An unestablished high-water mark is represented by the absence of its row and is "
                + "never written; writing it would assert that the terminal had once trusted the "
                + "epoch (LIC-TIM-002).",
                nameof(mark));
        }

        // ON CONFLICT rather than INSERT OR REPLACE: the row is deliberately never deleted
        // (TIM-GUARD-06), so the upsert must keep it present and not merely present again.
        using var statement = SqliteCall.PrepareForRead(
            connection.Handle,
            """
            INSERT INTO time_high_water_mark (id, instant_utc, boot_session_id, anchor_ticks, device_ordinal)
            VALUES (0, ?1, ?2, ?3, ?4)
            ON CONFLICT (id) DO UPDATE SET
              instant_utc = excluded.instant_utc,
              boot_session_id = excluded.boot_session_id,
              anchor_ticks = excluded.anchor_ticks,
              device_ordinal = excluded.device_ordinal;
            """);

        // Stored as microseconds from millisecond precision, so the last three digits are always
        // zero, e.g. 1,700,000,000,123 ms is stored as 1,700,000,000,123,000.
        SQLitePCL.raw.sqlite3_bind_int64(statement, 1, mark.Instant.ToUnixTimeMilliseconds() * 1_000L);

        // 128 bits travel as 16 bytes (domain guide §2.3).
        var sessionBytes = new byte[16];
        mark.Anchor.Session.WriteBytes(sessionBytes);
        SQLitePCL.raw.sqlite3_bind_blob(statement, 2, sessionBytes);

        // Integer division truncates, so 2,509 ticks are stored as 250 microseconds.
        SQLitePCL.raw.sqlite3_bind_int64(statement, 3, mark.Anchor.Elapsed.Ticks / 10);
        SQLitePCL.raw.sqlite3_bind_int(statement, 4, deviceOrdinal);

        // The step's result is ignored; an upsert returns no rows, and failures are left to
        // SqliteCall to report.
        SqliteCall.Step(statement, connection.Handle);
    }
}
