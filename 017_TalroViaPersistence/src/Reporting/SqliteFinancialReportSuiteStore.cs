/*
 * Answers the financial report queries against the SQLite datastore: expense summary and detail,
 * cash by day and register, the cheque register, open receivables, expense facts, moves between
 * own cash and bank accounts, document numbers and outstanding supplier payables. Each public read
 * hands a callback to the writer's ReadInBackground, which prepares raw SQLite statements, binds
 * parameters and maps the columns into report records. Amounts are stored as scaled integers and
 * turned into Money in the store's currency. Shared SQL fragments and the Bind helper fix one
 * parameter layout: ?1 and ?2 are the inclusive day range and ?3/?4 the optional branch, and the
 * cash queries add ?5 to ?8. List reports fetch one row past the limit to detect truncation, while
 * their totals and counts come from separate aggregate queries over the same filter.
 */
namespace TalroVia.Persistence.Reporting;

using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Payments;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

/// <summary>
/// Read-only queries behind the financial reports, run through the datastore writer.
/// </summary>
[EditionFeature(Feature.Reporting)]
public sealed class SqliteFinancialReportSuiteStore : IFinancialReportSuiteStore
{
    /// <summary>
    /// Account code for cash. ReadExpenseFacts puts it straight into the SQL text, and BindCash
    /// binds it as parameter ?5.
    /// </summary>
    private const int CashAccount = 1000;
    /// <summary>
    /// Values compared with party_ledger.party_kind. ReadOpenReceivables uses the customer value
    /// and ReadPayablesOutstanding the supplier one.
    /// </summary>
    private const int CustomerParty = 0;
    private const int SupplierParty = 1;

    /// <summary>
    /// Built once when the type initializes: the invariant-culture codes of every chart account in
    /// the CashAndBank section, joined with commas for the IN list in ReadOwnMoves.
    /// </summary>
    private static readonly string CashAndBankCodes = string.Join(
        ", ",
        ChartOfAccounts.All
            .Where(account => account.Section == StatementSection.CashAndBank)
            .Select(account => account.Code.ToString(System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>
    /// Tables that carry a document number, each paired with the column that holds it.
    /// ReadDocumentNumbers turns each pair into one arm of a UNION ALL.
    /// </summary>
    private static readonly (string Table, string Number)[] NumberedDocuments =
    [
        ("sale", "business_number"),
        ("return_document", "business_number"),
        ("expense", "document_number"),
        ("purchase_bill", "document_number"),
        ("purchase_return", "document_number"),
        ("supplier_payment", "document_number"),
    ];

    /// <summary>
    /// Every query runs on a connection handed to a ReadInBackground callback of this writer.
    /// </summary>
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Attached to every Money this class builds from scaled units.
    /// </summary>
    private readonly Currency currency;

    public SqliteFinancialReportSuiteStore(DatastoreWriter writer, Currency currency)
    {
        // Only the writer is null-checked; currency is stored as given.
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
    }

    public (
        IReadOnlyList<ExpenseCategoryTotal> Totals,
        Money Total,
        int Account,
        bool Truncated) ReadExpenseSummary(ReportFilter filter, int limit)
    {
        // A zero or negative limit throws before any read is queued.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);

        // The totals query runs first on the same connection, so Total and the returned expense
        // count cover all matching expenses even when the category list is cut.
        return writer.ReadInBackground(connection =>
        {
            (int sourceCount, long total) = ReadExpenseTotals(connection, filter);

            // Groups the non-voided expenses in range by category name. The largest total comes
            // first and names break ties, and LIMIT ?5 asks for one group more than the caller
            // wants.
            IReadOnlyList<ExpenseCategoryTotal> groups = CatalogRead.Many(
                connection,
                FormattableString.Invariant($"""
                    SELECT category_name, count(*), coalesce(sum(amount_e4), 0)
                    FROM expense
                    {DayAndBranch}
                    GROUP BY category_name
                    ORDER BY 3 DESC, 1
                    LIMIT ?5;
                    """),
                statement =>
                {
                    Bind(statement, filter);
                    // Binding limit + 1 tells a cut list apart from one that exactly fits: with
                    // limit 10, an eleventh group means more exist.
                    raw.sqlite3_bind_int(statement, 5, limit + 1);
                },
                statement => new ExpenseCategoryTotal(
                    raw.sqlite3_column_text(statement, 0).utf8_to_string(),
                    raw.sqlite3_column_int(statement, 1),
                    Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 2), currency)));

            // When the rows read are at or under the limit, nothing was cut, so the list is
            // returned as read with Truncated false.
            if (groups.Count <= limit)
            {
                return (groups, Money.FromScaledUnits(total, currency), sourceCount, false);
            }

            // Drops the probe row. For example, limit 10 with 11 groups read keeps 10 and sets
            // Truncated true.
            IReadOnlyList<ExpenseCategoryTotal> kept = [.. groups.Take(limit)];
            return (
                kept,
                Money.FromScaledUnits(total, currency),
                sourceCount,
                true);
        });
    }

    public (
        IReadOnlyList<ExpenseDetailRow> Rows,
        Money Total,
        int Account,
        bool Truncated) ReadExpenseDetail(ReportFilter filter, int limit)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);

        // As in ReadExpenseSummary, Total and the count come from the separate aggregate, so the
        // row limit does not affect them.
        return writer.ReadInBackground(connection =>
        {
            (int sourceCount, long total) = ReadExpenseTotals(connection, filter);

            // Voided expenses are absent here.
            IReadOnlyList<ExpenseDetailRow> rows = CatalogRead.Many(
                connection,
                FormattableString.Invariant($"""
                    SELECT uid, document_number, business_day, category_name, account_name,
                           payee, reference, user_uid, approver_uid, amount_e4
                    FROM expense
                    {DayAndBranch}
                    ORDER BY business_day DESC, occurred_at_utc DESC, uid DESC
                    LIMIT ?5;
                    """),
                statement =>
                {
                    // Bind fills ?1 to ?4 for DayAndBranch, and ?5 is the probe. Rows come newest
                    // first by business day, then occurrence time, then uid. The approver uid
                    // becomes null when its column is SQL NULL.
                    Bind(statement, filter);
                    raw.sqlite3_bind_int(statement, 5, limit + 1);
                },
                statement => new ExpenseDetailRow(
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                    raw.sqlite3_column_text(statement, 1).utf8_to_string(),
                    DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 2)),
                    raw.sqlite3_column_text(statement, 3).utf8_to_string(),
                    raw.sqlite3_column_text(statement, 4).utf8_to_string(),
                    raw.sqlite3_column_text(statement, 5).utf8_to_string(),
                    raw.sqlite3_column_text(statement, 6).utf8_to_string(),
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 7)),
                    raw.sqlite3_column_type(statement, 8) is not raw.SQLITE_NULL
                        ? Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 8))
                        : null,
                    Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 9), currency)));

            // Same truncation rule as the summary: keep everything when within the limit,
            // otherwise drop the extra row and flag it.
            if (rows.Count <= limit)
            {
                return (rows, Money.FromScaledUnits(total, currency), sourceCount, false);
            }

            IReadOnlyList<ExpenseDetailRow> kept = [.. rows.Take(limit)];
            return (
                kept,
                Money.FromScaledUnits(total, currency),
                sourceCount,
                true);
        });
    }

    /// <summary>One row per (day × register) that moved cash, with its debit
    /// and credit totals on the cash account; zero-net pairs still appear.</summary>
    public (
        IReadOnlyList<CashDayRow> Days,
        Money Opening,
        Money Closing,
        int Account,
        bool Truncated) ReadCashReport(ReportFilter filter, int limit)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);

        // Debit and credit totals over every cash posting in the filter are read first,
        // independent of how many day/register groups come back.
        return writer.ReadInBackground(connection =>
        {
            (long debits, long credits, int sourceCount) = ReadCashTotals(connection, filter);

            // Groups cash-account postings by business day and by the register RegisterOfPosting
            // derives. Each row carries that pair's debit and credit sums and its posting count,
            // newest day first, with registers ordered within a day.
            IReadOnlyList<CashDayRow> grouped = CatalogRead.Many(
                connection,
                FormattableString.Invariant($"""
                    SELECT fl.business_day,
                           {RegisterOfPosting} AS reg,
                           coalesce(sum(fl.debit_e4), 0),
                           coalesce(sum(fl.credit_e4), 0),
                           count(*)
                    FROM financial_ledger fl
                    {CashJoins}
                    {CashWhere}
                    GROUP BY fl.business_day, reg
                    ORDER BY fl.business_day DESC, reg
                    LIMIT ?9;
                    """),
                statement =>
                {
                    BindCash(statement, filter);
                    // The cash layout already uses ?1 to ?8, so the limit probe moves to ?9.
                    raw.sqlite3_bind_int(statement, 9, limit + 1);
                },
                statement => new CashDayRow(
                    DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 0)),
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1)),
                    Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 2), currency),
                    Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 3), currency),
                    raw.sqlite3_column_int(statement, 4)));

            // The aggregate debits and credits are converted once and returned whether or not the
            // list was cut.
            Money totalDebits = Money.FromScaledUnits(debits, currency);
            Money totalCredits = Money.FromScaledUnits(credits, currency);
            if (grouped.Count <= limit)
            {
                return (grouped, totalDebits, totalCredits, sourceCount, false);
            }

            // One extra group was read, so the list is cut to the limit and flagged as truncated.
            IReadOnlyList<CashDayRow> kept = [.. grouped.Take(limit)];
            return (kept, totalDebits, totalCredits, sourceCount, true);
        });
    }

    /// <summary>Cheque register: one row per captured cheque, read from the
    /// payment's own reference fields. Only live sales count — a cancelled
    /// or voided sale's cheques do not.</summary>
    public (
        IReadOnlyList<ChequeRow> Cheques,
        Money Total,
        int Account,
        bool Truncated) ReadChequeRegister(ReportFilter filter, int limit)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);

        return writer.ReadInBackground(connection =>
        {
            // One FROM/WHERE clause shared by the totals and the row query, so both see the same
            // cheques. These are payments with method code cheque on sales with status 0 and no
            // void record, in the day range, optionally narrowed to the branch of the sale's
            // location. It uses ?1 to ?4 as Bind fills them.
            const string From = """
                FROM payment p
                JOIN payment_method m ON m.uid = p.method_uid
                JOIN sale s ON s.uid = p.sale_uid
                JOIN location l ON l.uid = s.location_uid
                WHERE m.code = 'cheque'
                  AND s.status = 0
                  AND NOT EXISTS (SELECT 1 FROM void_record vr WHERE vr.sale_uid = s.uid)
                  AND s.business_day >= ?1 AND s.business_day <= ?2
                  AND (?3 = 0 OR l.branch_uid = ?4)
                """;

            (long total, int sourceCount) = ReadChequeTotals(connection, filter, From);
            // Orders cheques by sale day, then sale, then payment line, so several cheques on one
            // sale stay together in line order.
            IReadOnlyList<ChequeRow> rows = CatalogRead.Many(
                connection,
                FormattableString.Invariant($"""
                    SELECT p.uid, s.uid, s.business_number, s.business_day,
                           p.reference, p.amount_e4, p.method_name
                    {From}
                    ORDER BY s.business_day, s.uid, p.line_no
                    LIMIT ?5;
                    """),
                statement =>
                {
                    // ?1 to ?4 fill the shared clause, and ?5 is the limit probe of limit + 1.
                    Bind(statement, filter);
                    raw.sqlite3_bind_int(statement, 5, limit + 1);
                },
                statement =>
                {
                    // The payment's reference text is decoded into named fields. The cheque
                    // number, bank name and cheque date are taken from it, each as an empty string
                    // when the field is absent.
                    IReadOnlyDictionary<string, string> fields =
                        PaymentReference.Decode(raw.sqlite3_column_text(statement, 4).utf8_to_string());
                    return new ChequeRow(
                        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1)),
                        raw.sqlite3_column_text(statement, 2).utf8_to_string(),
                        DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 3)),
                        ChequeField(fields, "cheque_number"),
                        ChequeField(fields, "bank_name"),
                        ChequeField(fields, "cheque_date"),
                        Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 5), currency),
                        raw.sqlite3_column_text(statement, 6).utf8_to_string());
                });

            // Truncation works as in the other lists, while Total and the count still cover all
            // matching cheques.
            if (rows.Count <= limit)
            {
                return (rows, Money.FromScaledUnits(total, currency), sourceCount, false);
            }

            IReadOnlyList<ChequeRow> kept = [.. rows.Take(limit)];
            return (kept, Money.FromScaledUnits(total, currency), sourceCount, true);
        });
    }

    /// <summary>
    /// An absent key yields an empty string rather than null, so a cheque captured without, say, a
    /// bank name still produces a row.
    /// </summary>
    private static string ChequeField(IReadOnlyDictionary<string, string> captured, string code)
        => captured.TryGetValue(code, out string? value) ? value : string.Empty;

    /// <summary>
    /// Sums and counts the same cheque set by wrapping the caller's shared clause. A statement that
    /// yields no row gives (0, 0).
    /// </summary>
    private static (long Total, int Count) ReadChequeTotals(
        DatastoreConnection connection, ReportFilter filter, string from)
    {
        sqlite3_stmt statement = SqliteCall.PrepareForRead(
            connection.Handle,
            FormattableString.Invariant($"""
                SELECT coalesce(sum(p.amount_e4), 0), count(*)
                {from};
                """));
        // The statement is finalized in the finally block, so it is released even if binding or
        // stepping throws.
        try
        {
            Bind(statement, filter);
            return raw.sqlite3_step(statement) == raw.SQLITE_ROW
                ? (raw.sqlite3_column_int64(statement, 0), raw.sqlite3_column_int(statement, 1))
                : (0, 0);
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Totals debits and credits on the cash account using the same joins and WHERE clause as the
    /// grouped cash query. When that query is not truncated, its per-group sums and counts add up
    /// to these figures.
    /// </summary>
    private static (long Debits, long Credits, int Count) ReadCashTotals(
        DatastoreConnection connection, ReportFilter filter)
    {
        sqlite3_stmt statement = SqliteCall.PrepareForRead(
            connection.Handle,
            FormattableString.Invariant($"""
                SELECT coalesce(sum(fl.debit_e4), 0),
                       coalesce(sum(fl.credit_e4), 0),
                       count(*)
                FROM financial_ledger fl
                {CashJoins}
                {CashWhere};
                """));
        // Finalized in the finally block, like the other single-row reads, whatever the step
        // returns.
        try
        {
            BindCash(statement, filter);
            return SqliteCall.Step(statement, connection.Handle)
                ? (raw.sqlite3_column_int64(statement, 0),
                   raw.sqlite3_column_int64(statement, 1),
                   raw.sqlite3_column_int(statement, 2))
                : (0, 0, 0);
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>Parameters ?5 cash account, ?6/?7 register filter and ?8 the
    /// fallback register for postings with no derivable register.</summary>
    private static void BindCash(sqlite3_stmt statement, ReportFilter filter)
    {
        // Bind fills ?1 to ?4 first, and the cash parameters follow in order.
        Bind(statement, filter);
        raw.sqlite3_bind_int(statement, 5, CashAccount);
        // ?6 is a flag: when it is 0, CashWhere skips the register condition.
        raw.sqlite3_bind_int(statement, 6, filter.RegisterUid is null ? 0 : 1);
        // A 16-byte blob is bound even without a register, so ?7 always has a value. With ?6 at 0
        // its content is never compared.
        byte[] register = new byte[16];
        if (filter.RegisterUid is { } uid)
        {
            Uuid7Storage.WriteBytes(uid, register);
        }

        raw.sqlite3_bind_blob(statement, 7, register);
        // ?8 is what RegisterOfPosting yields when none of the joined sources has a register, so
        // all such postings share that one group key and are compared with ?7 as that value.
        raw.sqlite3_bind_blob(statement, 8, new byte[16]);
    }

    public (
        IReadOnlyList<ReceivableDocument> Receivables,
        IReadOnlyList<CustomerCreditPosition> Credit,
        bool Truncated) ReadOpenReceivables(ReportFilter filter, int limit)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);

        return writer.ReadInBackground(connection =>
        {
            // Lists customer ledger entries with a debit. Each due date is the latest credit-term
            // revision for the document (newest occurrence, then highest uid), else the credit
            // invoice's due date, else null.
            IReadOnlyList<ReceivableDocument> documents = CatalogRead.Many(
                connection,
                FormattableString.Invariant($"""
                    SELECT pl.uid,
                           pl.party_uid,
                           pl.occurred_at_utc,
                           coalesce(
                               (SELECT r.revised_due
                                FROM credit_term_revision r
                                WHERE r.sale_uid = pl.document_uid
                                ORDER BY r.occurred_at_utc DESC, r.uid DESC
                                LIMIT 1),
                               ci.due_date) AS due,
                           pl.debit_e4
                    FROM party_ledger pl
                    LEFT JOIN credit_invoice ci ON ci.sale_uid = pl.document_uid
                    WHERE pl.party_kind = {CustomerParty}
                      AND pl.debit_e4 > 0
                      AND (?3 = 0 OR pl.branch_uid = ?4)
                    ORDER BY due IS NULL, due, pl.occurred_at_utc, pl.uid
                    LIMIT ?5;
                    """),
                statement =>
                {
                    // The ordering puts dated entries first, earliest due date first, and undated
                    // ones last, because due IS NULL sorts false before true. Only ?3/?4 appear in
                    // this SQL, and ?5 is the limit probe.
                    Bind(statement, filter);
                    raw.sqlite3_bind_int(statement, 5, limit + 1);
                },
                statement => new ReceivableDocument(
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1)),
                    DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeMilliseconds(
                        raw.sqlite3_column_int64(statement, 2) / 1000).UtcDateTime),
                    raw.sqlite3_column_type(statement, 3) is not raw.SQLITE_NULL
                        ? DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 3))
                        : null,
                    Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 4), currency)));

            // Per-customer sum of credit entries in the same branch scope, read in full with no
            // limit. It is returned beside the documents and is not netted against them.
            IReadOnlyList<CustomerCreditPosition> credits = CatalogRead.Many(
                connection,
                FormattableString.Invariant($"""
                    SELECT party_uid, coalesce(sum(credit_e4), 0)
                    FROM party_ledger
                    WHERE party_kind = {CustomerParty}
                      AND credit_e4 > 0
                      AND (?3 = 0 OR branch_uid = ?4)
                    GROUP BY party_uid;
                    """),
                statement => Bind(statement, filter),
                statement => new CustomerCreditPosition(
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                    Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 1), currency)));

            // Truncated reflects only the document list; the credit list is never cut.
            if (documents.Count <= limit)
            {
                return (documents, credits, false);
            }

            IReadOnlyList<ReceivableDocument> kept = [.. documents.Take(limit)];
            return (kept, credits, true);
        });
    }

    public ExpenseFacts ReadExpenseFacts(ReportFilter filter)
    {
        return writer.ReadInBackground(connection =>
        {
            // These stay zero if the statement yields no row.
            int categories = 0;
            long cashPaid = 0;
            // Counts distinct categories among the non-voided expenses in range. A subquery
            // computes the cash paid for those expenses as credits minus debits on the cash
            // account, and coalesce turns an empty set into 0. The subquery repeats the
            // DayAndBranch conditions with the alias x because that fragment names expense without
            // an alias.
            sqlite3_stmt statement = SqliteCall.PrepareForRead(
                connection.Handle,
                FormattableString.Invariant($"""
                    SELECT count(DISTINCT category_name),
                           coalesce((SELECT sum(fl.credit_e4) - sum(fl.debit_e4)
                                     FROM financial_ledger fl
                                     JOIN expense x ON x.uid = fl.source_uid
                                     WHERE fl.account_code = {CashAccount}
                                       AND x.business_day >= ?1 AND x.business_day <= ?2
                                       AND (?3 = 0 OR x.branch_uid = ?4)
                                       AND NOT EXISTS (SELECT 1 FROM expense_void v WHERE v.expense_uid = x.uid)), 0)
                    FROM expense
                    {DayAndBranch};
                    """));
            try
            {
                Bind(statement, filter);
                if (SqliteCall.Step(statement, connection.Handle))
                {
                    categories = raw.sqlite3_column_int(statement, 0);
                    cashPaid = raw.sqlite3_column_int64(statement, 1);
                }
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }

            // The first and last expense document numbers come from two more reads on the same
            // connection, each with its own statement.
            return new ExpenseFacts(
                categories,
                EdgeNumber(connection, filter, "ASC"),
                EdgeNumber(connection, filter, "DESC"),
                Money.FromScaledUnits(cashPaid, currency));
        });
    }

    /// <summary>
    /// The direction is spliced into the SQL text, and this class passes it only the literals ASC
    /// or DESC. With uid as the last tiebreaker, one row is picked. An empty string is returned
    /// when no expense matches.
    /// </summary>
    private static string EdgeNumber(DatastoreConnection connection, ReportFilter filter, string direction)
    {
        IReadOnlyList<string> numbers = CatalogRead.Many(
            connection,
            FormattableString.Invariant($"""
                SELECT document_number
                FROM expense
                {DayAndBranch}
                ORDER BY business_day {direction}, occurred_at_utc {direction}, uid {direction}
                LIMIT 1;
                """),
            statement => Bind(statement, filter),
            statement => raw.sqlite3_column_text(statement, 0).utf8_to_string());

        return numbers.Count > 0 ? numbers[0] : string.Empty;
    }

    public (Money Total, int Lines) ReadOwnMoves(ReportFilter filter)
    {
        return writer.ReadInBackground(connection =>
        {
            // Nets each source document's postings per cash or bank account. It then sums the
            // positive nets as came_in and the negative ones as went_out, keeps only documents
            // with both, and totals the smaller side. For example, a document that nets +500 on
            // one account and -300 on another adds 300 and counts as one line.
            sqlite3_stmt statement = SqliteCall.PrepareForRead(
                connection.Handle,
                FormattableString.Invariant($"""
                    SELECT coalesce(sum(CASE WHEN came_in < went_out THEN came_in ELSE went_out END), 0),
                           count(*)
                    FROM (
                        SELECT source_uid,
                               sum(CASE WHEN net > 0 THEN net ELSE 0 END) AS came_in,
                               sum(CASE WHEN net < 0 THEN -net ELSE 0 END) AS went_out
                        FROM (
                            SELECT source_uid, account_code, sum(debit_e4) - sum(credit_e4) AS net
                            FROM financial_ledger
                            WHERE account_code IN ({CashAndBankCodes})
                              AND business_day >= ?1 AND business_day <= ?2
                              AND (?3 = 0 OR branch_uid = ?4)
                            GROUP BY source_uid, account_code)
                        GROUP BY source_uid)
                    WHERE came_in > 0 AND went_out > 0;
                    """));
            try
            {
                Bind(statement, filter);
                // An aggregate with no GROUP BY in SQL returns one row, so the zero fallback
                // applies only when the step reports no row.
                return SqliteCall.Step(statement, connection.Handle)
                    ? (Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 0), currency),
                       raw.sqlite3_column_int(statement, 1))
                    : (Money.Zero(currency), 0);
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }
        });
    }

    public IReadOnlyDictionary<Guid, string> ReadDocumentNumbers(IReadOnlyCollection<Guid> documents)
    {
        // Null input throws, while empty input returns an empty dictionary without queuing a read.
        ArgumentNullException.ThrowIfNull(documents);

        Dictionary<Guid, string> numbers = [];
        if (documents.Count == 0)
        {
            return numbers;
        }

        return writer.ReadInBackground<IReadOnlyDictionary<Guid, string>>(connection =>
        {
            // Chunks of 400 keep each statement's placeholder count below SQLite's limit on host
            // parameters.
            foreach (Guid[] chunk in documents.Chunk(400))
            {
                // Placeholders are numbered ?1 to ?n for this chunk, so a final shorter chunk gets
                // fewer slots.
                string slots = string.Join(
                    ", ",
                    Enumerable.Range(1, chunk.Length)
                        .Select(index => FormattableString.Invariant($"?{index}")));
                // The same ?1 to ?n slots appear in every UNION ALL arm, so one set of bindings
                // serves all six tables.
                string union = string.Join(
                    " UNION ALL ",
                    NumberedDocuments.Select(table => FormattableString.Invariant(
                        $"SELECT uid, {table.Number} FROM {table.Table} WHERE uid IN ({slots})")));

                foreach ((Guid uid, string number) in CatalogRead.Many(
                    connection,
                    union + ";",
                    statement =>
                    {
                        for (int index = 0; index < chunk.Length; index++)
                        {
                            // Each uid is written into its own 16-byte buffer in the storage byte
                            // order that Uuid7Storage.FromBytes reads back.
                            byte[] bytes = new byte[16];
                            Uuid7Storage.WriteBytes(chunk[index], bytes);
                            raw.sqlite3_bind_blob(statement, index + 1, bytes);
                        }
                    },
                    statement => (
                        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                        raw.sqlite3_column_text(statement, 1).utf8_to_string())))
                {
                    // Indexer assignment rather than Add, so a uid found in more than one table,
                    // or repeated in the input, keeps the last number read instead of throwing.
                    // Uids found in no table are simply absent from the result.
                    numbers[uid] = number;
                }
            }

            return numbers;
        });
    }

    /// <summary>
    /// Per supplier, credits minus debits gives the amount owed. Only positive balances are summed,
    /// so a supplier in advance does not offset one who is owed: +500 and -200 give 500. No
    /// parameters are bound and no filter applies. An empty result falls back to zero in the
    /// store's currency.
    /// </summary>
    public Money ReadPayablesOutstanding()
    {
        return writer.ReadInBackground(connection => CatalogRead.Many(
                connection,
                FormattableString.Invariant($"""
                    SELECT coalesce(sum(owed), 0) FROM (
                        SELECT coalesce(sum(credit_e4), 0) - coalesce(sum(debit_e4), 0) AS owed
                        FROM party_ledger
                        WHERE party_kind = {SupplierParty}
                        GROUP BY party_uid)
                    WHERE owed > 0;
                    """),
                _ => { },
                statement => Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 0), currency)))
            .FirstOrDefault(Money.Zero(currency));
    }

    /// <summary>
    /// Filter shared by all expense queries: the inclusive day range, the optional branch, and
    /// exclusion of any expense that has a void row. It refers to the table as expense, so it fits
    /// only queries that read expense without an alias.
    /// </summary>
    private const string DayAndBranch = """
        WHERE business_day >= ?1 AND business_day <= ?2
          AND (?3 = 0 OR branch_uid = ?4)
          AND NOT EXISTS (SELECT 1 FROM expense_void v WHERE v.expense_uid = expense.uid)
        """;

    /// <summary>
    /// Count and sum of the expenses matching DayAndBranch, read in one step. If no row is
    /// produced, (0, 0) is returned.
    /// </summary>
    private static (int Count, long Total) ReadExpenseTotals(
        DatastoreConnection connection, ReportFilter filter)
    {
        sqlite3_stmt statement = SqliteCall.PrepareForRead(
            connection.Handle,
            FormattableString.Invariant($"""
                SELECT count(*), coalesce(sum(amount_e4), 0)
                FROM expense
                {DayAndBranch};
                """));
        try
        {
            Bind(statement, filter);
            return SqliteCall.Step(statement, connection.Handle)
                ? (raw.sqlite3_column_int(statement, 0), raw.sqlite3_column_int64(statement, 1))
                : (0, 0);
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Binds the common parameters ?1 to ?4 used by every filtered query in this class.
    /// </summary>
    private static void Bind(sqlite3_stmt statement, ReportFilter filter)
    {
        // Dates are bound as day numbers, the same form DateOnly.FromDayNumber reads back from
        // business_day, and both ends are inclusive in the SQL.
        raw.sqlite3_bind_int(statement, 1, filter.Range.From.DayNumber);
        raw.sqlite3_bind_int(statement, 2, filter.Range.To.DayNumber);
        // ?3 is a flag: 0 makes the branch condition pass for every row, and the 16-byte blob
        // keeps ?4 bound either way.
        raw.sqlite3_bind_int(statement, 3, filter.BranchUid is null ? 0 : 1);
        byte[] branch = new byte[16];
        if (filter.BranchUid is { } uid)
        {
            Uuid7Storage.WriteBytes(uid, branch);
        }

        raw.sqlite3_bind_blob(statement, 4, branch);
    }

    /// <summary>
    /// Left joins to the three tables that can carry a posting's register, each matched on the
    /// ledger row's source uid. Postings from any other source still appear, with null columns.
    /// </summary>
    private const string CashJoins = """
        LEFT JOIN cash_movement cm ON cm.uid = fl.source_uid
        LEFT JOIN sale s ON s.uid = fl.source_uid
        LEFT JOIN return_document rd ON rd.uid = fl.source_uid
        """;

    /// <summary>
    /// Cash filter using ?1 to ?8: the cash account, day range and branch, plus an optional
    /// register match on the derived register.
    /// </summary>
    private const string CashWhere = """
        WHERE fl.account_code = ?5
          AND fl.business_day >= ?1 AND fl.business_day <= ?2
          AND (?3 = 0 OR fl.branch_uid = ?4)
          AND (?6 = 0 OR coalesce(cm.register_uid, s.register_uid, rd.register_uid, ?8) = ?7)
        """;

    /// <summary>
    /// The same expression appears in CashWhere. The two must stay identical so that grouping and
    /// register filtering agree on a posting's register, taking the first non-null of movement,
    /// sale and return before ?8.
    /// </summary>
    private const string RegisterOfPosting =
        "coalesce(cm.register_uid, s.register_uid, rd.register_uid, ?8)";
}
