/*
 * Reads the staff pay ledger from SQLite: balances, payslips, payments, advances, loans, a running
 * statement and document headers. Every public method runs its queries inside one writer.Read
 * callback, except where it returns early on an empty key or an empty list. Amounts are stored as
 * scaled integers and turned into Money with the injected currency, and balance sums go through
 * BalanceSums.ToBalances. PayslipSelect with ReadPayslip, and PaymentSelect with ReadPayment,
 * serve both single-document reads and the registers, so a column's position must match in both.
 * AdvancesCovering and ChangesOf take an optional cutoff instant, which Payslip uses to replay
 * them as of the moment the pay was made.
 */
using System.Globalization;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.StaffPay;

/// <summary>The cash-wages balances and the pay registers, read from SQLite.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed class SqlitePayLedgerReader : IPayLedgerReader
{
    /// <summary>
    /// Only its Read method is used here; each public read passes it a callback that gets the
    /// connection.
    /// </summary>
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Attached to every amount this reader turns from scaled units into Money, and to every
    /// balance conversion.
    /// </summary>
    private readonly Currency currency;

    /// <summary>Whose uid this column carries, named for the screens that show it. An unknown one renders blank.</summary>
    private static string Who(string uidColumn) => $"coalesce((SELECT coalesce(nullif(u.display_name, ''), nullif(u.full_name, ''), u.username) FROM app_user u WHERE u.uid = {uidColumn}), '')";

    /// <summary>
    /// Only the writer is null-checked.
    /// </summary>
    public SqlitePayLedgerReader(DatastoreWriter writer, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
    }

    /// <summary>
    /// The summing itself is done by PayDb.Balances; this reader only converts the sums with its
    /// currency.
    /// </summary>
    public PayBalances BalancesOf(Guid staffUid) => writer.Read(connection => PayDb.Balances(connection, staffUid).ToBalances(currency));

    /// <summary>
    /// One grouped query over all staff. Staff with no pay lines are absent from the dictionary
    /// rather than mapped to zero. GROUP BY yields each uid once, so ToDictionary meets no
    /// duplicate key.
    /// </summary>
    public IReadOnlyDictionary<Guid, PayBalances> AllBalances() => writer.Read(connection => CatalogRead.Many(connection,
            "SELECT staff_uid, sum(owed_delta_e4), sum(advance_delta_e4), sum(loan_delta_e4)\nFROM staff_pay_line GROUP BY staff_uid;", null,
            statement => (uid: StaffPayColumns.Uid(statement, 0),
                sums: new BalanceSums(SQLitePCL.raw.sqlite3_column_int64(statement, 1),
                    SQLitePCL.raw.sqlite3_column_int64(statement, 2), SQLitePCL.raw.sqlite3_column_int64(statement, 3))))
        .ToDictionary(row => row.uid, row => row.sums.ToBalances(currency)));

    /// <summary>
    /// The instalment is looked up by PayDb.DefaultInstalment and returned in this reader's
    /// currency.
    /// </summary>
    public Money AgreedInstalment(Guid staffUid) => writer.Read(connection => PayDb.DefaultInstalment(connection, staffUid, currency));

    /// <summary>
    /// The loan rows and their standings come from PayDb.OutstandingLoans.
    /// </summary>
    public IReadOnlyList<LoanStanding> OutstandingLoans(Guid staffUid) => writer.Read(connection => PayDb.OutstandingLoans(connection, staffUid, currency));

    /// <summary>
    /// Holds each staff uid that has at least one staff_pay_entry row of kind 4. DISTINCT and the
    /// set both keep a uid once.
    /// </summary>
    public IReadOnlySet<Guid> OpeningEntered() => writer.Read(connection => CatalogRead
        .Many(connection, "SELECT DISTINCT staff_uid FROM staff_pay_entry WHERE kind = 4;", null, statement => StaffPayColumns.Uid(statement, 0))
        .ToHashSet());

    /// <summary>
    /// When several final-pay rows exist for the staff, the one with the highest rowid, the last
    /// inserted, is returned. With none, the result is null.
    /// </summary>
    public FinalPayRecord? FinalPayOf(Guid staffUid) => writer.Read(connection => CatalogRead.One(connection,
        "SELECT uid, last_day, advance_left_e4, loan_left_e4 FROM staff_final_pay\nWHERE staff_uid = ?1 ORDER BY rowid DESC LIMIT 1;",
        statement => SecurityRowStamp.BindUid(statement, 1, staffUid),
        statement => new FinalPayRecord(StaffPayColumns.Uid(statement, 0), StaffPayColumns.Day(statement, 1),
            Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 2), currency),
            Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 3), currency))));

    public Guid? FinalPayOfRequest(Guid requestKey)
    {
        // An empty request key returns null without touching the database.
        if (requestKey == Guid.Empty) return null;
        // The last argument is false here, while PayslipOfRequest passes true; the lookup is done
        // by PayDb.Earlier.
        var earlier = writer.Read(connection => PayDb.Earlier(connection, "staff_final_pay", requestKey, false));
        // Only the uid part of the earlier hit is returned; with no hit the result is null.
        return earlier?.Item1;
    }

    /// <summary>
    /// Gives the advances that the held amount covers, with no time cutoff.
    /// </summary>
    public IReadOnlyList<HeldAdvance> HeldAdvances(Guid staffUid, Money held) => writer.Read(connection => AdvancesCovering(connection, staffUid, held));

    /// <summary>
    /// Gives the latest mark of each listed day, with no time cutoff. Days never marked are absent
    /// from the result.
    /// </summary>
    public IReadOnlyDictionary<DateOnly, DayChange> DayChanges(Guid staffUid, IReadOnlyList<DateOnly> days) =>
        writer.Read(connection => ChangesOf(connection, staffUid, days));

    /// <summary>The advances a pay out of <paramref name="held"/> covers, the latest first.</summary>
    private List<HeldAdvance> AdvancesCovering(DatastoreConnection connection, Guid staffUid, Money held, long? beforeUtc = null)
    {
        // A zero or negative held amount covers nothing, and no query runs.
        if (held.ScaledUnits <= 0) return new List<HeldAdvance>();
        // Advances come newest first (ties broken by business_number), so the held amount is spent
        // on the latest advances before older ones.
        var advances = CatalogRead.Many(connection,
            "SELECT document_number, business_day, note, amount_e4 FROM staff_advance\n" +
            "WHERE staff_uid = ?1 AND (?2 IS NULL OR occurred_at_utc <= ?2)\n" +
            "ORDER BY occurred_at_utc DESC, business_number DESC;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, staffUid);
                // Binding NULL makes the "?2 IS NULL" test true, so every advance of the staff
                // qualifies.
                if (beforeUtc is { } at) SQLitePCL.raw.sqlite3_bind_int64(statement, 2, at);
                else SQLitePCL.raw.sqlite3_bind_null(statement, 2);
            },
            statement => (number: StaffPayColumns.Text(statement, 0), day: StaffPayColumns.Day(statement, 1),
                note: StaffPayColumns.Text(statement, 2), scaled: SQLitePCL.raw.sqlite3_column_int64(statement, 3)));

        // Each advance takes what is left, up to its own amount. Example: held 150 against
        // advances of 100, 80 and 50 (newest first) gives 100, then 50 out of the 80, and the
        // third is never reached.
        var result = new List<HeldAdvance>();
        var covered = held.ScaledUnits;
        foreach (var advance in advances)
        {
            // Stops once the held amount is used up, so later (older) advances get no entry at
            // all.
            if (covered <= 0) break;
            // An advance larger than the remainder is cut to the remainder, so the entries never
            // add up to more than the held amount.
            var part = Math.Min(covered, advance.scaled);
            result.Add(new HeldAdvance(advance.number, advance.day, advance.note, Money.FromScaledUnits(part, currency)));
            covered -= part;
        }
        return result;
    }

    /// <summary>Who last marked each of these days, and on which business day.</summary>
    private static Dictionary<DateOnly, DayChange> ChangesOf(DatastoreConnection connection, Guid staffUid, IReadOnlyList<DateOnly> days, long? atOrBeforeUtc = null)
    {
        // Runs one query per distinct day. A day with no mark in range gets no key, so callers
        // must treat a missing key as "never marked".
        var result = new Dictionary<DateOnly, DayChange>();
        // Distinct keeps a repeated day from being queried twice.
        foreach (var day in days.Distinct())
        {
            // The row with the highest revision wins, limited to marks at or before the cutoff
            // when one is given. The first column is the marker's name through Who, blank when the
            // uid is unknown.
            var change = CatalogRead.One(connection,
                $"SELECT {Who("m.marked_by_uid")}, m.business_day FROM attendance_mark m\n" +
                "WHERE m.staff_uid = ?1 AND m.day = ?2 AND (?3 IS NULL OR m.occurred_at_utc <= ?3)\n" +
                "ORDER BY m.revision DESC LIMIT 1;",
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, staffUid);
                    StaffPayColumns.BindDay(statement, 2, day);
                    if (atOrBeforeUtc is { } at) SQLitePCL.raw.sqlite3_bind_int64(statement, 3, at);
                    else SQLitePCL.raw.sqlite3_bind_null(statement, 3);
                },
                statement => new DayChange(StaffPayColumns.Text(statement, 0), StaffPayColumns.Day(statement, 1)));
            // CatalogRead.One gives null when no row matched, and that day is then left out.
            if (change is not null) result[day] = change;
        }
        return result;
    }

    /// <summary>
    /// Voided payslips, those with a payslip_void row, are left out. The rest come in ascending
    /// business_number.
    /// </summary>
    public IReadOnlyList<StandingPayslip> StandingPayslips(Guid staffUid) => writer.Read(connection => CatalogRead.Many(connection,
        "SELECT p.uid, p.document_number, p.business_number, p.from_day, p.to_day\nFROM payslip p\n" +
        "WHERE p.staff_uid = ?1 AND NOT EXISTS (SELECT 1 FROM payslip_void v WHERE v.payslip_uid = p.uid)\nORDER BY p.business_number;",
        statement => SecurityRowStamp.BindUid(statement, 1, staffUid),
        statement => new StandingPayslip(StaffPayColumns.Uid(statement, 0), StaffPayColumns.Text(statement, 1),
            SQLitePCL.raw.sqlite3_column_int64(statement, 2), StaffPayColumns.Day(statement, 3), StaffPayColumns.Day(statement, 4))));

    /// <summary>
    /// Sums payslip_line amounts per period_start, counting only lines with origin 1 and kind 1
    /// that have a period_start. Lines of voided payslips are excluded, and periods come in
    /// ascending order.
    /// </summary>
    public IReadOnlyList<PeriodShare> EarlierShares(Guid staffUid) => writer.Read(connection => CatalogRead.Many(connection,
        "SELECT l.period_start, coalesce(sum(l.amount_e4), 0)\nFROM payslip_line l JOIN payslip p ON p.uid = l.payslip_uid\n" +
        "WHERE p.staff_uid = ?1 AND l.origin = 1 AND l.kind = 1 AND l.period_start IS NOT NULL\n" +
        "  AND NOT EXISTS (SELECT 1 FROM payslip_void v WHERE v.payslip_uid = p.uid)\nGROUP BY l.period_start ORDER BY l.period_start;",
        statement => SecurityRowStamp.BindUid(statement, 1, staffUid),
        statement => new PeriodShare(StaffPayColumns.Day(statement, 0), Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 1), currency))));

    /// <summary>
    /// Counts the basis rows that took effect on or before the day, inclusive. The count from
    /// Scalar is narrowed to int.
    /// </summary>
    public int BasisRowsThrough(Guid staffUid, DateOnly day) => (int)writer.Read(connection => PayDb.Scalar(connection,
        "SELECT count(*) FROM staff_pay_basis WHERE staff_uid = ?1 AND effective_from <= ?2;",
        statement => { SecurityRowStamp.BindUid(statement, 1, staffUid); StaffPayColumns.BindDay(statement, 2, day); }));

    public (Guid, string)? PayslipOfRequest(Guid requestKey)
    {
        // An empty request key returns null without querying.
        if (requestKey == Guid.Empty) return null;
        // Here PayDb.Earlier is asked, through the true flag, for the second value as well, and
        // both are returned.
        var hit = writer.Read(connection => PayDb.Earlier(connection, "payslip", requestKey, true));
        return hit is { } found ? (found.Item1, found.Item2) : null;
    }

    /// <summary>
    /// Builds the whole detail inside one Read callback: header, lines, days, payment, balances,
    /// basis, day changes and covered advances, in that order.
    /// </summary>
    public PayslipDetail? Payslip(Guid payslipUid) => writer.Read(connection =>
    {
        // Without a header row the detail is null, and none of the later queries run.
        var payslip = CatalogRead.One(connection, PayslipSelect + " WHERE p.uid = ?1;", statement => SecurityRowStamp.BindUid(statement, 1, payslipUid), ReadPayslip);
        if (payslip is null) return null;

        // Lines come back in seq order, and their column positions must match ReadLine.
        var lines = CatalogRead.Many(connection,
            "SELECT seq, origin, kind, label, note, from_day, to_day, amount_e4, adjustment_e4, days_x100, minutes,\n" +
            "       working_days, period_working_days, period_start, salary_e4, rate, divisor, split_mode,\n" +
            "       split_days_in_month, split_weekly_days, split_value, multiplier, earlier_shares_e4, is_completion,\n" +
            "       was_status, now_status,\n" +
            "       commission_earned_count, commission_earned_e4, commission_reversed_count, commission_reversed_e4,\n" +
            "       not_marked_days_x100, not_marked_e4\nFROM payslip_line WHERE payslip_uid = ?1 ORDER BY seq;",
            statement => SecurityRowStamp.BindUid(statement, 1, payslipUid), ReadLine);

        // Days are ordered by purpose first, then by day.
        var days = CatalogRead.Many(connection,
            "SELECT day, purpose, status, minutes, exit_missing, is_week_off, is_holiday, not_marked_paid\n" +
            "FROM payslip_day WHERE payslip_uid = ?1 ORDER BY purpose, day;",
            statement => SecurityRowStamp.BindUid(statement, 1, payslipUid),
            statement =>
            {
                var day = StaffPayColumns.Day(statement, 0);
                // Status and paid-when-unmarked may be NULL and stay null in the record instead of
                // becoming 0 or false.
                var status = SecurityRowStamp.ReadNullableInt(statement, 2);
                var notMarkedPaid = SecurityRowStamp.ReadNullableInt(statement, 7);
                // The record's boolean is true only for purpose 2. A stored 1 maps to true for
                // each flag column, and any other value maps to false.
                return new PayslipDayRecord(day, SQLitePCL.raw.sqlite3_column_int(statement, 1) == 2, new DayFact(day,
                    status is { } value ? (DayStatus)value : null, SecurityRowStamp.ReadNullableInt(statement, 3),
                    SQLitePCL.raw.sqlite3_column_int(statement, 4) == 1, SQLitePCL.raw.sqlite3_column_int(statement, 5) == 1,
                    SQLitePCL.raw.sqlite3_column_int(statement, 6) == 1, null,
                    notMarkedPaid is { } paid ? paid == 1 : null));
            });

        // The payment is null when the payslip has none, and the balance query below relies on
        // that null check through payment?.Uid.
        var payment = CatalogRead.One(connection, PaymentSelect + " WHERE s.payslip_uid = ?1;", statement => SecurityRowStamp.BindUid(statement, 1, payslipUid), ReadPayment);

        // The balances as they stood after its own lines, its payment's as well once it has been paid.
        var own = CatalogRead.One(connection,
            "SELECT coalesce(sum(owed_delta_e4), 0), coalesce(sum(advance_delta_e4), 0), coalesce(sum(loan_delta_e4), 0)\n" +
            "FROM staff_pay_line\nWHERE staff_uid = ?1\n  AND rowid <= (SELECT coalesce(max(rowid), 0) FROM staff_pay_line WHERE document_uid IN (?2, ?3));",
            statement => { SecurityRowStamp.BindUid(statement, 1, payslip.StaffUid); SecurityRowStamp.BindUid(statement, 2, payslipUid); SecurityRowStamp.BindUid(statement, 3, payment?.Uid ?? Guid.Empty); },
            statement => new BalanceSums(SQLitePCL.raw.sqlite3_column_int64(statement, 0),
                SQLitePCL.raw.sqlite3_column_int64(statement, 1), SQLitePCL.raw.sqlite3_column_int64(statement, 2)))
            ?? new BalanceSums(0, 0, 0);
        // A payslip whose basis_kind is NULL has no basis, and the result is null.
        var basis = CatalogRead.One(connection,
            "SELECT basis_kind, basis_amount_e4, basis_from, overtime_multiplier, overtime_per_hour_e4 FROM payslip WHERE uid = ?1 AND basis_kind IS NOT NULL;",
            statement => SecurityRowStamp.BindUid(statement, 1, payslipUid),
            statement =>
            {
                var kind = SQLitePCL.raw.sqlite3_column_int(statement, 0);
                var amount = Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 1), currency);
                var effectiveFrom = StaffPayColumns.Day(statement, 2);
                // The overtime multiplier is stored as text and parsed with the invariant culture,
                // so the decimal separator does not depend on the machine. NULL gives no
                // multiplier.
                var multiplier = SQLitePCL.raw.sqlite3_column_type(statement, 3) == SQLitePCL.raw.SQLITE_NULL
                    ? (decimal?)null : decimal.Parse(StaffPayColumns.Text(statement, 3), CultureInfo.InvariantCulture);
                var overtime = CatalogRead.NullableMoney(statement, 4, currency);
                return new PayslipBasis((PayBasisKind)kind, amount, effectiveFrom, multiplier, overtime);
            });

        // As of the moment the pay was made: who changed the adjusted days, and the advances its recovery covered.
        long at = payslip.MadeAt.ToUnixTimeSeconds();
        // Only correction lines are looked up, keyed by each line's From day, and only marks made
        // at or before the payslip's own time count.
        var changes = ChangesOf(connection, payslip.StaffUid,
            lines.Where(line => line.Origin == PayslipLineOrigin.Correction).Select(line => line.From).ToList(), at);
        // Reruns the newest-first allocation with the payslip's recovered amount, counting only
        // advances made at or before the payslip's time, the same second included.
        var advances = AdvancesCovering(connection, payslip.StaffUid, payslip.Recovered, at);
        // The balances come from the summing query above; with no matching lines, max(rowid) falls
        // to 0 and every sum is 0.
        return new PayslipDetail(payslip, lines, days, payment, own.ToBalances(currency), basis, changes, advances);
    });

    /// <summary>
    /// The payslip register lists newest business day first and includes voided payslips, whose
    /// void part is filled.
    /// </summary>
    public IReadOnlyList<PayslipRecord> Payslips(PayRegisterQuery query) => Register(PayslipSelect, "p.business_day", "p.staff_uid",
        "ORDER BY p.business_day DESC, p.business_number DESC", query, ReadPayslip);

    /// <summary>
    /// The payment register lists newest business day first, using the same row reader as the
    /// single payslip detail.
    /// </summary>
    public IReadOnlyList<StaffPaymentRecord> Payments(PayRegisterQuery query) => Register(PaymentSelect, "s.business_day", "s.staff_uid",
        "ORDER BY s.business_day DESC, s.business_number DESC", query, ReadPayment);

    /// <summary>
    /// Column positions follow AdvanceSelect. Column 7 is the note and 8 is the giver's display
    /// name.
    /// </summary>
    public IReadOnlyList<StaffAdvanceRecord> Advances(PayRegisterQuery query) => Register(AdvanceSelect, "a.business_day", "a.staff_uid",
        "ORDER BY a.business_day DESC, a.business_number DESC", query, statement => new StaffAdvanceRecord(
            StaffPayColumns.Uid(statement, 0), StaffPayColumns.Text(statement, 1), StaffPayColumns.Uid(statement, 2),
            StaffPayColumns.Text(statement, 3), StaffPayColumns.Uid(statement, 4), StaffPayColumns.Text(statement, 5),
            Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 6), currency), StaffPayColumns.Text(statement, 7),
            StaffPayColumns.Text(statement, 8), StaffPayColumns.Instant(statement, 9), StaffPayColumns.Day(statement, 10)));

    /// <summary>
    /// Column positions follow LoanSelect. Column 7 is the instalment, 8 the start day and 11 the
    /// occurred-at instant.
    /// </summary>
    public IReadOnlyList<StaffLoanRecord> Loans(PayRegisterQuery query) => Register(LoanSelect, "a.business_day", "a.staff_uid",
        "ORDER BY a.business_day DESC, a.business_number DESC", query, statement => new StaffLoanRecord(
            StaffPayColumns.Uid(statement, 0), StaffPayColumns.Text(statement, 1), StaffPayColumns.Uid(statement, 2),
            StaffPayColumns.Text(statement, 3), StaffPayColumns.Uid(statement, 4), StaffPayColumns.Text(statement, 5),
            Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 6), currency),
            Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 7), currency), StaffPayColumns.Day(statement, 8),
            StaffPayColumns.Text(statement, 9), StaffPayColumns.Text(statement, 10), StaffPayColumns.Instant(statement, 11), StaffPayColumns.Day(statement, 12)));

    /// <summary>The shared shape of the register reads: one place for the limit, the day span and the staff scope.</summary>
    private IReadOnlyList<T> Register<T>(string select, string dayColumn, string staffColumn, string order,
        PayRegisterQuery query, Func<SQLitePCL.sqlite3_stmt, T> read)
    {
        // Without a limit of its own, a register shows the latest hundred rows.
        var limit = query.Limit > 0 ? query.Limit : 100;
        // BETWEEN includes both end days, which are bound as DateOnly day numbers. A null staff
        // uid binds NULL, and the register then spans all staff.
        return writer.Read(connection => CatalogRead.Many(connection,
            $"{select}\nWHERE {dayColumn} BETWEEN ?1 AND ?2 AND (?3 IS NULL OR {staffColumn} = ?3)\n{order}\nLIMIT ?4;",
            statement =>
            {
                // Binding positions 1 to 4 must match the ?1 to ?4 placeholders in the composed
                // SQL.
                SQLitePCL.raw.sqlite3_bind_int(statement, 1, query.From.DayNumber);
                SQLitePCL.raw.sqlite3_bind_int(statement, 2, query.To.DayNumber);
                CatalogRead.BindNullableUid(statement, 3, query.StaffUid);
                SQLitePCL.raw.sqlite3_bind_int(statement, 4, limit);
            }, read));
    }

    /// <summary>
    /// Column positions follow PayslipSelect: 0 to 16 are the payslip, 17 to 21 the optional void,
    /// and 22 the commission.
    /// </summary>
    private PayslipRecord ReadPayslip(SQLitePCL.sqlite3_stmt statement)
    {
        // The void record exists only when the LEFT JOIN found a payslip_void row, which is
        // detected by its uid column being non-NULL.
        PayslipVoidRecord? voided = SQLitePCL.raw.sqlite3_column_type(statement, 17) == SQLitePCL.raw.SQLITE_NULL
            ? null
            : new PayslipVoidRecord(StaffPayColumns.Uid(statement, 17), StaffPayColumns.Text(statement, 18),
                Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 19), currency), StaffPayColumns.Text(statement, 20),
                StaffPayColumns.Instant(statement, 21));
        return new PayslipRecord(
            StaffPayColumns.Uid(statement, 0), StaffPayColumns.Text(statement, 1), StaffPayColumns.Uid(statement, 2),
            StaffPayColumns.Text(statement, 3), StaffPayColumns.Day(statement, 4), StaffPayColumns.Day(statement, 5),
            Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 6), currency),
            Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 7), currency),
            Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 8), currency),
            Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 9), currency),
            Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 10), currency),
            Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 11), currency),
            Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 12), currency),
            Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 13), currency),
            StaffPayColumns.Text(statement, 14), StaffPayColumns.Instant(statement, 15), StaffPayColumns.Day(statement, 16), voided,
            Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 22), currency));
    }

    /// <summary>
    /// Column positions follow PaymentSelect. The payslip uid (2) may be NULL, while the payslip
    /// number (3) is coalesced to blank.
    /// </summary>
    private StaffPaymentRecord ReadPayment(SQLitePCL.sqlite3_stmt statement) => new(
        StaffPayColumns.Uid(statement, 0), StaffPayColumns.Text(statement, 1), CatalogRead.NullableUid(statement, 2), StaffPayColumns.Text(statement, 3),
        StaffPayColumns.Uid(statement, 4), StaffPayColumns.Text(statement, 5), StaffPayColumns.Uid(statement, 6), StaffPayColumns.Text(statement, 7),
        Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 8), currency),
        Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 9), currency),
        Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 10), currency),
        StaffPayColumns.Text(statement, 11), StaffPayColumns.Instant(statement, 12), StaffPayColumns.Day(statement, 13));

    /// <summary>
    /// Column positions follow the line query in Payslip, and a change to either must be made to
    /// both.
    /// </summary>
    private PayslipLineRecord ReadLine(SQLitePCL.sqlite3_stmt statement)
    {
        // Kind 0 reads as no kind, and kind 14 alone carries the commission working built from
        // columns 26 to 29.
        var kind = SQLitePCL.raw.sqlite3_column_int(statement, 2);
        // A NULL split mode gives no month divisor, and columns 18 to 20 are then ignored.
        var splitMode = SecurityRowStamp.ReadNullableInt(statement, 17);
        var wasStatus = SecurityRowStamp.ReadNullableInt(statement, 24);
        var nowStatus = SecurityRowStamp.ReadNullableInt(statement, 25);
        // The daily rate and the multiplier are stored as text and parsed with the invariant
        // culture.
        var dailyRate = decimal.Parse(StaffPayColumns.Text(statement, 15), CultureInfo.InvariantCulture);
        var multiplier = decimal.Parse(StaffPayColumns.Text(statement, 21), CultureInfo.InvariantCulture);
        // Day counts are stored in hundredths, so 250 reads as 2.5 days. The period start is a
        // nullable day number.
        return new PayslipLineRecord(SQLitePCL.raw.sqlite3_column_int(statement, 0), (PayslipLineOrigin)SQLitePCL.raw.sqlite3_column_int(statement, 1),
            kind == 0 ? null : (PayLineKind)kind, StaffPayColumns.Text(statement, 3), StaffPayColumns.Text(statement, 4),
            StaffPayColumns.Day(statement, 5), StaffPayColumns.Day(statement, 6),
            Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 7), currency),
            Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 8), currency),
            SQLitePCL.raw.sqlite3_column_int64(statement, 9) / 100m,
            SQLitePCL.raw.sqlite3_column_int(statement, 10), SQLitePCL.raw.sqlite3_column_int(statement, 11),
            SQLitePCL.raw.sqlite3_column_int(statement, 12), SecurityRowStamp.ReadNullableInt(statement, 13) is { } day ? DateOnly.FromDayNumber(day) : null,
            CatalogRead.NullableMoney(statement, 14, currency), dailyRate,
            SQLitePCL.raw.sqlite3_column_int(statement, 16),
            splitMode is { } mode
                ? new MonthDivisor((MonthSplitMode)mode, SQLitePCL.raw.sqlite3_column_int(statement, 18), SQLitePCL.raw.sqlite3_column_int(statement, 19),
                    SQLitePCL.raw.sqlite3_column_int(statement, 20))
                : null,
            multiplier, CatalogRead.NullableMoney(statement, 22, currency), SQLitePCL.raw.sqlite3_column_int(statement, 23) == 1,
            wasStatus is { } was ? (DayStatus)was : null,
            nowStatus is { } now ? (DayStatus)now : null,
            kind == 14 ? new CommissionWorking(SQLitePCL.raw.sqlite3_column_int(statement, 26), Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 27), currency),
                SQLitePCL.raw.sqlite3_column_int(statement, 28), Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 29), currency)) : null,
            // Unmarked days in hundredths, like the worked days.
            SQLitePCL.raw.sqlite3_column_int64(statement, 30) / 100m,
            // None when no day went unmarked.
            SQLitePCL.raw.sqlite3_column_int64(statement, 30) <= 0 ? null : Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 31), currency));
    }

    /// <summary>
    /// The LEFT JOIN keeps payslips that have no void. Column 13 is the total paid against the
    /// payslip, 0 when no payment exists.
    /// </summary>
    private static readonly string PayslipSelect = $"""
        SELECT p.uid, p.document_number, p.staff_uid, p.staff_name, p.from_day, p.to_day,
               p.earned_e4, p.corrections_e4, p.additions_e4, p.deductions_e4, p.net_e4, p.recovered_e4, p.instalment_e4,
               coalesce((SELECT sum(s.amount_e4) FROM staff_payment s WHERE s.payslip_uid = p.uid), 0),
               {Who("p.made_by_uid")},
               p.occurred_at_utc, p.business_day,
               v.uid, v.reason, v.reclassified_e4,
               {Who("v.voided_by_uid")},
               v.occurred_at_utc,
               p.commission_e4
        FROM payslip p
        LEFT JOIN payslip_void v ON v.payslip_uid = p.uid
        """;

    /// <summary>
    /// The LEFT JOIN keeps payments that have no payslip, and their payslip number reads as blank.
    /// </summary>
    private static readonly string PaymentSelect = $"""
        SELECT s.uid, s.document_number, s.payslip_uid, coalesce(p.document_number, ''), s.staff_uid, s.staff_name,
               s.account_uid, s.account_name, s.amount_e4, s.owed_part_e4, s.advance_part_e4,
               {Who("s.paid_by_uid")},
               s.occurred_at_utc, s.business_day
        FROM staff_payment s
        LEFT JOIN payslip p ON p.uid = s.payslip_uid
        """;

    /// <summary>
    /// Column order here is what the Advances row reader indexes, from 0 to 10.
    /// </summary>
    private static readonly string AdvanceSelect = $"""
        SELECT a.uid, a.document_number, a.staff_uid, a.staff_name, a.account_uid, a.account_name, a.amount_e4, a.note,
               {Who("a.given_by_uid")},
               a.occurred_at_utc, a.business_day
        FROM staff_advance a
        """;

    /// <summary>
    /// Column order here is what the Loans row reader indexes, from 0 to 12.
    /// </summary>
    private static readonly string LoanSelect = $"""
        SELECT a.uid, a.document_number, a.staff_uid, a.staff_name, a.account_uid, a.account_name, a.amount_e4, a.instalment_e4,
               a.starts_on, a.note,
               {Who("a.given_by_uid")},
               a.occurred_at_utc, a.business_day
        FROM staff_loan a
        """;

    // ---- The Statement: every move the ledger holds, each carrying its document type and uid ----

    public IReadOnlyList<PayStatementLine> Statement(Guid staffUid) => writer.Read(connection =>
    {
        // Rows come in rowid order, that is insertion order, which the running balances below
        // depend on. The CASE picks a display number per document type, and any other type gets a
        // blank.
        var rows = CatalogRead.Many(connection,
            "SELECT l.entry_type, l.document_type, l.document_uid,\n" +
            "       CASE l.document_type\n" +
            "         WHEN 24 THEN coalesce((SELECT p.document_number FROM payslip p WHERE p.uid = l.document_uid), '')\n" +
            "         WHEN 25 THEN coalesce((SELECT s.document_number FROM staff_payment s WHERE s.uid = l.document_uid), '')\n" +
            "         WHEN 26 THEN coalesce((SELECT a.document_number FROM staff_advance a WHERE a.uid = l.document_uid), '')\n" +
            "         WHEN 27 THEN coalesce((SELECT a.document_number FROM staff_loan a WHERE a.uid = l.document_uid), '')\n" +
            @"         WHEN 97 THEN coalesce((SELECT v.payslip_number FROM payslip_void v WHERE v.uid = l.document_uid), '')
         ELSE ''
       END,
       l.amount_e4, l.owed_delta_e4, l.advance_delta_e4, l.loan_delta_e4, l.account_name,
       " + Who("l.by_uid") + @",
       l.occurred_at_utc, l.business_day
FROM staff_pay_line l
WHERE l.staff_uid = ?1
ORDER BY l.rowid;",
            statement => SecurityRowStamp.BindUid(statement, 1, staffUid),
            statement => new StatementRow((PayEntryType)SQLitePCL.raw.sqlite3_column_int(statement, 0), SQLitePCL.raw.sqlite3_column_int(statement, 1),
                StaffPayColumns.Uid(statement, 2), StaffPayColumns.Text(statement, 3), SQLitePCL.raw.sqlite3_column_int64(statement, 4),
                SQLitePCL.raw.sqlite3_column_int64(statement, 5), SQLitePCL.raw.sqlite3_column_int64(statement, 6), SQLitePCL.raw.sqlite3_column_int64(statement, 7),
                StaffPayColumns.Text(statement, 8), StaffPayColumns.Text(statement, 9), StaffPayColumns.Instant(statement, 10),
                StaffPayColumns.Day(statement, 11)));

        // The running totals start at zero and add each row's deltas in order. Example: owed
        // deltas of +500 then -200 give running owed values of 500 and 300.
        var lines = new List<PayStatementLine>(rows.Count);
        var runningOwed = 0L;
        var runningAdvance = 0L;
        var runningLoan = 0L;
        foreach (var row in rows)
        {
            runningOwed += row.Owed;
            runningAdvance += row.Advance;
            runningLoan += row.Loan;
            // Each line carries both its own deltas and the balances after it, and the latter are
            // correct only because every earlier row was added first.
            lines.Add(new PayStatementLine(row.Entry, row.DocumentType, row.DocumentUid, row.Number,
                Money.FromScaledUnits(row.Amount, currency), Money.FromScaledUnits(row.Owed, currency),
                Money.FromScaledUnits(row.Advance, currency), Money.FromScaledUnits(row.Loan, currency),
                row.AccountName, row.ByName, row.At, row.BusinessDay,
                new BalanceSums(runningOwed, runningAdvance, runningLoan).ToBalances(currency)));
        }
        // The cast makes the callback return the declared list type rather than List.
        return (IReadOnlyList<PayStatementLine>)lines;
    });

    /// <summary>One ledger move, before the amounts become Money.  Its display number is the view's CASE, per document type.</summary>
    private sealed record StatementRow(PayEntryType Entry, int DocumentType, Guid DocumentUid, string Number,
        long Amount, long Owed, long Advance, long Loan, string AccountName, string ByName, DateTimeOffset At, DateOnly BusinessDay);

    // ---- The headers behind the entries and the exports ----

    public IReadOnlyList<PayDocumentRef> DocumentsOf(IReadOnlyList<(int, Guid)> sources)
    {
        // A null list throws. An empty one returns an empty array without opening a read.
        ArgumentNullException.ThrowIfNull(sources);
        if (sources.Count == 0) return Array.Empty<PayDocumentRef>();
        return writer.Read(connection =>
        {
            var result = new List<PayDocumentRef>(sources.Count);
            // Distinct drops repeated (type, uid) pairs, so each document is read and returned
            // once.
            foreach (var (type, uid) in sources.Distinct())
            {
                // The type picks both the table and where the period comes from: payments take it
                // from their payslip through a LEFT JOIN, and advances, loans and types 94 to 96
                // have none.
                var query = type switch
                {
                    (int)PayLineDocument.Payslip => "SELECT document_number, staff_uid, staff_name, from_day, to_day, uid FROM payslip WHERE uid = ?1;",
                    (int)PayLineDocument.Payment => "SELECT s.document_number, s.staff_uid, s.staff_name, p.from_day, p.to_day, s.payslip_uid FROM staff_payment s LEFT JOIN payslip p ON p.uid = s.payslip_uid WHERE s.uid = ?1;",
                    (int)PayLineDocument.Advance => "SELECT document_number, staff_uid, staff_name, NULL, NULL, NULL FROM staff_advance WHERE uid = ?1;",
                    (int)PayLineDocument.Loan => "SELECT document_number, staff_uid, staff_name, NULL, NULL, NULL FROM staff_loan WHERE uid = ?1;",
                    // An “other” line names its document none of the four ways, so here its number is blank.
                    >= 94 and <= 96 => "SELECT '', staff_uid, staff_name, NULL, NULL, NULL FROM staff_pay_entry WHERE uid = ?1;",
                    (int)PayLineDocument.VoidedPayslip => "SELECT v.payslip_number, v.staff_uid, v.staff_name, p.from_day, p.to_day, v.payslip_uid FROM payslip_void v JOIN payslip p ON p.uid = v.payslip_uid WHERE v.uid = ?1;",
                    _ => null,
                };
                // An unrecognised type is skipped rather than failing the whole read.
                if (query is null) continue;
                // NULL period or payslip-uid columns become null rather than a default day or uid.
                var document = CatalogRead.One(connection, query,
                    statement => SecurityRowStamp.BindUid(statement, 1, uid),
                    statement => new PayDocumentRef(type, uid, StaffPayColumns.Text(statement, 0),
                        StaffPayColumns.Uid(statement, 1), StaffPayColumns.Text(statement, 2),
                        SQLitePCL.raw.sqlite3_column_type(statement, 3) == SQLitePCL.raw.SQLITE_NULL ? null : StaffPayColumns.Day(statement, 3),
                        SQLitePCL.raw.sqlite3_column_type(statement, 4) == SQLitePCL.raw.SQLITE_NULL ? null : StaffPayColumns.Day(statement, 4),
                        SQLitePCL.raw.sqlite3_column_type(statement, 5) == SQLitePCL.raw.SQLITE_NULL ? null : StaffPayColumns.Uid(statement, 5)));
                // A uid with no matching row is skipped, so the result can be shorter than the
                // input.
                if (document is not null) result.Add(document);
            }
            // The cast makes the callback return the declared list type.
            return (IReadOnlyList< PayDocumentRef>)result;
        });
    }
}
