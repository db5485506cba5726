/*
 * Works out how far a staff member's pay is settled, using only payslips that have no void record.
 * PaidThrough reports the latest end day across those payslips. PaidDays reads the per-day payslip
 * rows in a day range and collapses them to one result per day. Both queries run through the
 * shared writer's Read callback.
 */
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.StaffPay;

[EditionFeature(Feature.StaffPayroll)]
public sealed class SqlitePayslipCoverageReader : IPayslipCoverageReader
{
    private readonly DatastoreWriter writer;

    public SqlitePayslipCoverageReader(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    public DateOnly? PaidThrough(Guid staffUid)
    {
        // The coalesce turns "no payslips" into -1, so the caller can tell it apart from any real
        // stored day number, which is never negative.
        var through = writer.Read(connection => PayDb.Scalar(connection,
            "SELECT coalesce(max(p.to_day), -1) FROM payslip p\nWHERE p.staff_uid = ?1 AND NOT EXISTS (SELECT 1 FROM payslip_void v WHERE v.payslip_uid = p.uid);",
            statement => Stores.SecurityRowStamp.BindUid(statement, 1, staffUid)));
        // Days are stored as DateOnly day numbers, so a result of 0 maps to 0001-01-01, while -1
        // maps to null.
        return through >= 0 ? DateOnly.FromDayNumber((int)through) : null;
    }

    public IReadOnlyList<PaidDay> PaidDays(Guid staffUid, DateOnly from, DateOnly last)
    {
        // An inverted range returns an empty list without opening a read.
        if (last < from)
        {
            return [];
        }

        // BETWEEN includes both bounds. Rows come back ordered by day and then business number,
        // and the grouping below relies on that order. Column 13 is the earliest payment instant
        // linked to the payslip, and it is NULL when no staff_payment row exists.
        var rows = writer.Read(connection => CatalogRead.Many(connection,
            "SELECT d.day, d.purpose, d.status, d.minutes, d.exit_missing, d.is_week_off, d.is_holiday,\n       p.uid, p.document_number, p.from_day, p.to_day, p.occurred_at_utc, p.business_number,\n       (SELECT min(s.occurred_at_utc) FROM staff_payment s WHERE s.payslip_uid = p.uid),\n       d.not_marked_paid\nFROM payslip_day d\nJOIN payslip p ON p.uid = d.payslip_uid\nWHERE p.staff_uid = ?1 AND d.day BETWEEN ?2 AND ?3\n  AND NOT EXISTS (SELECT 1 FROM payslip_void v WHERE v.payslip_uid = p.uid)\nORDER BY d.day, p.business_number;",
            statement =>
            {
                Stores.SecurityRowStamp.BindUid(statement, 1, staffUid);
                StaffPayColumns.BindDay(statement, 2, from);
                StaffPayColumns.BindDay(statement, 3, last);
            },
            statement =>
            {
                var day = StaffPayColumns.Day(statement, 0);
                var status = Stores.SecurityRowStamp.ReadNullableInt(statement, 2);
                var minutes = Stores.SecurityRowStamp.ReadNullableInt(statement, 3);
                var exitMissing = raw.sqlite3_column_int(statement, 4) == 1;
                var weekOff = raw.sqlite3_column_int(statement, 5) == 1;
                var holiday = raw.sqlite3_column_int(statement, 6) == 1;
                var notMarkedPaid = Stores.SecurityRowStamp.ReadNullableInt(statement, 14);
                // A NULL status stays null instead of being cast. A non-null not_marked_paid
                // becomes true only when it equals 1.
                var fact = new DayFact(day, status is { } code ? (DayStatus)code : null, minutes, exitMissing, weekOff, holiday, null, notMarkedPaid is { } mark ? mark == 1 : null);
                var reference = new PayslipReference(StaffPayColumns.Uid(statement, 7), StaffPayColumns.Text(statement, 8),
                    StaffPayColumns.Day(statement, 9), StaffPayColumns.Day(statement, 10),
                    StaffPayColumns.Instant(statement, 11),
                    raw.sqlite3_column_type(statement, 13) == raw.SQLITE_NULL ? null : StaffPayColumns.Instant(statement, 13));
                // The purpose column counts as covering the day only when it equals 1.
                return new Row(day, raw.sqlite3_column_int(statement, 1) == 1, fact, reference);
            }));

        var result = new List<PaidDay>();
        // Take a day with rows from business numbers 3 and 5. The payslip comes from the first row
        // that covers the day. The day facts come from the last row, number 5.
        foreach (var group in rows.GroupBy(row => row.Day))
        {
            var covered = group.First(row => row.Covered);
            var fact = group.Last();
            result.Add(new PaidDay(group.Key, covered.Payslip, fact.Fact));
        }

        return result;
    }

    /// <summary>
    /// Holds one decoded query row before it is grouped by day.
    /// </summary>
    private sealed record Row(DateOnly Day, bool Covered, DayFact Fact, PayslipReference Payslip);
}
