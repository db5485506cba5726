/*
 * Reads staff pay figures from SQLite for reports and converts each scaled integer amount into
 * Money in the one currency given at construction. Each public method runs parameterized SQL
 * through the writer: ReadInBackground for most, and Read for the salaries-category check.
 * Windowed queries bind the first and last day as ?1 and ?2, and list queries add a row cap as ?3.
 * Window totals and the pay register share the movement rows in Movements. There, a payslip adds
 * on its own business day and its void subtracts on the void's day, so a slip made and voided in
 * one window nets to zero. Commission, advance and loan balances instead sum every staff_pay_line
 * row dated on or before a given day.
 */
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

using static TalroVia.Persistence.StaffPay.StaffPayColumns;

namespace TalroVia.Persistence.StaffPay;

/// <summary>
/// The staff pay figures read from the payslip, payslip_void, staff_payment and staff_pay_line tables, and the salaries
/// booked by hand as expenses. A voided payslip counts negative on the day it was voided; the ledger lines are summed
/// up to a day.
/// </summary>
[EditionFeature(Feature.ReportsHr)]
public sealed class SqliteStaffPayMoneyReader(DatastoreWriter writer, Currency currency) : IStaffPayMoneyReader
{
    /// <summary>
    /// Row cap used when a caller passes zero or a negative limit; a positive limit is bound
    /// unchanged, so 0 or -5 both become 200.
    /// </summary>
    private const int DefaultLimit = 200;

    /// <summary>
    /// Every query goes through this writer; the constructor throws ArgumentNullException when it
    /// is null.
    /// </summary>
    private readonly DatastoreWriter writer = writer ?? throw new ArgumentNullException(nameof(writer));

    /// <summary>
    /// The window's movements per staff: the payslips, their voids as negatives and the staff payments. The payslips
    /// column counts each payslip of the window once.
    /// </summary>
    private const string Movements = """
        m(staff_uid, earned, additions, deductions, recovered, paid, payslips, commission) AS (
          SELECT p.staff_uid, p.earned_e4 + p.corrections_e4, p.additions_e4, p.deductions_e4,
                 p.recovered_e4 + p.instalment_e4, 0, 1, p.commission_e4
          FROM payslip p WHERE p.business_day BETWEEN ?1 AND ?2
          UNION ALL
          SELECT p.staff_uid, -(p.earned_e4 + p.corrections_e4), -p.additions_e4, -p.deductions_e4,
                 -(p.recovered_e4 + p.instalment_e4), 0, 0, -p.commission_e4
          FROM payslip_void v JOIN payslip p ON p.uid = v.payslip_uid WHERE v.business_day BETWEEN ?1 AND ?2
          UNION ALL
          SELECT s.staff_uid, 0, 0, 0, 0, s.amount_e4, 0, 0
          FROM staff_payment s WHERE s.business_day BETWEEN ?1 AND ?2
        )
        """;

    /// <summary>The author's display name, or the empty text when the document has none.</summary>
    private static string Who(string uidColumn) =>
        "coalesce((SELECT coalesce(nullif(u.display_name, ''), nullif(u.full_name, ''), u.username) FROM app_user u WHERE u.uid = " + uidColumn + "), '')";

    /// <summary>
    /// Amount columns are read as 64-bit scaled integers and wrapped here, so every figure this
    /// reader returns carries the same currency.
    /// </summary>
    private Money Of(long scaled) => Money.FromScaledUnits(scaled, currency);

    /// <summary>
    /// Unions payslips (kind 1) with their voids (kind 2) in the window. A void row takes its
    /// period days from the joined payslip but its business day and author from the void, and
    /// negates the slip's net less commission. For example, net 5000000 and commission 1000000 give
    /// 4000000 on the slip row and -4000000 on the void row. The sort is by ordinal: column 8
    /// (business day), then 9 (occurred at), then 3 (document number), all descending. LIMIT caps
    /// the combined list, and the last column is the payslip uid in both branches, linking a void
    /// to its slip.
    /// </summary>
    public IReadOnlyList<WageLine> WageLines(DateOnly from, DateOnly last, int limit) =>
        writer.ReadInBackground(connection => CatalogRead.Many(connection, $"""
            SELECT 1, p.uid, p.document_number, p.staff_uid, p.staff_name, p.from_day, p.to_day, p.business_day,
                   p.occurred_at_utc, {Who("p.made_by_uid")}, p.net_e4 - p.commission_e4, p.uid
            FROM payslip p WHERE p.business_day BETWEEN ?1 AND ?2
            UNION ALL
            SELECT 2, v.uid, v.payslip_number, v.staff_uid, v.staff_name, p.from_day, p.to_day, v.business_day,
                   v.occurred_at_utc, {Who("v.voided_by_uid")}, -(p.net_e4 - p.commission_e4), v.payslip_uid
            FROM payslip_void v JOIN payslip p ON p.uid = v.payslip_uid WHERE v.business_day BETWEEN ?1 AND ?2
            ORDER BY 8 DESC, 9 DESC, 3 DESC
            LIMIT ?3;
            """,
            statement =>
            {
                BindDay(statement, 1, from);
                BindDay(statement, 2, last);
                // A non-positive limit falls back to DefaultLimit.
                raw.sqlite3_bind_int(statement, 3, limit > 0 ? limit : DefaultLimit);
            },
            statement => new WageLine((WageLineKind)raw.sqlite3_column_int(statement, 0), Uid(statement, 1), Text(statement, 2),
                Uid(statement, 3), Text(statement, 4), Day(statement, 5), Day(statement, 6), Day(statement, 7), Instant(statement, 8),
                Text(statement, 9), Of(raw.sqlite3_column_int64(statement, 10)), Uid(statement, 11))));

    /// <summary>
    /// Salary expenses are those whose category code is 'salaries'. An expense with any
    /// expense_void row is dropped entirely, whatever the void's date, unlike payslip voids, which
    /// WageLines shows as negative rows.
    /// </summary>
    public IReadOnlyList<HandTypedSalary> HandTypedSalaries(DateOnly from, DateOnly last, int limit) =>
        writer.ReadInBackground(connection => CatalogRead.Many(connection,
            $"""
            SELECT e.uid, e.document_number, e.note, e.payee, e.business_day, e.occurred_at_utc, {Who("e.user_uid")}, e.amount_e4
            FROM expense e
            WHERE e.business_day BETWEEN ?1 AND ?2
              AND e.category_uid IN (SELECT c.uid FROM expense_category c WHERE c.code = 'salaries')
              AND NOT EXISTS (SELECT 1 FROM expense_void v WHERE v.expense_uid = e.uid)
            ORDER BY e.business_day DESC, e.occurred_at_utc DESC, e.document_number DESC
            LIMIT ?3;
            """,
            statement =>
            {
                BindDay(statement, 1, from);
                BindDay(statement, 2, last);
                raw.sqlite3_bind_int(statement, 3, limit > 0 ? limit : DefaultLimit);
            },
            statement => new HandTypedSalary(Uid(statement, 0), Text(statement, 1), Text(statement, 2), Text(statement, 3),
                Day(statement, 4), Instant(statement, 5), Text(statement, 6), Of(raw.sqlite3_column_int64(statement, 7)))));

    /// <summary>
    /// Three independent scalar queries on one background connection; none depends on another's
    /// result.
    /// </summary>
    public WageTotals Totals(DateOnly from, DateOnly last) =>
        writer.ReadInBackground(connection =>
        {
            // Wages are earned plus additions less deductions over the window's movements. A slip
            // worth 100 + 20 - 30 = 90 that is also voided in the window adds 90 and -90, giving
            // 0. Staff payments add zeros to these three columns.
            var wages = PayDb.Scalar(connection, "WITH " + Movements + "\nSELECT coalesce(sum(earned + additions - deductions), 0) FROM m;",
                statement => BindRange(statement, from, last));
            // Counts every payslip row dated in the window, including ones later voided, so the
            // count can be 1 while wages sum to 0.
            var slips = PayDb.Scalar(connection, "SELECT count(*) FROM payslip WHERE business_day BETWEEN ?1 AND ?2;",
                statement => BindRange(statement, from, last));
            // Same filter as HandTypedSalaries but summed without a cap; coalesce returns 0 when
            // no expense matches.
            var hand = PayDb.Scalar(connection, """
                SELECT coalesce(sum(e.amount_e4), 0)
                FROM expense e
                WHERE e.business_day BETWEEN ?1 AND ?2
                  AND e.category_uid IN (SELECT c.uid FROM expense_category c WHERE c.code = 'salaries')
                  AND NOT EXISTS (SELECT 1 FROM expense_void v WHERE v.expense_uid = e.uid);
                """, statement => BindRange(statement, from, last));
            // The count is narrowed from the 64-bit scalar to int.
            return new WageTotals(Of(wages), Of(hand), (int)slips);
        });

    /// <summary>
    /// The live (not voided) payslips in the window, newest first, capped at <paramref name="limit"/>. The amount is the
    /// payslip's net less its commission; the line uid is the payslip's own.
    /// </summary>
    public IReadOnlyList<WageLine> StandingPayslips(DateOnly from, DateOnly last, int limit) =>
        writer.ReadInBackground(connection => CatalogRead.Many(connection,
            $"""
            SELECT 1, p.uid, p.document_number, p.staff_uid, p.staff_name, p.from_day, p.to_day, p.business_day,
                   p.occurred_at_utc, {Who("p.made_by_uid")}, p.net_e4 - p.commission_e4
            FROM payslip p
            WHERE p.business_day BETWEEN ?1 AND ?2
              AND NOT EXISTS (SELECT 1 FROM payslip_void v WHERE v.payslip_uid = p.uid)
            ORDER BY p.business_day DESC, p.occurred_at_utc DESC, p.document_number DESC
            LIMIT ?3;
            """,
            statement =>
            {
                // Unlike WageLines, a payslip with a void on any date, even after the last day, is
                // excluded here, and no negative rows appear.
                BindDay(statement, 1, from);
                BindDay(statement, 2, last);
                raw.sqlite3_bind_int(statement, 3, limit > 0 ? limit : DefaultLimit);
            },
            statement => new WageLine(WageLineKind.Payslip, Uid(statement, 1), Text(statement, 2),
                Uid(statement, 3), Text(statement, 4), Day(statement, 5), Day(statement, 6), Day(statement, 7), Instant(statement, 8),
                Text(statement, 9), Of(raw.sqlite3_column_int64(statement, 10)), Uid(statement, 1))));

    /// <summary>
    /// The count and amount of the live payslips in the window, the same figures as the rows of
    /// <see cref="StandingPayslips"/> without the limit.
    /// </summary>
    public (int Count, Money Total) StandingPayslipTotals(DateOnly from, DateOnly last) =>
        writer.ReadInBackground(connection =>
        {
            // An aggregate with no GROUP BY always yields one row, so taking [0] finds it. When
            // nothing matches, count is 0 and coalesce turns the null sum into 0.
            var (count, net) = CatalogRead.Many(connection,
                """
                SELECT count(*), coalesce(sum(p.net_e4 - p.commission_e4), 0)
                FROM payslip p
                WHERE p.business_day BETWEEN ?1 AND ?2
                  AND NOT EXISTS (SELECT 1 FROM payslip_void v WHERE v.payslip_uid = p.uid);
                """,
                statement => BindRange(statement, from, last),
                statement => (raw.sqlite3_column_int64(statement, 0), raw.sqlite3_column_int64(statement, 1)))[0];
            // The count is narrowed from the 64-bit result to int.
            return ((int)count, Of(net));
        });

    /// <summary>
    /// Whether the expense category is the salaries category, matched by its code; an unknown id is false.
    /// </summary>
    public bool IsSalariesCategory(Guid categoryUid) =>
        writer.Read(connection => PayDb.Scalar(connection, "SELECT count(*) FROM expense_category WHERE uid = ?1 AND code = 'salaries';",
            statement => SecurityRowStamp.BindUid(statement, 1, categoryUid)) > 0);

    /// <summary>
    /// The pay register: per staff the window's movements and the commission owed up to the last day, listed where any
    /// figure is not zero, and the same figures for the whole window with its number of payslips.
    /// </summary>
    public PayRegisterFigures PayRegister(DateOnly from, DateOnly last) =>
        writer.ReadInBackground(connection =>
        {
            // Per-staff sums over the shared movement rows. A group exists only when the staff has
            // at least one row, so these sums need no coalesce.
            var lines = CatalogRead.Many(connection,
                $"""
                WITH {Movements}
                SELECT staff_uid, sum(earned), sum(additions), sum(deductions), sum(recovered), sum(paid), sum(commission)
                FROM m GROUP BY staff_uid;
                """,
                statement => BindRange(statement, from, last),
                statement => (Staff: Uid(statement, 0), Earned: raw.sqlite3_column_int64(statement, 1), Additions: raw.sqlite3_column_int64(statement, 2),
                    Deductions: raw.sqlite3_column_int64(statement, 3), Recovered: raw.sqlite3_column_int64(statement, 4),
                    Paid: raw.sqlite3_column_int64(statement, 5), Commission: raw.sqlite3_column_int64(statement, 6)));
            // Commission owed is read from the ledger up to the last day, the same scope as the window's total below.
            var commission = CatalogRead.Many(connection,
                "SELECT staff_uid, sum(owed_delta_e4) FROM staff_pay_line WHERE business_day <= ?1 GROUP BY staff_uid;",
                statement => BindDay(statement, 1, last),
                statement => (Staff: Uid(statement, 0), Owed: raw.sqlite3_column_int64(statement, 1))).ToDictionary(pair => pair.Staff, pair => pair.Owed);
            // Built from the union of staff seen in window movements and staff with ledger lines;
            // Distinct lists each uid once in first-seen order.
            var sections = new List<PayRegisterLine>();
            foreach (var staff in lines.Select(each => each.Staff).Concat(commission.Keys).Distinct())
            {
                // A staff member found only in the ledger gets the default tuple, whose figures
                // are all zero.
                var let = lines.FirstOrDefault(each => each.Staff == staff);
                var (earned, additions, deductions, recovered, paid, commissionMove) = (let.Earned, let.Additions, let.Deductions, let.Recovered, let.Paid, let.Commission);
                // Zero when the staff member has no ledger line up to the last day.
                var owedMove = commission.GetValueOrDefault(staff);
                // A staff member whose figures are all zero is left out of the section.
                if (earned == 0 && additions == 0 && deductions == 0 && recovered == 0 && paid == 0 && commissionMove == 0 && owedMove == 0)
                    continue;
                // Owed commission from the ledger goes before the window's commission movement in
                // the line's argument order.
                sections.Add(new PayRegisterLine(staff, Of(earned), Of(additions), Of(deductions), Of(recovered), Of(paid), Of(owedMove),
                    Of(commissionMove)));
            }
            // Repeats the movement rows inline and also sums the payslips column, where each
            // payslip counts 1 and voids count 0. Coalesce keeps every total at 0 for an empty
            // window.
            var totals = CatalogRead.Many(connection, """
                WITH m(staff_uid, earned, additions, deductions, recovered, paid, payslips, commission) AS (
                  SELECT p.staff_uid, p.earned_e4 + p.corrections_e4, p.additions_e4, p.deductions_e4,
                         p.recovered_e4 + p.instalment_e4, 0, 1, p.commission_e4
                  FROM payslip p WHERE p.business_day BETWEEN ?1 AND ?2
                  UNION ALL
                  SELECT p.staff_uid, -(p.earned_e4 + p.corrections_e4), -p.additions_e4, -p.deductions_e4,
                         -(p.recovered_e4 + p.instalment_e4), 0, 0, -p.commission_e4
                  FROM payslip_void v JOIN payslip p ON p.uid = v.payslip_uid WHERE v.business_day BETWEEN ?1 AND ?2
                  UNION ALL
                  SELECT s.staff_uid, 0, 0, 0, 0, s.amount_e4, 0, 0
                  FROM staff_payment s WHERE s.business_day BETWEEN ?1 AND ?2
                )
                SELECT coalesce(sum(earned), 0), coalesce(sum(additions), 0), coalesce(sum(deductions), 0),
                       coalesce(sum(recovered), 0), coalesce(sum(paid), 0), coalesce(sum(payslips), 0), coalesce(sum(commission), 0)
                FROM m;
                """,
                statement => BindRange(statement, from, last),
                statement => (Earned: raw.sqlite3_column_int64(statement, 0), Additions: raw.sqlite3_column_int64(statement, 1),
                    Deductions: raw.sqlite3_column_int64(statement, 2), Recovered: raw.sqlite3_column_int64(statement, 3),
                    Paid: raw.sqlite3_column_int64(statement, 4), Payslips: raw.sqlite3_column_int64(statement, 5), Commission: raw.sqlite3_column_int64(statement, 6)))[0];
            // Owed commission across all staff, summed from the earliest ledger line up to the
            // last day rather than from the window's first day.
            var commissionWindow = PayDb.Scalar(connection, "SELECT coalesce(sum(owed_delta_e4), 0) FROM staff_pay_line WHERE business_day <= ?1;",
                statement => BindDay(statement, 1, last));
            // The totals line uses Guid.Empty as its staff uid. The per-staff sections omit
            // all-zero staff, which add nothing to any total.
            return new PayRegisterFigures(sections,
                new PayRegisterLine(Guid.Empty, Of(totals.Earned), Of(totals.Additions), Of(totals.Deductions),
                    Of(totals.Recovered), Of(totals.Paid), Of(commissionWindow), Of(totals.Commission)),
                (int)totals.Payslips);
        });

    /// <summary>
    /// The advance and loan balances from the ledger up to <paramref name="asAt"/>: per staff member where one is open,
    /// with that member's default instalment, and the totals over all staff.
    /// </summary>
    public AdvanceLoanFigures AdvancesAndLoans(DateOnly asAt) =>
        writer.ReadInBackground(connection =>
        {
            // HAVING keeps a staff member when either balance is nonzero. For example, advances of
            // +500 and -500 with no loan lines net to 0 and are left out.
            var balances = CatalogRead.Many(connection,
                """
                SELECT staff_uid, sum(advance_delta_e4), sum(loan_delta_e4)
                FROM staff_pay_line WHERE business_day <= ?1
                GROUP BY staff_uid
                HAVING sum(advance_delta_e4) <> 0 OR sum(loan_delta_e4) <> 0;
                """,
                statement => BindDay(statement, 1, asAt),
                statement => (Staff: Uid(statement, 0), Advance: raw.sqlite3_column_int64(statement, 1), Loan: raw.sqlite3_column_int64(statement, 2)));
            var lines = new List<AdvanceLoanLine>(balances.Count);
            // One DefaultInstalment lookup runs per listed staff member on the same connection, in
            // the order the balances query returned them.
            foreach (var (uid, advanceScaled, loanScaled) in balances)
                lines.Add(new AdvanceLoanLine(uid, Of(advanceScaled), Of(loanScaled), PayDb.DefaultInstalment(connection, uid, currency)));
            // Totals run over all ledger lines up to the day, including staff excluded by HAVING,
            // whose zero balances add nothing.
            var (totalAdvance, totalLoan) = CatalogRead.Many(connection,
                "SELECT coalesce(sum(advance_delta_e4), 0), coalesce(sum(loan_delta_e4), 0)\nFROM staff_pay_line WHERE business_day <= ?1;",
                statement => BindDay(statement, 1, asAt),
                statement => (Advance: raw.sqlite3_column_int64(statement, 0), Loan: raw.sqlite3_column_int64(statement, 1)))[0];
            // The lines hold only open balances, while the two totals cover every staff member.
            return new AdvanceLoanFigures(lines, Of(totalAdvance), Of(totalLoan));
        });

    /// <summary>
    /// Binds only ?1 and ?2. Queries that also use ?3 bind their limit separately, and ledger
    /// queries bind a single day as ?1 through BindDay.
    /// </summary>
    private static void BindRange(sqlite3_stmt statement, DateOnly from, DateOnly last)
    {
        BindDay(statement, 1, from);
        BindDay(statement, 2, last);
    }
}
