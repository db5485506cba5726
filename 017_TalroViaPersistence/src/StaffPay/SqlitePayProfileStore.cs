/*
 * Keeps each person's pay basis and working pattern in two append-only SQLite tables and reads
 * them back. Reads run through writer.Read, and each append runs its work through writer.Submit
 * and blocks until it finishes. Every append takes its row stamp and a new uid before submitting.
 * Inside the submitted work it first looks for an earlier row with the same request key and
 * returns that row's uid. Failing that, it compares the write with what stands and writes nothing
 * when they are equal; otherwise it inserts the next revision. Standing and Current choose the
 * surviving rows with the shared max-revision fragments.
 */
using System.Globalization;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.StaffPay;

/// <summary>
/// What each person is paid and how they work. <c>staff_pay_basis</c> is effective-dated and
/// append-only: a change from a day is a new row, a correction of the same day its next revision,
/// and the highest revision of each day stands. <c>staff_pay_profile</c> holds the working pattern
/// as versions of which the highest revision is current.
/// </summary>
[EditionFeature(Feature.StaffAttendance)]
public sealed class SqlitePayProfileStore : IPayProfileStore
{
    /// <summary>
    /// ReadBasis reads these nine columns by position 0–8, so a column added or moved here must be
    /// moved there too. The coalesce calls make a NULL name read as '' and a NULL amount read as 0.
    /// </summary>
    private const string BasisColumns =
        "b.uid, b.staff_uid, coalesce(b.staff_name, ''), b.effective_from, b.revision, b.kind, coalesce(b.amount_e4, 0), b.set_by_uid, b.occurred_at_utc";

    /// <summary>
    /// ReadProfile reads these eleven columns by position 0–10, so the two must change together.
    /// </summary>
    private const string ProfileColumns =
        "p.uid, p.staff_uid, p.revision, p.weekly_off_days, p.standard_minutes, p.shift_start_minute, p.overtime_multiplier, " +
        "p.overtime_per_hour_e4, p.pays_week_offs_and_holidays, p.set_by_uid, p.occurred_at_utc";

    /// <summary>
    /// A correlated subquery keeps a row only when its revision is the highest for the same person
    /// and effective day. For example, a day with revisions 1 and 2 yields only revision 2.
    /// </summary>
    private const string StandingBasis =
        "b.revision = (SELECT max(o.revision) FROM staff_pay_basis o WHERE o.staff_uid = b.staff_uid AND o.effective_from = b.effective_from)";

    /// <summary>
    /// The profile has no effective day, so only the person's single highest revision passes.
    /// </summary>
    private const string CurrentVersion =
        "p.revision = (SELECT max(o.revision) FROM staff_pay_profile o WHERE o.staff_uid = p.staff_uid)";

    private readonly DatastoreWriter writer;
    private readonly IIdGenerator ids;
    private readonly IClock clock;
    /// <summary>
    /// The confidence and calendar factories are called afresh at each append through
    /// StaffPayRowStamp.Take.
    /// </summary>
    private readonly Func<TimeConfidence> confidence;
    private readonly Func<BusinessDayCalendar> calendar;
    /// <summary>
    /// Scaled units are stored without a currency, so every amount read back is given this one.
    /// </summary>
    private readonly Currency currency;
    /// <summary>
    /// Written into the branch_uid of each inserted basis and profile row.
    /// </summary>
    private readonly Guid branchUid;
    private readonly int deviceOrdinal;

    public SqlitePayProfileStore(DatastoreWriter writer, IIdGenerator ids, IClock clock, Func<TimeConfidence> confidence,
        Func<BusinessDayCalendar> calendar, Currency baseCurrency, Guid branchUid, int deviceOrdinal)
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
        currency = baseCurrency;
        this.branchUid = branchUid;
        this.deviceOrdinal = deviceOrdinal;
    }

    /// <summary>Every basis row of the person, every revision, newest effective day first.</summary>
    public IReadOnlyList<PayBasisRecord> BasisHistory(Guid staffUid) =>
        writer.Read(connection => CatalogRead.Many(connection,
            "SELECT " + BasisColumns + " FROM staff_pay_basis b WHERE b.staff_uid = ?1 ORDER BY b.effective_from DESC, b.revision DESC;",
            statement => SecurityRowStamp.BindUid(statement, 1, staffUid),
            ReadBasis));

    /// <summary>The standing revision of each effective day of the person, earliest first.</summary>
    public IReadOnlyList<PayBasisRecord> StandingBases(Guid staffUid) =>
        writer.Read(connection => Standing(connection, staffUid));

    /// <summary>The person's current working pattern; <c>null</c> when none was ever set.</summary>
    public PayProfileRecord? CurrentProfile(Guid staffUid) =>
        writer.Read(connection => Current(connection, staffUid));

    /// <summary>The current working pattern of everybody who has one.</summary>
    public IReadOnlyList<WorkingPattern> WorkingPatterns() =>
        writer.Read(connection => CatalogRead.Many(connection,
            "SELECT " + ProfileColumns + " FROM staff_pay_profile p WHERE " + CurrentVersion + " ORDER BY p.staff_uid;",
            bind: null,
            ReadProfile))
        .Select(profile => new WorkingPattern(profile.StaffUid, profile.WeeklyOffDays, profile.StandardMinutes, profile.ShiftStart))
        .ToList();

    /// <summary>
    /// Appends the basis from its day: the next revision when the day already has one. The same
    /// request key again returns the row it wrote; the kind and amount already standing on that day
    /// write nothing.
    /// </summary>
    public BasisWriteResult AppendBasis(BasisWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        // The stamp and uid are taken before submission. On a replay or a no-change return the uid
        // goes unused, and Guid.Empty or the earlier uid is returned instead.
        var stamp = StaffPayRowStamp.Take(clock, confidence, calendar, deviceOrdinal);
        var uid = ids.NewId();
        return writer.Submit(connection =>
        {
            // The replay check comes before the comparison. A repeated request therefore returns
            // the uid it wrote even after later revisions have replaced that row.
            if (Replayed(connection, "staff_pay_basis", write.RequestKey) is { } earlier)
            {
                return new BasisWriteResult(WriteStep.Replayed, earlier, null);
            }

            // Standing is ordered by effective day ascending, and the LastOrDefault below relies
            // on that order to find the basis in force just before the write's day.
            var standing = Standing(connection, write.StaffUid);
            var sameDay = standing.FirstOrDefault(basis => basis.EffectiveFrom == write.EffectiveFrom);
            // No change is reported only for the same day with the same kind and amount. The same
            // kind and amount on a new day still inserts a row.
            if (sameDay is not null && sameDay.Kind == write.Kind && sameDay.Amount.ScaledUnits == write.Amount.ScaledUnits)
            {
                return new BasisWriteResult(WriteStep.NoChange, Guid.Empty, sameDay);
            }

            // What stood before: the same day's earlier revision, else the basis in force that day.
            var previous = sameDay ?? standing.LastOrDefault(basis => basis.EffectiveFrom < write.EffectiveFrom);
            // Parameters 1–10 are bound explicitly, and stamp.Bind fills the stamp columns from 11
            // onward.
            PayDb.Run(connection, """
                INSERT INTO staff_pay_basis (uid, staff_uid, staff_name, effective_from, revision, kind, amount_e4, set_by_uid,
                  request_key, branch_uid, occurred_at_utc, business_day, sys_clock_utc, time_confidence, device_ordinal)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15);
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, uid);
                    SecurityRowStamp.BindUid(statement, 2, write.StaffUid);
                    raw.sqlite3_bind_text(statement, 3, write.StaffName);
                    StaffPayColumns.BindDay(statement, 4, write.EffectiveFrom);
                    // The revision is one past the same day's standing revision, else 1. For
                    // example, a standing revision 2 leads to 3, and a new day starts at 1.
                    raw.sqlite3_bind_int(statement, 5, (sameDay?.Revision ?? 0) + 1);
                    raw.sqlite3_bind_int(statement, 6, (int)write.Kind);
                    raw.sqlite3_bind_int64(statement, 7, write.Amount.ScaledUnits);
                    SecurityRowStamp.BindUid(statement, 8, write.ActorUid);
                    StaffPayColumns.BindRequestKey(statement, 9, write.RequestKey);
                    SecurityRowStamp.BindUid(statement, 10, branchUid);
                    stamp.Bind(statement, 11);
                });
            // Previous is null when no basis stood on or before the written day.
            return new BasisWriteResult(WriteStep.Written, uid, previous);
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Appends the next version of the person's working pattern. The same request key again
    /// returns the version it wrote; a pattern equal to the current one writes nothing.
    /// </summary>
    public ProfileWriteResult AppendProfile(ProfileWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        var stamp = StaffPayRowStamp.Take(clock, confidence, calendar, deviceOrdinal);
        var uid = ids.NewId();
        // Off days are compared as text, so the order of the days matters. For example,
        // Saturday,Sunday ("6,0") and Sunday,Saturday ("0,6") count as a change. A null list and
        // an empty list also differ.
        var offDays = OffDaysText(write.WeeklyOffDays);
        return writer.Submit(connection =>
        {
            if (Replayed(connection, "staff_pay_profile", write.RequestKey) is { } earlier)
            {
                return new ProfileWriteResult(WriteStep.Replayed, earlier, null);
            }

            var current = Current(connection, write.StaffUid);
            // Nullable fields compare equal when both are null. For the hourly overtime amount,
            // null and a zero amount differ.
            if (current is not null
                && OffDaysText(current.WeeklyOffDays) == offDays
                && current.StandardMinutes == write.StandardMinutes
                && current.ShiftStart == write.ShiftStart
                && current.OvertimeMultiplier == write.OvertimeMultiplier
                && current.OvertimeAmountPerHour?.ScaledUnits == write.OvertimeAmountPerHour?.ScaledUnits
                && current.PaysWeekOffsAndHolidays == write.PaysWeekOffsAndHolidays)
            {
                return new ProfileWriteResult(WriteStep.NoChange, Guid.Empty, current);
            }

            PayDb.Run(connection, """
                INSERT INTO staff_pay_profile (uid, staff_uid, revision, weekly_off_days, standard_minutes, shift_start_minute,
                  overtime_multiplier, overtime_per_hour_e4, pays_week_offs_and_holidays, set_by_uid, request_key, branch_uid,
                  occurred_at_utc, business_day, sys_clock_utc, time_confidence, device_ordinal)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17);
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, uid);
                    SecurityRowStamp.BindUid(statement, 2, write.StaffUid);
                    // The revision is one past the current version, or 1 for the person's first
                    // pattern.
                    raw.sqlite3_bind_int(statement, 3, (current?.Revision ?? 0) + 1);
                    // NULL and the empty string are distinct stored forms, and ReadProfile gives
                    // them back as null and as an empty list.
                    if (offDays is null)
                    {
                        raw.sqlite3_bind_null(statement, 4);
                    }
                    else
                    {
                        raw.sqlite3_bind_text(statement, 4, offDays);
                    }

                    StaffPayColumns.BindNullableInt(statement, 5, write.StandardMinutes);
                    StaffPayColumns.BindNullableInt(statement, 6,
                        write.ShiftStart is { } start ? start.Hour * 60 + start.Minute : null);
                    if (write.OvertimeMultiplier is { } multiplier)
                    {
                        // The invariant culture matches the decimal.Parse in ReadProfile, so 1.5
                        // is written as "1.5" and reads back as the same value.
                        raw.sqlite3_bind_text(statement, 7, multiplier.ToString(CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        raw.sqlite3_bind_null(statement, 7);
                    }

                    StaffPayColumns.BindNullableInt(statement, 8, write.OvertimeAmountPerHour?.ScaledUnits);
                    StaffPayColumns.BindNullableInt(statement, 9,
                        write.PaysWeekOffsAndHolidays is { } pays ? (pays ? 1 : 0) : null);
                    SecurityRowStamp.BindUid(statement, 10, write.ActorUid);
                    StaffPayColumns.BindRequestKey(statement, 11, write.RequestKey);
                    SecurityRowStamp.BindUid(statement, 12, branchUid);
                    stamp.Bind(statement, 13);
                });
            // Current is the version that stood before, or null for the first pattern.
            return new ProfileWriteResult(WriteStep.Written, uid, current);
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The stored form of a person's off days: the day numbers joined by commas, the empty string
    /// for none, and NULL where the shop's weekly holidays apply.
    /// </summary>
    private static string? OffDaysText(IReadOnlyList<DayOfWeek>? days) =>
        days is null ? null : string.Join(",", days.Select(day => ((int)day).ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// Must stay ordered by effective_from ascending for AppendBasis.
    /// </summary>
    private IReadOnlyList<PayBasisRecord> Standing(DatastoreConnection connection, Guid staffUid) =>
        CatalogRead.Many(connection,
            "SELECT " + BasisColumns + " FROM staff_pay_basis b WHERE b.staff_uid = ?1 AND " + StandingBasis + " ORDER BY b.effective_from;",
            statement => SecurityRowStamp.BindUid(statement, 1, staffUid),
            ReadBasis);

    /// <summary>
    /// Reading through One returns the first matching row, or null when the person has no profile.
    /// </summary>
    private PayProfileRecord? Current(DatastoreConnection connection, Guid staffUid) =>
        CatalogRead.One(connection,
            "SELECT " + ProfileColumns + " FROM staff_pay_profile p WHERE p.staff_uid = ?1 AND " + CurrentVersion + ";",
            statement => SecurityRowStamp.BindUid(statement, 1, staffUid),
            ReadProfile);

    /// <summary>
    /// The lookup spans the whole table by request key alone, with no staff filter. A key equal to
    /// Guid.Empty returns null without querying, so it is never treated as a replay.
    /// </summary>
    private static Guid? Replayed(DatastoreConnection connection, string table, Guid requestKey) =>
        requestKey == Guid.Empty
            ? null
            : CatalogRead.One(connection, "SELECT uid FROM " + table + " WHERE request_key = ?1 LIMIT 1;",
                statement => SecurityRowStamp.BindUid(statement, 1, requestKey),
                statement => (Guid?)StaffPayColumns.Uid(statement, 0));

    /// <summary>
    /// A NULL set_by_uid reads as Guid.Empty, and the amount takes the store's currency.
    /// </summary>
    private PayBasisRecord ReadBasis(sqlite3_stmt statement) => new(
        StaffPayColumns.Uid(statement, 0),
        StaffPayColumns.Uid(statement, 1),
        StaffPayColumns.Text(statement, 2),
        StaffPayColumns.Day(statement, 3),
        raw.sqlite3_column_int(statement, 4),
        (PayBasisKind)raw.sqlite3_column_int(statement, 5),
        Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 6), currency),
        CatalogRead.NullableUid(statement, 7) ?? Guid.Empty,
        StaffPayColumns.Instant(statement, 8));

    private PayProfileRecord ReadProfile(sqlite3_stmt statement)
    {
        // NULL is "as the shop": the pattern's readers fall back to the shop's weekly holidays.
        var offDays = raw.sqlite3_column_type(statement, 3) == raw.SQLITE_NULL
            ? null!
            : (IReadOnlyList<DayOfWeek>) StaffPayColumns.Text(statement, 3)
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(day => (DayOfWeek)int.Parse(day, CultureInfo.InvariantCulture))
                .ToList();
        // The stored minute becomes a TimeOnly again, so 570 reads as 9:30.
        var shift = SecurityRowStamp.ReadNullableInt(statement, 5);
        // For pays_week_offs_and_holidays, 1 reads as true, any other number as false and NULL as
        // null. A NULL overtime amount stays null rather than zero.
        return new PayProfileRecord(
            StaffPayColumns.Uid(statement, 0),
            StaffPayColumns.Uid(statement, 1),
            raw.sqlite3_column_int(statement, 2),
            offDays,
            SecurityRowStamp.ReadNullableInt(statement, 4),
            shift is { } minute ? new TimeOnly(minute / 60, minute % 60) : null,
            raw.sqlite3_column_type(statement, 6) == raw.SQLITE_NULL
                ? null
                : decimal.Parse(StaffPayColumns.Text(statement, 6), CultureInfo.InvariantCulture),
            raw.sqlite3_column_type(statement, 7) == raw.SQLITE_NULL
                ? null
                : Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 7), currency),
            SecurityRowStamp.ReadNullableInt(statement, 8) is { } pays ? pays == 1 : null,
            CatalogRead.NullableUid(statement, 9) ?? Guid.Empty,
            StaffPayColumns.Instant(statement, 10));
    }
}
