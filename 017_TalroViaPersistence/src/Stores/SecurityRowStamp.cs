using System.Runtime.CompilerServices;
using TalroVia.Core;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Security;
using TalroVia.Persistence.Engine;
using SQLitePCL;
using static SQLitePCL.raw;
namespace TalroVia.Persistence.Stores;

/// <summary>
/// Stamps stored rows with the device ordinal and the timestamps read from
/// one clock, and holds the small binding and reading helpers the stores
/// share.
/// </summary>
public sealed class SecurityRowStamp
{
    private readonly IClock clock;
    private readonly Func<TimeConfidence> confidence;

    internal SecurityRowStamp(IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);

        this.clock = clock;
        this.confidence = confidence;
        DeviceOrdinal = deviceOrdinal;
    }

    /// <summary>
    /// The ordinal this stamp's rows carry in their <c>device_ord</c>
    /// columns.
    /// </summary>
    internal int DeviceOrdinal { get; }

    /// <summary>
    /// The instant every document this stamp dates is dated with, for a
    /// caller rendering its output before reading that output back - a
    /// receipt quoting the sale it prints must quote the same instant the
    /// sale itself was stored under, which only the one clock this stamp
    /// reads can promise.
    /// </summary>
    internal DateTimeOffset EffectiveUtc => clock.Effective;

    /// <summary>
    /// The document timestamps a stored row is stamped with.
    /// </summary>
    internal DocumentTimestamps Take() => new(
        clock.Effective,
        clock.SystemUtc,
        clock.Monotonic,
        confidence());

    /// <summary>
    /// This binds six consecutive parameters starting at firstIndex: device, occurred, system
    /// clock, session, elapsed, confidence. The SQL must place its parameters in that order.
    /// </summary>
    internal void BindDeviceAndTime(
        sqlite3_stmt statement,
        int firstIndex,
        DocumentTimestamps timestamps)
    {
        sqlite3_bind_int(statement, firstIndex, DeviceOrdinal);
        sqlite3_bind_int64(statement, firstIndex + 1, ToMicroseconds(timestamps.OccurredAtUtc));
        sqlite3_bind_int64(statement, firstIndex + 2, ToMicroseconds(timestamps.SystemClockUtc));
        var sessionBytes = new byte[16];
        timestamps.Monotonic.Session.WriteBytes(sessionBytes);
        sqlite3_bind_blob(statement, firstIndex + 3, sessionBytes);
        // Ticks are 100 ns, so dividing by 10 gives microseconds. For example, 25 ticks becomes 2
        // µs, truncated.
        sqlite3_bind_int64(statement, firstIndex + 4, timestamps.Monotonic.Elapsed.Ticks / 10L);
        sqlite3_bind_int(statement, firstIndex + 5, (int)timestamps.Confidence);
    }

    /// <summary>
    /// Binds device/time and also <c>business_day_utc</c> - the one extra
    /// UTC-microsecond column every sales-register document freezes at
    /// creation, since <c>local_year</c>/<c>local_month</c>/<c>local_day</c>
    /// alone cannot rebuild a comparable day range.
    /// </summary>
    internal void BindDeviceAndTime(
        sqlite3_stmt statement,
        int firstIndex,
        DocumentTimestamps timestamps,
        DateTimeOffset businessInstant)
    {
        BindDeviceAndTime(statement, firstIndex, timestamps);
        // The business instant follows the six bound by the other overload, at firstIndex + 6.
        sqlite3_bind_int64(statement, firstIndex + 6, ToMicroseconds(businessInstant));
    }

    internal static void BindUid(sqlite3_stmt statement, int index, Guid uid)
    {
        var bytes = new byte[16];
        Uuid7Storage.WriteBytes(uid, bytes);
        sqlite3_bind_blob(statement, index, bytes);
    }

    internal static void BindNullableInstant(sqlite3_stmt statement, int index, DateTimeOffset? instant)
    {
        if (instant is null)
        {
            sqlite3_bind_null(statement, index);
            return;
        }

        sqlite3_bind_int64(statement, index, ToMicroseconds(instant.Value));
    }

    internal static DateTimeOffset? ReadNullableInstant(sqlite3_stmt statement, int index) =>
        sqlite3_column_type(statement, index) == SQLITE_NULL
            ? null
            : FromMicroseconds(sqlite3_column_int64(statement, index));

    internal static int? ReadNullableInt(sqlite3_stmt statement, int index) =>
        sqlite3_column_type(statement, index) == SQLITE_NULL
            ? null
            : sqlite3_column_int(statement, index);

    internal static void Execute(
        DatastoreConnection connection,
        string sql,
        Action<sqlite3_stmt> bind)
    {
        // The stamp is finalized in the finally block even when binding or stepping throws, so no
        // prepared statement outlives the call.
        sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, sql);
        try
        {
            bind(statement);
            SqliteCall.Step(statement, connection.Handle);
        }
        finally
        {
            sqlite3_finalize(statement);
        }
    }

    /// <returns>
    /// Microseconds since the Unix epoch. Truncates rather than rounding - a
    /// stored instant is never meant to read later than it was stamped.
    /// </returns>
    internal static long ToMicroseconds(DateTimeOffset instant) =>
        instant.ToUnixTimeMilliseconds() * 1000L;

    /// <summary>
    /// Integer division truncates. Negative values (before 1970) move toward zero, not toward the
    /// earlier millisecond.
    /// </summary>
    internal static DateTimeOffset FromMicroseconds(long microseconds) =>
        DateTimeOffset.FromUnixTimeMilliseconds(microseconds / 1000L);
}
