using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using static TalroVia.Persistence.Stores.SecurityRowStamp;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;
using TalroVia.Application.StaffPay;

namespace TalroVia.Persistence.StaffPay;

/// <summary>The occurrence's own facts that a staff-pay row is stamped with.</summary>
[EditionFeature(Feature.StaffPay)]
internal sealed record PayMoment(DateTimeOffset Effective, DateTimeOffset SystemUtc,
    MonotonicReading? Monotonic, TimeConfidence Confidence, DateOnly BusinessDay,
    int DeviceOrdinal, BusinessDayCalendar Calendar)
{
    /// <summary>The stamp columns a staff-pay row carries, in sync order.</summary>
    public StaffPayRowStamp Stamp => new(Effective.ToUnixTimeSeconds(), BusinessDay.DayNumber,
        SystemUtc.ToUnixTimeSeconds(), (int)Confidence, DeviceOrdinal);
}

/// <summary>One staff member's balances on the feed: owed and advance are signed E4, loan owed
/// is the debt itself.</summary>
[EditionFeature(Feature.StaffPay)]
internal sealed record BalanceSums(long Owed, long Advance, long Loan)
{
    /// <summary>Reads the three branches as one money snapshot.</summary>
    public PayBalances ToBalances(Currency currency) => new(Money.FromScaledUnits(Owed, currency),
        Money.FromScaledUnits(Advance, currency), Money.FromScaledUnits(Loan, currency));
}

/// <summary>Shared pay-feed SQLite plumbing.</summary>
[EditionFeature(Feature.StaffPay)]
internal static class PayDb
{
    /// <summary>One integer out of a scalar query.</summary>
    public static long Scalar(DatastoreConnection connection, string sql, Action<sqlite3_stmt>? bind = null)
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle, sql);

        try
        {
            bind?.Invoke(statement);

            // An empty result set yields 0, so a missing row reads the same as a stored zero.
            return SqliteCall.Step(statement, connection.Handle) ? raw.sqlite3_column_int64(statement, 0) : 0;
        }
        finally
        {
            // The statement is finalized on every path, including when the bind or the step
            // throws.
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>An autonomous pay-feed statement.</summary>
    public static void Run(DatastoreConnection connection, string sql, Action<sqlite3_stmt>? bind) =>
        SecurityRowStamp.Execute(connection, sql, bind);

    /// <summary>The balance sums across the lines, one query.</summary>
    public static BalanceSums Balances(DatastoreConnection connection, Guid staffUid) =>
        CatalogRead.One(
            connection,
            """
            SELECT coalesce(sum(owed_delta_e4), 0), coalesce(sum(advance_delta_e4), 0), coalesce(sum(loan_delta_e4), 0)
            FROM staff_pay_line
            WHERE staff_uid = ?1;
            """,
            statement => SecurityRowStamp.BindUid(statement, 1, staffUid),
            statement => new BalanceSums(
                raw.sqlite3_column_int64(statement, 0),
                raw.sqlite3_column_int64(statement, 1),
                raw.sqlite3_column_int64(statement, 2))) ?? new BalanceSums(0, 0, 0);

    /// <summary>Every loan still carrying a positive E4 balance for one staff member, in the order
    /// each was first granted: the loan document of record joined with its latest instalment, the
    /// standing the default instalment reads.</summary>
    public static IReadOnlyList<LoanStanding> OutstandingLoans(DatastoreConnection connection, Guid staffUid,
        Currency currency)
    {
        // HAVING drops loans whose lines sum to zero or less, so settled and overpaid loans never
        // appear. Ordering by min(rowid) lists loans by their earliest line, which is the order
        // they were first granted.
        var balances = CatalogRead.Many(
            connection,
            """
            SELECT loan_uid, sum(delta_e4)
            FROM staff_loan_line WHERE staff_uid = ?1
            GROUP BY loan_uid HAVING sum(delta_e4) > 0
            ORDER BY min(rowid);
            """,
            statement => SecurityRowStamp.BindUid(statement, 1, staffUid),
            statement => (Loan: StaffPayColumns.Uid(statement, 0), Owed: raw.sqlite3_column_int64(statement, 1)));
        // Sized for every owing loan, though loans with no document row are skipped below.
        var standing = new List<LoanStanding>(balances.Count);

        foreach (var (loan, owed) in balances)
        {
            // Each loan is looked up in both tables; a uid found in neither is skipped, and if it
            // matches both, CatalogRead.One decides which row is used.
            var document = CatalogRead.One(
                connection,
                """
                SELECT 27, document_number, amount_e4, instalment_e4, business_day FROM staff_loan WHERE uid = ?1
                UNION ALL
                SELECT 96, '', loan_e4, instalment_e4, business_day FROM staff_pay_entry WHERE uid = ?1 AND kind = 4;
                """,
                statement => SecurityRowStamp.BindUid(statement, 1, loan),
                statement => new LoanDocument(
                    raw.sqlite3_column_int(statement, 0),
                    StaffPayColumns.Text(statement, 1),
                    raw.sqlite3_column_int64(statement, 2),
                    raw.sqlite3_column_int64(statement, 3),
                    StaffPayColumns.Day(statement, 4)));

            // A loan with ledger lines but no document in either table is left out of the list,
            // not raised as an error.
            if (document is null)
            {
                continue;
            }

            // A recorded revision overrides the instalment on the loan document; with no revision
            // the document's own instalment applies.
            var instalment = CurrentInstalment(connection, loan) ?? document.Instalment;
            standing.Add(new LoanStanding(loan, document.Type, document.Number, document.Day,
                Money.FromScaledUnits(document.Amount, currency), Money.FromScaledUnits(instalment, currency),
                Money.FromScaledUnits(owed, currency)));
        }

        return standing;
    }

    /// <summary>One of the two loan document kinds the book holds: a staff_loan document (type 27)
    /// or a loan-kind staff_pay_entry row (type 96).</summary>
    [EditionFeature(Feature.StaffPay)]
    private sealed record LoanDocument(int Type, string Number, long Amount, long Instalment, DateOnly Day);

    /// <summary>The loan's current instalment: the latest revision, e4.</summary>
    public static long? CurrentInstalment(DatastoreConnection connection, Guid loanUid)
    {
        // The highest revision wins: DESC with LIMIT 1 returns only the newest instalment.
        var revisions = CatalogRead.Many(
            connection,
            "SELECT instalment_e4 FROM staff_loan_instalment WHERE loan_uid = ?1 ORDER BY revision DESC LIMIT 1;",
            statement => SecurityRowStamp.BindUid(statement, 1, loanUid),
            statement => raw.sqlite3_column_int64(statement, 0));

        // Null means the loan has no revisions, which is distinct from a revision of 0.
        return revisions.Count == 0 ? null : revisions[0];
    }

    /// <summary>The default instalment against a staff member's outstanding loans.</summary>
    public static Money DefaultInstalment(DatastoreConnection connection, Guid staffUid, Currency currency) =>
        LoanAllocations.DefaultInstalment(OutstandingLoans(connection, staffUid, currency), currency);

    /// <summary>The earlier row under this exact request key; <paramref name="numbered"/> says whether
    /// the column's document number is meaningful (advances and loans).</summary>
    public static (Guid Uid, string Number)? Earlier(DatastoreConnection connection, string table,
        Guid requestKey, bool numbered)
    {
        // An empty request key is treated as "no key", so it never matches an earlier row.
        // Otherwise every keyless row would look like a duplicate of the others.
        if (requestKey == Guid.Empty)
        {
            return null;
        }

        // Unnumbered tables read an empty-string literal, so the tuple shape stays the same and
        // Number is simply not meaningful there.
        var numberColumn = numbered ? "document_number" : "''";
        // The table name is spliced into the SQL text, so it must come from callers' fixed names
        // and never from input. Only the key is bound.
        var found = CatalogRead.One(
            connection,
            $"SELECT uid, {numberColumn} FROM {table} WHERE request_key = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, requestKey),
            statement => new FoundDocument(StaffPayColumns.Uid(statement, 0), StaffPayColumns.Text(statement, 1)));

        return found is null ? null : (found.Uid, found.Number);
    }

    /// <summary>A nullable UID column bind.</summary>
    public static void BindNullableUid(sqlite3_stmt statement, int index, Guid? uid) =>
        CatalogRead.BindNullableUid(statement, index, uid);

    [EditionFeature(Feature.StaffPay)]
    private sealed record FoundDocument(Guid Uid, string Number);
}
