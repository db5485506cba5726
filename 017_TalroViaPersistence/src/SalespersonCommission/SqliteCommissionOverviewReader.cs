/*
 * Reads commission figures per staff member and one staff member's commission entries from the
 * SQLite store, each call inside a single writer.Read callback. Figures runs three grouped
 * queries, merges their rows per staff uid, and asks CommissionMaturity.Split to sort unsettled
 * entries into held, payable and not-recovered parts. A settlement counts only while its payslip
 * has no payslip_void row. Days are stored as DateOnly.DayNumber integers and uids as blobs
 * decoded by Uuid7Storage.
 */
using TalroVia.Application.SalespersonCommission;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Sales.SalespersonCommission;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.SalespersonCommission;

/// <summary>
/// SalespersonCommission.Read — see <see cref="ICommissionOverviewReader"/>.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed class SqliteCommissionOverviewReader : ICommissionOverviewReader
{
    /// <summary>A settlement whose payslip is voided does not count as held.</summary>
    private const string NoLiveSettlement =
        "NOT EXISTS (\n" +
        "  SELECT 1 FROM sales_commission_settlement s\n" +
        "  WHERE s.entry_uid = e.uid\n" +
        "    AND NOT EXISTS (SELECT 1 FROM payslip_void v WHERE v.payslip_uid = s.payslip_uid))";

    /// <summary>
    /// Both public methods run their queries through writer.Read, which hands them the connection.
    /// </summary>
    private readonly DatastoreWriter writer;
    private readonly Currency currency;
    /// <summary>
    /// Called once for each staff member who needs a maturity split; a negative result is clamped
    /// to zero.
    /// </summary>
    private readonly Func<int> holdDays;

    public SqliteCommissionOverviewReader(DatastoreWriter writer, Currency currency, Func<int>? holdDays = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
        // With no hold setting supplied, the hold period is zero days.
        this.holdDays = holdDays ?? (() => 0);
    }

    public IReadOnlyList<CommissionStaffFigures> Figures(DateOnly firstDay, DateOnly lastDay, DateOnly today)
        => writer.Read(connection =>
        {
            // Positive amounts are earned and negative amounts are given back, kept as two
            // separate sums; a restored give-back (kind 4) lessens what is given back. An entry of
            // 150000 and one of -20000 give earned 150000 and givenBack -20000, not a net 130000.
            var net = CatalogRead.Many(connection,
                "SELECT staff_uid,\n       coalesce(sum(CASE WHEN amount_e4 > 0 AND kind <> 4 THEN amount_e4 ELSE 0 END), 0),\n       coalesce(sum(CASE WHEN amount_e4 < 0 OR kind = 4 THEN amount_e4 ELSE 0 END), 0)\nFROM sales_commission_entry\nWHERE business_day >= ?1 AND business_day <= ?2\nGROUP BY staff_uid;",
                statement => BindRange(statement, firstDay, lastDay),
                statement => (staff: Uid(statement, 0), earned: SQLitePCL.raw.sqlite3_column_int64(statement, 1), givenBack: SQLitePCL.raw.sqlite3_column_int64(statement, 2)));
            // Settled amounts are chosen by the settled entry's day (entry_day), not by when the
            // payslip was made. The payslip document numbers come back comma-joined, each number
            // listed once.
            var paid = CatalogRead.Many(connection,
                "SELECT s.staff_uid, coalesce(sum(s.amount_e4), 0), coalesce(group_concat(DISTINCT p.document_number), '')\nFROM sales_commission_settlement s\nJOIN payslip p ON p.uid = s.payslip_uid\nWHERE s.entry_day >= ?1 AND s.entry_day <= ?2\n  AND NOT EXISTS (SELECT 1 FROM payslip_void v WHERE v.payslip_uid = s.payslip_uid)\nGROUP BY s.staff_uid;",
                statement => BindRange(statement, firstDay, lastDay),
                statement => (staff: Uid(statement, 0), paid: SQLitePCL.raw.sqlite3_column_int64(statement, 1), documents: SQLitePCL.raw.sqlite3_column_text(statement, 2).utf8_to_string() ?? string.Empty));
            // No day range is bound here, so this counts and sums every entry still lacking a live
            // settlement, whatever its business day. An entry whose only settlement sits on a
            // voided payslip is counted again.
            var held = CatalogRead.Many(connection,
                $"SELECT e.staff_uid, count(*), coalesce(sum(e.amount_e4), 0)\nFROM sales_commission_entry e\nWHERE {NoLiveSettlement}\nGROUP BY e.staff_uid;",
                _ => { },
                statement => (staff: Uid(statement, 0), count: SQLitePCL.raw.sqlite3_column_int(statement, 1), amount: SQLitePCL.raw.sqlite3_column_int64(statement, 2)));

            var figures = new List<CommissionStaffFigures>();
            // The staff list is the union of all three queries. For a staff uid missing from a
            // query, FirstOrDefault yields a default tuple with zero sums and null documents,
            // which the null check below absorbs.
            foreach (var staff in net.Select(each => each.staff).Concat(paid.Select(each => each.staff))
                .Concat(held.Select(each => each.staff)).Distinct())
            {
                var accounted = net.FirstOrDefault(each => each.staff == staff);
                var paidRow = paid.FirstOrDefault(each => each.staff == staff);
                var unsettled = held.FirstOrDefault(each => each.staff == staff);
                // The maturity split is only queried for staff with unsettled entries. The others
                // get an empty split with no LeftOn day.
                var split = unsettled.count == 0
                    ? new CommissionSplit(Array.Empty<OpenEntry>(), Array.Empty<HeldEntry>(), Array.Empty<OpenEntry>(), null)
                    : CommissionMaturity.Split(connection, staff, today, Math.Max(0, holdDays()));
                var heldE4 = split.Held.Sum(entry => entry.Entry.AmountE4);
                var payableE4 = split.Payable.Sum(entry => entry.AmountE4);
                var notRecoveredE4 = split.NotRecovered.Sum(entry => entry.AmountE4);
                // Waiting figures leave out the not-recovered part. Take three unsettled entries
                // summing 50000, one of them a -10000 not-recovered entry: WaitingE4 is 60000 and
                // WaitingCount is 2. Payslip numbers are split on commas and sorted ordinally.
                // HeldUntil is the earliest ReadyOn among held entries, or null when nothing is
                // held.
                figures.Add(new CommissionStaffFigures(staff,
                        EarnedE4: accounted.earned, ReturnedE4: accounted.givenBack,
                        SettledE4: paidRow.paid,
                        PayslipNumbers: (paidRow.documents ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Order(StringComparer.Ordinal).ToList(),
                        WaitingE4: unsettled.amount - notRecoveredE4, WaitingCount: unsettled.count - split.NotRecovered.Count)
                    { HeldE4 = heldE4, HeldUntil = split.Held.Count == 0 ? null : split.Held.Min(item => item.ReadyOn),
                         HeldCount = split.Held.Count, PayableE4 = payableE4, PayableCount = split.Payable.Count,
                         NotRecoveredE4 = notRecoveredE4, NotRecoveredCount = split.NotRecovered.Count, LeftOn = split.LeftOn });
            }
            return figures;
        });

    /// <summary>
    /// The LEFT JOINs keep entries with no sale or no live settlement. For those, the payslip uid
    /// column is NULL and becomes Guid.Empty, and the document number becomes an empty string. Rows
    /// are ordered newest business day first, then by occurrence time and uid, and capped at limit
    /// rows. The last value is true only when basis equals CommissionBasis.Amount.
    /// </summary>
    public IReadOnlyList<CommissionEntryLine> Entries(Guid staffUid, DateOnly firstDay, DateOnly lastDay, int limit)
        => writer.Read(connection => CatalogRead.Many(connection,
            "SELECT e.uid, e.kind, e.sale_uid, coalesce(sa.business_number, ''), e.business_day, e.base_e4, e.rate_bp, e.amount_e4,\n       p.uid, coalesce(p.document_number, ''), e.basis\nFROM sales_commission_entry e\nLEFT JOIN sale sa ON sa.uid = e.sale_uid\nLEFT JOIN sales_commission_settlement s\n       ON s.entry_uid = e.uid\n      AND NOT EXISTS (SELECT 1 FROM payslip_void v WHERE v.payslip_uid = s.payslip_uid)\nLEFT JOIN payslip p ON p.uid = s.payslip_uid\nWHERE e.staff_uid = ?1 AND e.business_day >= ?2 AND e.business_day <= ?3\nORDER BY e.business_day DESC, e.occurred_at_utc DESC, e.uid DESC\nLIMIT ?4;",
            statement =>
            {
                // Bind indexes 1 to 4 match the ?1 to ?4 placeholders: staff, first day, last day
                // and row limit.
                SecurityRowStamp.BindUid(statement, 1, staffUid);
                SQLitePCL.raw.sqlite3_bind_int(statement, 2, firstDay.DayNumber);
                SQLitePCL.raw.sqlite3_bind_int(statement, 3, lastDay.DayNumber);
                SQLitePCL.raw.sqlite3_bind_int(statement, 4, limit);
            },
            statement => new CommissionEntryLine(
                Uid(statement, 0), (CommissionEntryKind)SQLitePCL.raw.sqlite3_column_int(statement, 1), Uid(statement, 2),
                SQLitePCL.raw.sqlite3_column_text(statement, 3).utf8_to_string() ?? string.Empty, DateOnly.FromDayNumber(SQLitePCL.raw.sqlite3_column_int(statement, 4)),
                Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 5), currency), SQLitePCL.raw.sqlite3_column_int(statement, 6),
                Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 7), currency),
                SQLitePCL.raw.sqlite3_column_type(statement, 8) == SQLitePCL.raw.SQLITE_NULL ? Guid.Empty : Uid(statement, 8),
                SQLitePCL.raw.sqlite3_column_text(statement, 9).utf8_to_string() ?? string.Empty, SQLitePCL.raw.sqlite3_column_int(statement, 10) == (int)CommissionBasis.Amount)));

    /// <summary>
    /// Decodes a uid stored as a blob in the given result column.
    /// </summary>
    private static Guid Uid(SQLitePCL.sqlite3_stmt statement, int index) => Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, index));

    /// <summary>
    /// Binds ?1 and ?2 as the inclusive first and last day numbers, shared by the earned and
    /// settled queries.
    /// </summary>
    private static void BindRange(SQLitePCL.sqlite3_stmt statement, DateOnly from, DateOnly to)
    {
        SQLitePCL.raw.sqlite3_bind_int(statement, 1, from.DayNumber);
        SQLitePCL.raw.sqlite3_bind_int(statement, 2, to.DayNumber);
    }
}
