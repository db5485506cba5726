/*
 * Records expenses and their voids in SQLite and reads them back as pages and totals. RecordAsync
 * checks the amount and resolves a numbering series before writing. On the writer's connection it
 * then opens an immediate transaction that answers a repeated request, checks category, account
 * and balance, allocates the number, inserts the expense, writes its ledger rows, queues it for
 * the branch network and appends the audit. VoidAsync writes a void row in the same way, plus a
 * copy of the expense's ledger legs with sides swapped under source type 93. Every refusal inside
 * a transaction is returned before any insert and is rolled back. The list, a single record and
 * the totals all read through one column list and one filter.
 */
using SQLitePCL;
using TalroVia.Application.Finance;
using TalroVia.Application.Numbering;
using TalroVia.Application.Sync;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Sync;
using TalroVia.Core.Time;
using TalroVia.Domain.Finance;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Finance;

/// <summary>
/// Expenses (<c>expense</c>) and their voids (<c>expense_void</c>). An expense lands with its numbered row and
/// its ledger legs in one transaction; a void is a row of its own with the expense's legs turned round, never an
/// edit of the expense.
/// </summary>
public sealed class SqliteExpenseStore : IExpenseStore, IWritesAuditWithinTransaction
{
    /// <summary>The ledger's source type for an expense void, as the account statements read it back.</summary>
    private const int VoidSourceType = 93;

    /// <summary>
    /// A user's display name, falling back to full name and then username. nullif lets an empty
    /// name fall through, and an unmatched uid yields ''. {0} is replaced by the column holding the
    /// uid.
    /// </summary>
    private const string UserName =
        "coalesce((SELECT coalesce(nullif(u.display_name, ''), nullif(u.full_name, ''), u.username) FROM app_user u WHERE u.uid = {0}), '')";

    /// <summary>
    /// ReadRow reads these columns by position: 0–11 come from the expense and 12–15 from its void.
    /// The void columns are NULL when no void row joins.
    /// </summary>
    private static readonly string Columns = FormattableString.Invariant($"""
        e.uid, coalesce(e.document_number, ''), coalesce(e.category_name, ''), coalesce(e.account_name, ''), coalesce(e.payee, ''),
        coalesce(e.amount_e4, 0), e.occurred_at_utc, e.business_day, e.account_uid, e.category_uid, coalesce(e.note, ''),
        {string.Format(System.Globalization.CultureInfo.InvariantCulture, UserName, "e.user_uid")},
        v.uid, v.occurred_at_utc, coalesce(v.reason, ''), {string.Format(System.Globalization.CultureInfo.InvariantCulture, UserName, "v.user_uid")}
        """);

    /// <summary>
    /// ?1 and ?2 are inclusive day numbers. A NULL ?3 matches every row; otherwise ?3 must occur,
    /// ignoring case, in the number, category, payee, reference and note joined by spaces.
    /// </summary>
    private const string Within = """
        FROM expense e LEFT JOIN expense_void v ON v.expense_uid = e.uid
        WHERE e.business_day >= ?1 AND e.business_day <= ?2
          AND (?3 IS NULL OR instr(lower(coalesce(e.document_number, '') || ' ' || coalesce(e.category_name, '') || ' ' ||
               coalesce(e.payee, '') || ' ' || coalesce(e.reference, '') || ' ' || coalesce(e.note, '')), lower(?3)) > 0)
        """;

    private readonly DatastoreWriter writer;
    private readonly Currency currency;
    private readonly SecurityRowStamp stamp;
    private readonly INumberingSeriesStore series;
    private readonly BusinessDayCalendar calendar;
    /// <summary>
    /// When set, this branch overrides the paying account's branch for new expenses. For voids it
    /// is used only if the expense has no branch of its own.
    /// </summary>
    private readonly Guid? branchUid;
    /// <summary>
    /// Without ids, uids come from Guid.CreateVersion7 and nothing is queued upstream. Queue needs
    /// both ids and oplog.
    /// </summary>
    private readonly IIdGenerator? ids;
    private readonly OplogWriter? oplog;
    private readonly InTransactionAudit? withinAudit;

    /// <summary>
    /// Without a <paramref name="calendar"/> an expense's business day is its UTC date; without a
    /// <paramref name="branchUid"/> it belongs to the branch of the account that paid it. An
    /// <paramref name="oplog"/> with <paramref name="ids"/> sends expenses and their voids to the branch network.
    /// </summary>
    public SqliteExpenseStore(DatastoreWriter writer, Currency currency, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal,
        BusinessDayCalendar? calendar = null, Guid? branchUid = null, IIdGenerator? ids = null, OplogWriter? oplog = null,
        InTransactionAudit? withinAudit = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        this.writer = writer;
        this.currency = currency;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
        // The numbering series store shares the same writer, clock and device ordinal as the
        // expense rows.
        series = new SqliteNumberingSeriesStore(writer, clock, confidence, deviceOrdinal);
        // The default calendar is UTC with the day starting at midnight, so the business day is
        // the UTC date.
        this.calendar = calendar ?? BusinessDayCalendar.Create(BusinessTimeZone.Resolve("Etc/UTC"), TimeOnly.MinValue);
        this.branchUid = branchUid;
        this.ids = ids;
        this.oplog = oplog;
        this.withinAudit = withinAudit;
    }

    /// <inheritdoc />
    public bool AuditsWithinTransaction => withinAudit is not null;

    /// <inheritdoc />
    public (IReadOnlyList<ExpenseRecord> Records, bool HasMore) Read(ExpenseQuery query)
    {
        // A negative limit is treated as 0, which returns no rows and reports HasMore when any row
        // matches.
        var limit = Math.Max(0, query.Limit);
        var records = writer.Read(connection => CatalogRead.Many(connection,
            FormattableString.Invariant($"SELECT {Columns} {Within} ORDER BY e.occurred_at_utc DESC, e.uid DESC LIMIT ?4;"),
            statement =>
            {
                Bind(statement, query);
                // One row beyond the limit is fetched only to detect more: with a limit of 20, a
                // 21st row makes HasMore true and is dropped.
                raw.sqlite3_bind_int64(statement, 4, (long)limit + 1);
            },
            ReadRow));
        return records.Count > limit ? ([.. records.Take(limit)], true) : (records, false);
    }

    /// <inheritdoc />
    public ExpenseRecord Find(Guid uid) => writer.Read(connection => CatalogRead.One(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM expense e LEFT JOIN expense_void v ON v.expense_uid = e.uid WHERE e.uid = ?1;"),
        statement => SecurityRowStamp.BindUid(statement, 1, uid),
        ReadRow))!;

    /// <inheritdoc />
    public ExpenseTotals Totals(ExpenseQuery query) => writer.Read(connection =>
    {
        // One pass gives the live count, the live amount and the voided count. An expense counts
        // as voided when a void row joins it.
        var (posted, postedE4, voided) = CatalogRead.One(connection,
            FormattableString.Invariant($"""
                SELECT coalesce(sum(CASE WHEN v.uid IS NULL THEN 1 ELSE 0 END), 0),
                       coalesce(sum(CASE WHEN v.uid IS NULL THEN e.amount_e4 ELSE 0 END), 0),
                       coalesce(sum(CASE WHEN v.uid IS NULL THEN 0 ELSE 1 END), 0)
                {Within};
                """),
            statement => Bind(statement, query),
            statement => (raw.sqlite3_column_int(statement, 0), raw.sqlite3_column_int64(statement, 1), raw.sqlite3_column_int(statement, 2)));
        // The largest live category for the filter, grouped by category uid. Ties on total go to
        // the alphabetically first name.
        var biggest = CatalogRead.One(connection,
            FormattableString.Invariant($"""
                SELECT coalesce(e.category_name, ''), sum(e.amount_e4) AS total
                {Within} AND v.uid IS NULL
                GROUP BY e.category_uid
                ORDER BY total DESC, coalesce(e.category_name, '')
                LIMIT 1;
                """),
            statement => Bind(statement, query),
            statement => (Name: Text(statement, 0), TotalE4: raw.sqlite3_column_int64(statement, 1)));
        // The ?? gives an empty name when the category read returns no name.
        return new ExpenseTotals(posted, Money.FromScaledUnits(postedE4, currency), voided,
            biggest.Name ?? string.Empty, Money.FromScaledUnits(biggest.TotalE4, currency));
    });

    /// <inheritdoc />
    public Task<ExpenseOutcome> RecordAsync(
        NewExpense expense, IReadOnlyList<LedgerPosting> postings, Guid actorUid, Guid? approverUid, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(expense);
        ArgumentNullException.ThrowIfNull(postings);
        // Zero or negative amounts are refused before any read, number or write.
        if (expense.Amount.ScaledUnits <= 0)
        {
            return Task.FromResult(ExpenseOutcome.Refused(ExpenseVerdict.AmountRequired));
        }

        // The series is resolved before the write, for the branch the paying account belongs to.
        var branch = branchUid ?? writer.Read(connection => BranchOf(connection, expense.AccountUid));
        // The series is looked up for the Expense document type and the resolved branch, with no
        // register.
        var definition = NumberingSeriesResolver.Resolve(series, NumberedDocumentType.Expense, branch, registerUid: null);
        // A missing series, or one that cannot be built into a numbering, is refused before the
        // write is submitted.
        if (definition is null || !definition.TryBuild(out var numbering, out _))
        {
            return Task.FromResult(ExpenseOutcome.Refused(ExpenseVerdict.NoNumberingSeries));
        }

        // One clock reading stamps the expense row, its business day, its ledger rows and its
        // upstream item. It is taken before the work is submitted to the writer.
        var timestamps = stamp.Take();
        var businessDay = calendar.DayOf(timestamps.OccurredAtUtc);
        var expenseUid = NewUid();
        return writer.Submit(connection => InTransaction(connection, () =>
        {
            // A request sent again under the same key gets back the expense it recorded.
            if (expense.RequestUid is { } request && CatalogRead.One(connection,
                    "SELECT uid, coalesce(document_number, '') FROM expense WHERE operation_uid = ?1;",
                    statement => SecurityRowStamp.BindUid(statement, 1, request),
                    statement => (ExpenseOutcome?)new ExpenseOutcome(ExpenseVerdict.Replayed, Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)), Text(statement, 1))) is { } replayed)
            {
                // The replay check comes before every other check, so a repeated request is
                // answered even if its category or account has since changed.
                return replayed;
            }

            // Yields null when no category has the uid, so an unknown category and an archived one
            // get different verdicts.
            var category = CatalogRead.One(connection, "SELECT coalesce(name, ''), coalesce(is_archived, 0) FROM expense_category WHERE uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, expense.CategoryUid),
                statement => ((string Name, bool Archived)?)(Text(statement, 0), raw.sqlite3_column_int(statement, 1) != 0));
            if (category is not { } named)
            {
                return ExpenseOutcome.Refused(ExpenseVerdict.UnknownCategory);
            }

            if (named.Archived)
            {
                return ExpenseOutcome.Refused(ExpenseVerdict.CategoryArchived);
            }

            // Only accounts returned as active are accepted; any other uid is refused as unknown.
            var account = SqliteFinancialAccountStore.ActiveOn(connection).FirstOrDefault(candidate => candidate.Uid == expense.AccountUid);
            if (account is null)
            {
                return ExpenseOutcome.Refused(ExpenseVerdict.UnknownAccount);
            }

            // Read under the write lock, so two expenses cannot both spend the same balance.
            var balance = Money.FromScaledUnits(SqliteFinancialAccountStore.Net(connection, account), currency);
            Money? overdrawn = null;
            if (balance < expense.Amount)
            {
                // Example: a balance of 30 against an amount of 50 is refused with 30 available.
                // With AllowOverdraft the expense goes through and reports OverdrawnFrom = 30.
                if (!expense.AllowOverdraft)
                {
                    return ExpenseOutcome.Refused(ExpenseVerdict.InsufficientFunds) with { Available = balance };
                }

                overdrawn = balance;
            }

            // The number is allocated after every refusal and inside the transaction. A refused
            // request uses no number, and a failed write rolls its allocation back.
            var allocation = new NumberingAllocator(new SqliteNumberingCounterStore(connection, stamp.DeviceOrdinal))
                .Allocate(numbering, timestamps.OccurredAtUtc, calendar);
            // tax_e4 is always written as 0, so the statement has 22 columns but only 21 bound
            // parameters.
            SecurityRowStamp.Execute(connection, """
                INSERT INTO expense (
                  uid, document_number, series_uid, business_number, category_uid, category_name, account_uid, account_name,
                  branch_uid, payee, reference, note, amount_e4, tax_e4, user_uid, approver_uid, occurred_at_utc, business_day,
                  sys_clock_utc, time_confidence, device_ordinal, operation_uid)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, 0, ?14, ?15, ?16, ?17, ?18, ?19, ?20, ?21);
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, expenseUid);
                    raw.sqlite3_bind_text(statement, 2, allocation.DocumentNumber);
                    SecurityRowStamp.BindUid(statement, 3, definition.Uid);
                    raw.sqlite3_bind_int64(statement, 4, allocation.Number);
                    SecurityRowStamp.BindUid(statement, 5, expense.CategoryUid);
                    raw.sqlite3_bind_text(statement, 6, named.Name);
                    SecurityRowStamp.BindUid(statement, 7, account.Uid);
                    raw.sqlite3_bind_text(statement, 8, account.Name);
                    SecurityRowStamp.BindUid(statement, 9, branch);
                    raw.sqlite3_bind_text(statement, 10, expense.Payee ?? string.Empty);
                    raw.sqlite3_bind_text(statement, 11, expense.Reference ?? string.Empty);
                    raw.sqlite3_bind_text(statement, 12, expense.Note ?? string.Empty);
                    raw.sqlite3_bind_int64(statement, 13, expense.Amount.ScaledUnits);
                    SecurityRowStamp.BindUid(statement, 14, actorUid);
                    CatalogRead.BindNullableUid(statement, 15, approverUid);
                    raw.sqlite3_bind_int64(statement, 16, SecurityRowStamp.ToMicroseconds(timestamps.OccurredAtUtc));
                    raw.sqlite3_bind_int(statement, 17, businessDay.DayNumber);
                    raw.sqlite3_bind_int64(statement, 18, SecurityRowStamp.ToMicroseconds(timestamps.SystemClockUtc));
                    raw.sqlite3_bind_int(statement, 19, (int)timestamps.Confidence);
                    raw.sqlite3_bind_int(statement, 20, stamp.DeviceOrdinal);
                    // Stored as operation_uid, which is the column the replay check above looks
                    // up.
                    CatalogRead.BindNullableUid(statement, 21, expense.RequestUid);
                });
            // The caller's postings are asserted as a journal before any ledger row is built.
            var journal = new LedgerJournal(postings).Assert("expense");
            // Each posting gets a fresh uid. The Expense document type and the expense uid are the
            // source that VoidAsync later reads these legs back by.
            foreach (var row in LedgerRows.For(journal, [.. journal.Lines.Select(_ => NewUid())], NumberedDocumentType.Expense, expenseUid,
                         branch, stamp.DeviceOrdinal, timestamps.OccurredAtUtc, businessDay, timestamps.SystemClockUtc,
                         timestamps.Monotonic, timestamps.Confidence))
            {
                FinalisationTransaction.Write(connection, row);
            }

            // Does nothing unless the store has both an oplog writer and an id generator.
            Queue(connection, OplogEntityKind.Expense, expenseUid, timestamps.OccurredAtUtc);
            var outcome = new ExpenseOutcome(ExpenseVerdict.Applied, expenseUid, allocation.DocumentNumber) { OverdrawnFrom = overdrawn };
            // The audit entry is written inside the same transaction as the expense.
            AuditWithin.Append(withinAudit, connection, expense.AuditWithin, outcome, timestamps);
            return outcome;
        }), cancellationToken);
    }

    /// <inheritdoc />
    public Task<ExpenseVoidOutcome> VoidAsync(VoidExpenseWrite write, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(write);
        // The reason is trimmed, so a reason of only whitespace is refused before the write is
        // submitted.
        var reason = (write.Reason ?? string.Empty).Trim();
        if (reason.Length == 0)
        {
            return Task.FromResult(ExpenseVoidOutcome.Refused(ExpenseVoidVerdict.ReasonRequired, currency));
        }

        var timestamps = stamp.Take();
        var businessDay = calendar.DayOf(timestamps.OccurredAtUtc);
        var voidUid = NewUid();
        return writer.Submit(connection => InTransaction(connection, () =>
        {
            var found = CatalogRead.One(connection,
                """
                SELECT coalesce(document_number, ''), account_uid, coalesce(account_name, ''), coalesce(amount_e4, 0), branch_uid,
                       EXISTS (SELECT 1 FROM expense_void v WHERE v.expense_uid = e.uid)
                FROM expense e WHERE e.uid = ?1;
                """,
                statement => SecurityRowStamp.BindUid(statement, 1, write.ExpenseUid),
                statement => ((string Number, Guid? AccountUid, string AccountName, long AmountE4, Guid? BranchUid, bool Voided)?)(
                    Text(statement, 0), CatalogRead.NullableUid(statement, 1), Text(statement, 2), raw.sqlite3_column_int64(statement, 3),
                    CatalogRead.NullableUid(statement, 4), raw.sqlite3_column_int(statement, 5) != 0));
            if (found is not { } expense)
            {
                return ExpenseVoidOutcome.Refused(ExpenseVoidVerdict.NotFound, currency);
            }

            // The existence check runs under the write lock, so two concurrent voids cannot both
            // pass it.
            if (expense.Voided)
            {
                return ExpenseVoidOutcome.Refused(ExpenseVoidVerdict.AlreadyVoided, currency);
            }

            // The account must still exist in financial_account, but unlike RecordAsync it need
            // not be active.
            if (expense.AccountUid is not { } accountUid || CatalogRead.Count(connection, "SELECT count(*) FROM financial_account WHERE uid = ?1;",
                    statement => SecurityRowStamp.BindUid(statement, 1, accountUid)) == 0)
            {
                return ExpenseVoidOutcome.Refused(ExpenseVoidVerdict.UnknownAccount, currency);
            }

            // Branch precedence is the expense's stored branch, then the store's branch, then the
            // account's branch. BranchOf gives Guid.Empty when none is found.
            var branch = expense.BranchUid ?? branchUid ?? BranchOf(connection, accountUid);
            // operation_uid is always NULL for a void, so voids have no request replay.
            SecurityRowStamp.Execute(connection, """
                INSERT INTO expense_void (
                  uid, expense_uid, expense_number, account_uid, account_name, branch_uid, reason, amount_e4, user_uid,
                  occurred_at_utc, business_day, sys_clock_utc, time_confidence, device_ordinal, operation_uid)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, NULL);
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, voidUid);
                    SecurityRowStamp.BindUid(statement, 2, write.ExpenseUid);
                    raw.sqlite3_bind_text(statement, 3, expense.Number);
                    SecurityRowStamp.BindUid(statement, 4, accountUid);
                    raw.sqlite3_bind_text(statement, 5, expense.AccountName);
                    SecurityRowStamp.BindUid(statement, 6, branch);
                    raw.sqlite3_bind_text(statement, 7, reason);
                    raw.sqlite3_bind_int64(statement, 8, expense.AmountE4);
                    SecurityRowStamp.BindUid(statement, 9, write.ActorUid);
                    raw.sqlite3_bind_int64(statement, 10, SecurityRowStamp.ToMicroseconds(timestamps.OccurredAtUtc));
                    raw.sqlite3_bind_int(statement, 11, businessDay.DayNumber);
                    raw.sqlite3_bind_int64(statement, 12, SecurityRowStamp.ToMicroseconds(timestamps.SystemClockUtc));
                    raw.sqlite3_bind_int(statement, 13, (int)timestamps.Confidence);
                    raw.sqlite3_bind_int(statement, 14, stamp.DeviceOrdinal);
                });

            // The expense's own legs, each with its sides exchanged.
            var legs = CatalogRead.Many(connection,
                "SELECT account_code, coalesce(debit_e4, 0), coalesce(credit_e4, 0), coalesce(description, ''), account_uid FROM financial_ledger WHERE source_uid = ?1 AND source_type = ?2 ORDER BY uid;",
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, write.ExpenseUid);
                    // Columns 1 and 2 are read into the credit and debit slots, so each leg comes
                    // back with its sides exchanged.
                    raw.sqlite3_bind_int(statement, 2, (int)NumberedDocumentType.Expense);
                },
                statement => new LedgerPosting(
                    raw.sqlite3_column_int(statement, 0),
                    Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 2), currency),
                    Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 1), currency),
                    Text(statement, 3),
                    CatalogRead.NullableUid(statement, 4)));
            // Example: Dr expense 50 / Cr paying account 50 becomes Dr paying account 50 / Cr
            // expense 50. These rows are written under the void's uid and source type 93.
            foreach (var row in LedgerRows.Described(new LedgerJournal(legs), [.. legs.Select(_ => NewUid())], VoidSourceType, voidUid, branch,
                         stamp.DeviceOrdinal, timestamps.OccurredAtUtc, businessDay, timestamps.SystemClockUtc, timestamps.Monotonic,
                         timestamps.Confidence))
            {
                FinalisationTransaction.Write(connection, row);
            }

            Queue(connection, OplogEntityKind.ExpenseVoid, voidUid, timestamps.OccurredAtUtc);
            var outcome = new ExpenseVoidOutcome(ExpenseVoidVerdict.Voided, voidUid, expense.Number, expense.AccountName,
                Money.FromScaledUnits(expense.AmountE4, currency));
            // The void's audit entry is written inside the same transaction as the void and its
            // legs.
            AuditWithin.Append(withinAudit, connection, write.AuditWithin, outcome, timestamps);
            return outcome;
        }), cancellationToken);
    }

    /// <summary>
    /// Falls back to a version-7 Guid when the store has no id generator.
    /// </summary>
    private Guid NewUid() => ids?.NewId() ?? Guid.CreateVersion7();

    /// <summary>The document's oplog entry and upstream item, when the store was given the branch network's writer.</summary>
    private void Queue(DatastoreConnection connection, OplogEntityKind kind, Guid documentUid, DateTimeOffset occurredAt)
    {
        if (oplog is null || ids is null)
        {
            return;
        }

        // Expenses and voids are appended with no operation key.
        var appended = oplog.Append(connection, kind, documentUid, Core.Idempotency.OperationKey.None, occurredAt);
        new OutboxRepository(connection).Enqueue(
            ids.NewId(), OutboxKind.LanUpstream,
            LanUpstreamItem.Encode(new LanUpstreamItem(appended.Coordinate, kind, documentUid)),
            stamp.DeviceOrdinal, occurredAt.ToUnixTimeMilliseconds() * 1000);
    }

    /// <summary>
    /// Gives Guid.Empty when the account has no row or its branch column is NULL.
    /// </summary>
    private static Guid BranchOf(DatastoreConnection connection, Guid accountUid) => CatalogRead.One(connection,
        "SELECT branch_uid FROM financial_account WHERE uid = ?1;",
        statement => SecurityRowStamp.BindUid(statement, 1, accountUid),
        statement => CatalogRead.NullableUid(statement, 0)) ?? Guid.Empty;

    private static void Bind(sqlite3_stmt statement, ExpenseQuery query)
    {
        raw.sqlite3_bind_int(statement, 1, query.From.DayNumber);
        raw.sqlite3_bind_int(statement, 2, query.To.DayNumber);
        if (string.IsNullOrWhiteSpace(query.Term))
        {
            // A missing or blank term binds NULL, which the shared filter treats as matching every
            // row.
            raw.sqlite3_bind_null(statement, 3);
        }
        else
        {
            raw.sqlite3_bind_text(statement, 3, query.Term.Trim());
        }
    }

    private ExpenseRecord ReadRow(sqlite3_stmt statement)
    {
        // A non-NULL void uid in column 12 marks the expense as voided and makes the void instant
        // readable.
        var voided = raw.sqlite3_column_type(statement, 12) != raw.SQLITE_NULL;
        return new ExpenseRecord(
            Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
            Text(statement, 1),
            Text(statement, 2),
            Text(statement, 3),
            Text(statement, 4),
            Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 5), currency),
            SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 6)),
            DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 7)))
        {
            // A NULL account or category uid is read as Guid.Empty.
            AccountUid = CatalogRead.NullableUid(statement, 8) ?? Guid.Empty,
            CategoryUid = CatalogRead.NullableUid(statement, 9) ?? Guid.Empty,
            Note = Text(statement, 10),
            ByName = Text(statement, 11),
            IsVoided = voided,
            VoidedAtUtc = voided ? SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 13)) : null,
            VoidReason = Text(statement, 14),
            VoidedByName = Text(statement, 15),
        };
    }

    /// <summary>
    /// NULL text columns read as an empty string.
    /// </summary>
    private static string Text(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL ? string.Empty : raw.sqlite3_column_text(statement, index).utf8_to_string();

    private static T InTransaction<T>(DatastoreConnection connection, Func<T> work)
    {
        SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
        try
        {
            var result = work();
            // A refused ExpenseOutcome or ExpenseVoidOutcome is rolled back, and every other
            // result commits. Exceptions roll back and are rethrown.
            SqliteCall.Execute(connection.Handle, result is ExpenseOutcome { Succeeded: false } or ExpenseVoidOutcome { Applied: false }
                ? "ROLLBACK;" : "COMMIT;");
            return result;
        }
        catch
        {
            SqliteCall.Execute(connection.Handle, "ROLLBACK;");
            throw;
        }
    }
}
