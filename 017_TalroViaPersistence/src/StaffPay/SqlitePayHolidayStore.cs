/*
 * Keeps a branch's paid holidays in SQLite as append-only rows. Adding inserts into pay_holiday,
 * and removing inserts a matching row into pay_holiday_removal. Reads join the two, so each
 * holiday carries its removal instant or null. Each write takes a row stamp and draws a new uid
 * first, then queues its work on the DatastoreWriter and blocks until that work finishes. All
 * reads share one SELECT and one row mapper, so their column order must stay in step.
 */
using TalroVia.Application.StaffPay;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.StaffPay;

/// <summary>
/// The days the shop closed and pays for, in <c>pay_holiday</c>. A holiday is never edited: a
/// removal is its own row in <c>pay_holiday_removal</c>, one per holiday.
/// </summary>
[EditionFeature(Feature.StaffAttendance)]
public sealed class SqlitePayHolidayStore : IPayHolidayStore
{
    /// <summary>
    /// The seventh column is a scalar subquery: null while the holiday stands, else the removal's
    /// instant. List adds a NOT EXISTS filter after this text, and Remove adds a uid filter.
    /// </summary>
    private const string SelectHoliday = """
        SELECT h.uid, coalesce(h.name, ''), h.first_day, h.last_day, h.added_by_uid, h.occurred_at_utc,
               (SELECT r.occurred_at_utc FROM pay_holiday_removal r WHERE r.holiday_uid = h.uid)
        FROM pay_holiday h
        """;

    private readonly DatastoreWriter writer;
    private readonly IIdGenerator ids;
    private readonly IClock clock;
    /// <summary>
    /// The time confidence and the calendar are kept as delegates and handed to
    /// StaffPayRowStamp.Take on each write, rather than being read once here.
    /// </summary>
    private readonly Func<TimeConfidence> confidence;
    private readonly Func<BusinessDayCalendar> calendar;
    /// <summary>
    /// Not checked. It is written on every added holiday and every removal row.
    /// </summary>
    private readonly Guid branchUid;
    private readonly int deviceOrdinal;

    public SqlitePayHolidayStore(DatastoreWriter writer, IIdGenerator ids, IClock clock, Func<TimeConfidence> confidence,
        Func<BusinessDayCalendar> calendar, Guid branchUid, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        ArgumentNullException.ThrowIfNull(calendar);
        this.writer = writer;
        this.ids = ids;
        this.clock = clock;
        this.confidence = confidence;
        this.calendar = calendar;
        this.branchUid = branchUid;
        this.deviceOrdinal = deviceOrdinal;
    }

    /// <summary>The holidays by first day; the removed ones only when <paramref name="includeRemoved"/>.</summary>
    public IReadOnlyList<PayHolidayRecord> List(bool includeRemoved) =>
        writer.Read(connection => CatalogRead.Many(
            connection,
            SelectHoliday + (includeRemoved
                ? string.Empty
                : " WHERE NOT EXISTS (SELECT 1 FROM pay_holiday_removal r WHERE r.holiday_uid = h.uid)")
                + " ORDER BY h.first_day, h.uid;",
            ReadHoliday));

    /// <summary>Adds the holiday; the same request key again returns the holiday it added.</summary>
    public HolidayWriteResult Add(HolidayWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        // The stamp and the uid are taken before Submit, outside the queued work. A replayed
        // request still draws a uid and then leaves it unused.
        var stamp = StaffPayRowStamp.Take(clock, confidence, calendar, deviceOrdinal);
        var uid = ids.NewId();
        return writer.Submit(connection =>
        {
            // An empty request key skips the replay lookup, so every such call inserts a new
            // holiday. A matching key returns the earlier uid without comparing the new name or
            // days.
            if (write.RequestKey != Guid.Empty && CatalogRead.One(connection,
                    "SELECT uid FROM pay_holiday WHERE request_key = ?1;",
                    statement => SecurityRowStamp.BindUid(statement, 1, write.RequestKey),
                    statement => (Guid?)StaffPayColumns.Uid(statement, 0)) is { } earlier)
            {
                // Nothing is written, and the caller learns the earlier holiday's uid.
                return new HolidayWriteResult(WriteStep.Replayed, earlier);
            }

            PayDb.Run(connection, """
                INSERT INTO pay_holiday (uid, name, first_day, last_day, added_by_uid, request_key, branch_uid,
                  occurred_at_utc, business_day, sys_clock_utc, time_confidence, device_ordinal)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12);
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, uid);
                    // Only the name is trimmed. Unlike the removal reason, it has no null
                    // fallback.
                    raw.sqlite3_bind_text(statement, 2, write.Name.Trim());
                    StaffPayColumns.BindDay(statement, 3, write.FirstDay);
                    StaffPayColumns.BindDay(statement, 4, write.LastDay);
                    SecurityRowStamp.BindUid(statement, 5, write.ActorUid);
                    StaffPayColumns.BindRequestKey(statement, 6, write.RequestKey);
                    SecurityRowStamp.BindUid(statement, 7, branchUid);
                    // The stamp binds from parameter 8 onward, covering occurred_at_utc through
                    // device_ordinal in the order listed above.
                    stamp.Bind(statement, 8);
                });
            return new HolidayWriteResult(WriteStep.Written, uid);
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Takes the holiday off the list with the reason and who did it; an unknown holiday and one
    /// already removed are refused.
    /// </summary>
    public HolidayRemoveResult Remove(Guid holidayUid, string reason, Guid actorUid)
    {
        // As in Add, the stamp and the removal row's uid are taken before the queued work runs.
        var stamp = StaffPayRowStamp.Take(clock, confidence, calendar, deviceOrdinal);
        var uid = ids.NewId();
        return writer.Submit(connection =>
        {
            // The holiday is read inside the same submitted work as the insert, so the refusal
            // checks below see the row the insert would follow.
            var holiday = CatalogRead.One(connection, SelectHoliday + " WHERE h.uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, holidayUid), ReadHoliday);
            if (holiday is null)
            {
                return new HolidayRemoveResult(StaffPayVerdict.UnknownHoliday, null);
            }

            // A holiday that was already removed comes back as read, and no second removal row is
            // written.
            if (!holiday.Stands)
            {
                return new HolidayRemoveResult(StaffPayVerdict.AlreadyRemoved, holiday);
            }

            PayDb.Run(connection, """
                INSERT INTO pay_holiday_removal (uid, holiday_uid, reason, removed_by_uid, branch_uid,
                  occurred_at_utc, business_day, sys_clock_utc, time_confidence, device_ordinal)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10);
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, uid);
                    SecurityRowStamp.BindUid(statement, 2, holidayUid);
                    // A null reason is stored as empty text.
                    raw.sqlite3_bind_text(statement, 3, (reason ?? string.Empty).Trim());
                    SecurityRowStamp.BindUid(statement, 4, actorUid);
                    SecurityRowStamp.BindUid(statement, 5, branchUid);
                    stamp.Bind(statement, 6);
                });
            // The returned record gets its removal instant from the stamp's seconds instead of
            // being read again. This gives the same whole-second value that column 6 yields on a
            // later read.
            return new HolidayRemoveResult(StaffPayVerdict.Applied,
                holiday with { RemovedAt = DateTimeOffset.FromUnixTimeSeconds(stamp.OccurredAtUtc) });
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Columns are read by position in SelectHoliday. A null added_by_uid becomes Guid.Empty, and a
    /// null removal column means the holiday still stands.
    /// </summary>
    private static PayHolidayRecord ReadHoliday(sqlite3_stmt statement) => new(
        StaffPayColumns.Uid(statement, 0),
        StaffPayColumns.Text(statement, 1),
        StaffPayColumns.Day(statement, 2),
        StaffPayColumns.Day(statement, 3),
        CatalogRead.NullableUid(statement, 4) ?? Guid.Empty,
        StaffPayColumns.Instant(statement, 5),
        raw.sqlite3_column_type(statement, 6) == raw.SQLITE_NULL ? null : StaffPayColumns.Instant(statement, 6));
}
