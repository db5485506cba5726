using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.StaffPay;

/// <summary>
/// The storage convention for the staff-pay ledgers.
/// A surface reads and writes through these, never through positional assumptions.
/// </summary>
/// <remarks>
/// <b>Two clocks, carried beside each other.</b> <see cref="StaffPayRowStamp"/> takes <c>Effective</c> and
/// <c>SystemUtc</c> from the clock, together with the business day, the time confidence and the device ordinal.
/// </remarks>
[EditionFeature(Feature.StaffPayLedger)]
public readonly record struct StaffPayRowStamp(
    long OccurredAtUtc, int BusinessDay, long SysClockUtc, int Confidence, int DeviceOrdinal)
{
    /// <summary>
    /// The confidence and calendar are read through delegates at stamp time, so each row gets the
    /// values current when it is written.
    /// </summary>
    public static StaffPayRowStamp Take(IClock clock, Func<TimeConfidence> confidence,
                                        Func<Core.Time.BusinessDayCalendar> calendar, int deviceOrdinal)
    {
        // Effective is read once, so the stored instant and its business day come from the same
        // reading and cannot straddle a day boundary.
        DateTimeOffset effective = clock.Effective;
        return new StaffPayRowStamp(
            effective.ToUnixTimeSeconds(),
            calendar().DayOf(effective).DayNumber,
            clock.SystemUtc.ToUnixTimeSeconds(),
            (int)confidence(),
            deviceOrdinal);
    }

    /// <summary>Binds onto five consecutive parameter markers — the storage form, not a shared interface.</summary>
    public void Bind(sqlite3_stmt statement, int firstIndex)
    {
        // Parameter order is the storage form: occurred-at, business day, system time, confidence,
        // device ordinal, taking markers firstIndex through firstIndex + 4. The statement's column
        // list must match this order.
        raw.sqlite3_bind_int64(statement, firstIndex, OccurredAtUtc);
        raw.sqlite3_bind_int(statement, firstIndex + 1, BusinessDay);
        raw.sqlite3_bind_int64(statement, firstIndex + 2, SysClockUtc);
        raw.sqlite3_bind_int(statement, firstIndex + 3, Confidence);
        raw.sqlite3_bind_int(statement, firstIndex + 4, DeviceOrdinal);
    }
}

/// <summary>Shared row codec, kept in one place so every staff-pay store reads a uid the same way.</summary>
[EditionFeature(Feature.StaffPayLedger)]
internal static class StaffPayColumns
{
    public static Guid Uid(sqlite3_stmt statement, int index)
        => Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, index));

    public static string Text(sqlite3_stmt statement, int index)
        => raw.sqlite3_column_text(statement, index).utf8_to_string() ?? string.Empty;

    public static DateOnly Day(sqlite3_stmt statement, int index)
    {
        // A NULL column reads as 0, which maps to DateOnly.MinValue.
        int dayNumber = raw.sqlite3_column_int(statement, index);
        return DateOnly.FromDayNumber(dayNumber);
    }

    public static DateTimeOffset Instant(sqlite3_stmt statement, int index)
        => DateTimeOffset.FromUnixTimeSeconds(raw.sqlite3_column_int64(statement, index));

    public static void BindDay(sqlite3_stmt statement, int index, DateOnly day)
        => raw.sqlite3_bind_int(statement, index, day.DayNumber);

    public static void BindRequestKey(sqlite3_stmt statement, int index, Guid key)
    {
        // An empty key is stored as SQL NULL rather than as a uid, so rows without a request key
        // hold no value in that column.
        if (key == Guid.Empty) raw.sqlite3_bind_null(statement, index);
        else SecurityRowStamp.BindUid(statement, index, key);
    }

    public static void BindNullableInt(sqlite3_stmt statement, int index, long? value)
    {
        if (value is null) raw.sqlite3_bind_null(statement, index);
        else raw.sqlite3_bind_int64(statement, index, value.Value);
    }
}
