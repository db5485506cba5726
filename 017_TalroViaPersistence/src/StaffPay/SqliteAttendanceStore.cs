/*
 * Keeps each day's attendance as append-only rows. Marks hold a status and note; punches hold a
 * minute for a slot and side. The standing value is the row with the highest revision for its key.
 * The latest-row readers find those rows with a correlated max(revision) subquery, while the
 * history readers return every row. Each writer takes one row stamp and its new uids before
 * queuing work on the writer. Inside a BEGIN IMMEDIATE transaction it looks up the request key,
 * reads the standing row, skips writes that change nothing and inserts the next revision.
 */
using TalroVia.Application.StaffPay;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.StaffPay;

/// <summary>
/// The attendance register: a person's status for a day in <c>attendance_mark</c> and the times in
/// and out in <c>attendance_punch</c>. Both are append-only: a change is a new row with the next
/// revision, the highest revision wins, and a day's history is its rows.
/// </summary>
[EditionFeature(Feature.StaffAttendance)]
public sealed class SqliteAttendanceStore : IAttendanceStore
{
    /// <summary>
    /// ReadMark reads these columns by position 0 to 9, so the two must change together. The note
    /// is coalesced to an empty string so a mark stored without a note reads back as "".
    /// </summary>
    private const string MarkColumns =
        "m.uid, m.staff_uid, m.day, m.revision, m.status, coalesce(m.note, ''), m.source, m.after_the_day, m.marked_by_uid, m.occurred_at_utc";

    /// <summary>
    /// ReadPunch reads these by position 0 to 10. Minute stays nullable because a blank time is
    /// stored as a revision of its own.
    /// </summary>
    private const string PunchColumns =
        "p.uid, p.staff_uid, p.day, p.slot, p.kind, p.revision, p.minute, p.source, p.after_the_day, p.entered_by_uid, p.occurred_at_utc";

    /// <summary>
    /// Every read and write goes through this writer; writes are submitted and the caller blocks
    /// until they finish.
    /// </summary>
    private readonly DatastoreWriter writer;
    private readonly IIdGenerator ids;
    private readonly IClock clock;
    /// <summary>
    /// Called again at each write through StaffPayRowStamp.Take, so a change in time confidence
    /// applies from the next write on.
    /// </summary>
    private readonly Func<TimeConfidence> confidence;
    /// <summary>
    /// Also called at each write, so a row's business day follows the calendar in force at that
    /// moment.
    /// </summary>
    private readonly Func<BusinessDayCalendar> calendar;
    /// <summary>
    /// Written into the branch_uid column of every mark and punch this store inserts.
    /// </summary>
    private readonly Guid branchUid;
    private readonly int deviceOrdinal;

    /// <summary>
    /// Only the reference arguments are checked; the branch uid and device ordinal are taken as
    /// given.
    /// </summary>
    public SqliteAttendanceStore(DatastoreWriter writer, IIdGenerator ids, IClock clock, Func<TimeConfidence> confidence,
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

    /// <summary>Each person's standing mark for each day from <paramref name="from"/> to <paramref name="last"/>.</summary>
    public IReadOnlyList<AttendanceMarkRecord> LatestMarks(Guid? staffUid, DateOnly from, DateOnly last) =>
        writer.Read(connection => CatalogRead.Many(connection,
            "SELECT " + MarkColumns + """
             FROM attendance_mark m
            WHERE m.day BETWEEN ?1 AND ?2 AND (?3 IS NULL OR m.staff_uid = ?3)
              AND m.revision = (SELECT max(o.revision) FROM attendance_mark o WHERE o.staff_uid = m.staff_uid AND o.day = m.day)
            ORDER BY m.day, m.staff_uid;
            """,
            statement => BindRange(statement, staffUid, from, last),
            ReadMark));

    /// <summary>Each person's standing time for each slot and side of each day in the range.</summary>
    public IReadOnlyList<AttendancePunchRecord> LatestPunches(Guid? staffUid, DateOnly from, DateOnly last) =>
        writer.Read(connection => CatalogRead.Many(connection,
            "SELECT " + PunchColumns + """
             FROM attendance_punch p
            WHERE p.day BETWEEN ?1 AND ?2 AND (?3 IS NULL OR p.staff_uid = ?3)
              AND p.revision = (SELECT max(o.revision) FROM attendance_punch o
                                WHERE o.staff_uid = p.staff_uid AND o.day = p.day AND o.slot = p.slot AND o.kind = p.kind)
            ORDER BY p.day, p.staff_uid, p.slot, p.kind;
            """,
            statement => BindRange(statement, staffUid, from, last),
            ReadPunch));

    /// <summary>Every mark the day has had, oldest first.</summary>
    public IReadOnlyList<AttendanceMarkRecord> MarkHistory(Guid staffUid, DateOnly day) =>
        writer.Read(connection => CatalogRead.Many(connection,
            "SELECT " + MarkColumns + " FROM attendance_mark m WHERE m.staff_uid = ?3 AND m.day BETWEEN ?1 AND ?2 ORDER BY m.revision;",
            statement => BindRange(statement, staffUid, day, day),
            ReadMark));

    /// <summary>Every time the day has had, oldest first.</summary>
    public IReadOnlyList<AttendancePunchRecord> PunchHistory(Guid staffUid, DateOnly day) =>
        writer.Read(connection => CatalogRead.Many(connection,
            "SELECT " + PunchColumns + " FROM attendance_punch p WHERE p.staff_uid = ?3 AND p.day BETWEEN ?1 AND ?2 ORDER BY p.occurred_at_utc, p.slot, p.kind, p.revision;",
            statement => BindRange(statement, staffUid, day, day),
            ReadPunch));

    /// <summary>
    /// Appends the day's next mark; the same request key again returns the mark it wrote, and the
    /// status and note the day already stands at write nothing.
    /// </summary>
    public MarkWriteResult AppendMark(MarkWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        // The stamp and the new uid are taken before the work is queued, so the row carries the
        // time of the call rather than the time the writer ran it. The uid goes unused when the
        // call is a replay or changes nothing.
        var stamp = StaffPayRowStamp.Take(clock, confidence, calendar, deviceOrdinal);
        var uid = ids.NewId();
        // Submit returns a task that is waited on here, so the call is synchronous for the caller.
        return writer.Submit(connection => InTransaction(connection, () =>
        {
            // A request key that already wrote a mark returns that first row's uid with no prior
            // status or note. An empty key skips this check.
            if (Replayed(connection, "attendance_mark", write.RequestKey) is { } earlier)
            {
                return new MarkWriteResult(WriteStep.Replayed, earlier, null, null);
            }

            // Read inside the immediate transaction, so no other write can land between this read
            // and the insert below.
            var standing = Standing(connection, write.StaffUid, write.Day);
            // The note is trimmed before it is compared and stored, so "late " and "late" count as
            // the same note, and a null note becomes "".
            var note = (write.Note ?? string.Empty).Trim();
            if (standing is { } held && held.Status == write.Status && held.Note == note)
            {
                // Nothing is written and the uid is Guid.Empty; the empty transaction still
                // commits.
                return new MarkWriteResult(WriteStep.NoChange, Guid.Empty, held.Status, held.Note);
            }

            // The next revision is one past the standing one: a day with revisions 1 and 2 gets 3,
            // and an unmarked day gets 1.
            InsertMark(connection, uid, write, note, (standing?.Revision ?? 0) + 1, stamp);
            // The previous status and note are returned so the caller can show what changed; both
            // are null on a day's first mark.
            return new MarkWriteResult(WriteStep.Written, uid, standing?.Status, standing?.Note);
        })).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Marks each person whose day has no mark yet; a day marked meanwhile is left as it is. The
    /// request key seen before writes nothing.
    /// </summary>
    public MarkManyResult AppendMarksWhereUnmarked(IReadOnlyList<MarkWrite> writes)
    {
        ArgumentNullException.ThrowIfNull(writes);
        var stamp = StaffPayRowStamp.Take(clock, confidence, calendar, deviceOrdinal);
        // One uid per write, matched by index, so a skipped write leaves its uid unused.
        var uids = writes.Select(_ => ids.NewId()).ToArray();
        return writer.Submit(connection => InTransaction(connection, () =>
        {
            // Only the first write's request key is looked up, and any earlier mark under it turns
            // the whole batch into a replay. A batch that wrote no row leaves nothing under the
            // key, so sending it again runs the checks again. An empty list skips the lookup and
            // returns no one.
            if (writes.Count > 0 && Replayed(connection, "attendance_mark", writes[0].RequestKey) is not null)
            {
                return new MarkManyResult(true, []);
            }

            var marked = new List<MarkedPerson>();
            for (var index = 0; index < writes.Count; index++)
            {
                var write = writes[index];
                // Any standing mark, whatever its status, keeps the person out of the batch. A day
                // marked after the list was built is therefore not overwritten.
                if (Standing(connection, write.StaffUid, write.Day) is not null)
                {
                    continue;
                }

                // These marks are a day's first, so their revision is 1.
                InsertMark(connection, uids[index], write, (write.Note ?? string.Empty).Trim(), 1, stamp);
                marked.Add(new MarkedPerson(write.StaffUid, uids[index]));
            }

            // The list holds only the people actually written, each with the uid of their new
            // mark.
            return new MarkManyResult(false, marked);
        })).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Appends the next revision of each slot and side whose time changes; the ones already at
    /// that time write nothing. The request key seen before writes nothing.
    /// </summary>
    public PunchesWriteResult AppendPunches(PunchesWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        var stamp = StaffPayRowStamp.Take(clock, confidence, calendar, deviceOrdinal);
        // One uid per punch, by index; punches that change nothing leave theirs unused.
        var uids = write.Punches.Select(_ => ids.NewId()).ToArray();
        return writer.Submit(connection => InTransaction(connection, () =>
        {
            // A repeated request reports zero written and the first punch row stored under the
            // key.
            if (Replayed(connection, "attendance_punch", write.RequestKey) is { } earlier)
            {
                return new PunchesWriteResult(WriteStep.Replayed, 0, earlier);
            }

            var written = 0;
            var first = Guid.Empty;
            for (var index = 0; index < write.Punches.Count; index++)
            {
                var punch = write.Punches[index];
                // The standing time of this slot and side, the highest revision; its minute is
                // null when the time was cleared.
                var standing = CatalogRead.One(connection,
                    "SELECT revision, minute FROM attendance_punch WHERE staff_uid = ?1 AND day = ?2 AND slot = ?3 AND kind = ?4 ORDER BY revision DESC LIMIT 1;",
                    statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, write.StaffUid);
                        StaffPayColumns.BindDay(statement, 2, write.Day);
                        raw.sqlite3_bind_int(statement, 3, punch.Slot);
                        raw.sqlite3_bind_int(statement, 4, (int)punch.Kind);
                    },
                    statement => ((int Revision, int? Minute)?)(raw.sqlite3_column_int(statement, 0),
                        SecurityRowStamp.ReadNullableInt(statement, 1)));
                // A time already standing, or a blank where the day never had one, writes nothing.
                if (standing is { } held ? held.Minute == punch.Minute : punch.Minute is null)
                {
                    continue;
                }

                var uid = uids[index];
                PayDb.Run(connection, """
                    INSERT INTO attendance_punch (uid, staff_uid, day, slot, kind, revision, minute, source, after_the_day,
                      entered_by_uid, request_key, branch_uid, occurred_at_utc, business_day, sys_clock_utc, time_confidence, device_ordinal)
                    VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17);
                    """,
                    statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, uid);
                        SecurityRowStamp.BindUid(statement, 2, write.StaffUid);
                        StaffPayColumns.BindDay(statement, 3, write.Day);
                        raw.sqlite3_bind_int(statement, 4, punch.Slot);
                        raw.sqlite3_bind_int(statement, 5, (int)punch.Kind);
                        // One past the standing revision, or 1 for the slot and side's first row.
                        raw.sqlite3_bind_int(statement, 6, (standing?.Revision ?? 0) + 1);
                        // A null minute is written as a real revision, which is how a time is
                        // cleared: the blank row then stands over the earlier time.
                        StaffPayColumns.BindNullableInt(statement, 7, punch.Minute);
                        // Marks and punches written by this store are recorded as entered by hand.
                        raw.sqlite3_bind_int(statement, 8, (int)AttendanceSource.ByHand);
                        raw.sqlite3_bind_int(statement, 9, write.AfterTheDay ? 1 : 0);
                        SecurityRowStamp.BindUid(statement, 10, write.ActorUid);
                        StaffPayColumns.BindRequestKey(statement, 11, write.RequestKey);
                        SecurityRowStamp.BindUid(statement, 12, branchUid);
                        // The row stamp binds from ?13 on, which the statement fills with the
                        // time, business day, system clock, confidence and device columns.
                        stamp.Bind(statement, 13);
                    });
                // first is the uid of the first row actually written, which need not be the first
                // punch in the request.
                if (written == 0)
                {
                    first = uid;
                }

                written++;
            }

            // NoChange with a zero count means no punch needed a row: each was already at its
            // time, or blank where no time had ever stood.
            return new PunchesWriteResult(written == 0 ? WriteStep.NoChange : WriteStep.Written, written, first);
        })).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Shared by AppendMark and AppendMarksWhereUnmarked; the caller supplies the revision and the
    /// note already trimmed.
    /// </summary>
    private void InsertMark(DatastoreConnection connection, Guid uid, MarkWrite write, string note, int revision,
        StaffPayRowStamp stamp) =>
        PayDb.Run(connection, """
            INSERT INTO attendance_mark (uid, staff_uid, day, revision, status, note, source, after_the_day, marked_by_uid,
              request_key, branch_uid, occurred_at_utc, business_day, sys_clock_utc, time_confidence, device_ordinal)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16);
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, uid);
                SecurityRowStamp.BindUid(statement, 2, write.StaffUid);
                StaffPayColumns.BindDay(statement, 3, write.Day);
                raw.sqlite3_bind_int(statement, 4, revision);
                raw.sqlite3_bind_int(statement, 5, (int)write.Status);
                // Bound as text even when empty, so a mark written here has no null note.
                raw.sqlite3_bind_text(statement, 6, note);
                raw.sqlite3_bind_int(statement, 7, (int)AttendanceSource.ByHand);
                raw.sqlite3_bind_int(statement, 8, write.AfterTheDay ? 1 : 0);
                SecurityRowStamp.BindUid(statement, 9, write.ActorUid);
                StaffPayColumns.BindRequestKey(statement, 10, write.RequestKey);
                SecurityRowStamp.BindUid(statement, 11, branchUid);
                // The stamp fills the remaining placeholders, from ?12 on, with the time, day,
                // clock, confidence and device columns.
                stamp.Bind(statement, 12);
            });

    /// <summary>The day's standing mark: its revision, status and note; <c>null</c> when unmarked.</summary>
    private static (int Revision, DayStatus Status, string Note)? Standing(DatastoreConnection connection, Guid staffUid, DateOnly day) =>
        CatalogRead.One(connection,
            "SELECT revision, status, coalesce(note, '') FROM attendance_mark WHERE staff_uid = ?1 AND day = ?2 ORDER BY revision DESC LIMIT 1;",
            statement =>
            {
                // Keyed by person and day only; ORDER BY revision DESC LIMIT 1 picks the standing
                // row.
                SecurityRowStamp.BindUid(statement, 1, staffUid);
                StaffPayColumns.BindDay(statement, 2, day);
            },
            statement => ((int, DayStatus, string)?)(raw.sqlite3_column_int(statement, 0),
                (DayStatus)raw.sqlite3_column_int(statement, 1), StaffPayColumns.Text(statement, 2)));

    /// <summary>The first row written under <paramref name="requestKey"/>, or <c>null</c>.</summary>
    private static Guid? Replayed(DatastoreConnection connection, string table, Guid requestKey) =>
        requestKey == Guid.Empty
            ? null
            : CatalogRead.One(connection,
                "SELECT uid FROM " + table + " WHERE request_key = ?1 ORDER BY occurred_at_utc, uid LIMIT 1;",
                statement => SecurityRowStamp.BindUid(statement, 1, requestKey),
                statement => (Guid?)StaffPayColumns.Uid(statement, 0));

    /// <summary>
    /// Positions 1 and 2 hold the inclusive day range and 3 the person. The latest-row queries
    /// treat a null ?3 as every person, and the history readers pass the same day twice to cover
    /// one day.
    /// </summary>
    private static void BindRange(sqlite3_stmt statement, Guid? staffUid, DateOnly from, DateOnly last)
    {
        StaffPayColumns.BindDay(statement, 1, from);
        StaffPayColumns.BindDay(statement, 2, last);
        PayDb.BindNullableUid(statement, 3, staffUid);
    }

    private static T InTransaction<T>(DatastoreConnection connection, Func<T> work)
    {
        // BEGIN IMMEDIATE takes the write lock at the start, so the standing rows read inside the
        // work are the ones the inserts are checked against.
        SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
        try
        {
            // Any result commits, a replay or no change included. Only an exception rolls back,
            // and it is rethrown afterwards.
            var result = work();
            SqliteCall.Execute(connection.Handle, "COMMIT;");
            return result;
        }
        catch
        {
            SqliteCall.Execute(connection.Handle, "ROLLBACK;");
            throw;
        }
    }

    /// <summary>
    /// Positions follow MarkColumns; a mark with no marked_by_uid reads back as Guid.Empty.
    /// </summary>
    private static AttendanceMarkRecord ReadMark(sqlite3_stmt statement) => new(
        StaffPayColumns.Uid(statement, 0),
        StaffPayColumns.Uid(statement, 1),
        StaffPayColumns.Day(statement, 2),
        raw.sqlite3_column_int(statement, 3),
        (DayStatus)raw.sqlite3_column_int(statement, 4),
        StaffPayColumns.Text(statement, 5),
        (AttendanceSource)raw.sqlite3_column_int(statement, 6),
        raw.sqlite3_column_int(statement, 7) == 1,
        CatalogRead.NullableUid(statement, 8) ?? Guid.Empty,
        StaffPayColumns.Instant(statement, 9));

    /// <summary>
    /// Positions follow PunchColumns; the minute stays null for a cleared time.
    /// </summary>
    private static AttendancePunchRecord ReadPunch(sqlite3_stmt statement) => new(
        StaffPayColumns.Uid(statement, 0),
        StaffPayColumns.Uid(statement, 1),
        StaffPayColumns.Day(statement, 2),
        raw.sqlite3_column_int(statement, 3),
        (PunchKind)raw.sqlite3_column_int(statement, 4),
        raw.sqlite3_column_int(statement, 5),
        SecurityRowStamp.ReadNullableInt(statement, 6),
        (AttendanceSource)raw.sqlite3_column_int(statement, 7),
        raw.sqlite3_column_int(statement, 8) == 1,
        CatalogRead.NullableUid(statement, 9) ?? Guid.Empty,
        StaffPayColumns.Instant(statement, 10));
}
