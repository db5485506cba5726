using TalroVia.Application.Printing;
using TalroVia.Persistence.Engine;
using SQLitePCL;
using System;

#if COMMERCIAL
namespace TalroVia.Persistence.Stores;

using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Time;

/// <summary>
/// SQLite-backed per-device remembered start position on partly used label sheets,
/// keyed by sheet stock code.
/// </summary>
[EditionFeature(Feature.SheetPrinting)]
public sealed class SqliteLabelSheetCursorStore : ILabelSheetCursorStore
{
    private readonly DatastoreWriter writer;
    private readonly SecurityRowStamp stamp;

    public SqliteLabelSheetCursorStore(
        DatastoreWriter writer,
        IClock clock,
        Func<TimeConfidence> confidence,
        int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    public int NextLabel(string stockCode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stockCode);
        int device = this.stamp.DeviceOrdinal;
        return this.writer.Read(connection =>
        {
            sqlite3_stmt statement = SqliteCall.PrepareForRead(
                connection.Handle,
                "SELECT next_label FROM label_sheet_cursor WHERE stock_code = ?1 AND device_ordinal = ?2;");
            try
            {
                raw.sqlite3_bind_text(statement, 1, stockCode);
                raw.sqlite3_bind_int(statement, 2, device);
                return SqliteCall.Step(statement, connection.Handle)
                    ? raw.sqlite3_column_int(statement, 0)
                    : 1;
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }
        });
    }

    public void Remember(string stockCode, int nextLabel)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stockCode);

        ArgumentOutOfRangeException.ThrowIfLessThan(nextLabel, 1);

        ArgumentOutOfRangeException.ThrowIfGreaterThan(nextLabel, 1000);
        DocumentTimestamps timestamps = this.stamp.Take();
        this.writer.Submit(connection => SecurityRowStamp.Execute(
            connection,
            """
            INSERT INTO label_sheet_cursor (
              stock_code, next_label,
              device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8)
            ON CONFLICT (stock_code, device_ordinal) DO UPDATE SET
              next_label = excluded.next_label,
              occurred_at_utc = excluded.occurred_at_utc,
              sys_clock_utc = excluded.sys_clock_utc, boot_session_id = excluded.boot_session_id,
              mono_ticks = excluded.mono_ticks, time_confidence = excluded.time_confidence;
            """,
            statement =>
            {
                raw.sqlite3_bind_text(statement, 1, stockCode);
                raw.sqlite3_bind_int(statement, 2, nextLabel);
                this.stamp.BindDeviceAndTime(statement, 3, timestamps);
            }))
            .GetAwaiter().GetResult();
    }
}
#endif
