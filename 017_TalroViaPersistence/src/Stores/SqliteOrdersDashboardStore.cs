using TalroVia.Application.Sales;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Sales;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>The dashboard's reading of the ledger over one window: the unvoided sales totalled, by
/// day, by register with when each last sold, by tender method, and (when asked) by moment, beside
/// the standing returns totalled, by day and by moment. The interval is inclusive at both ends and
/// the method's name travels with its uid.</summary>
public sealed class SqliteOrdersDashboardStore : IOrdersDashboardStore
{
    // The unvoided-sale predicate every sale read uses, so they all agree; the date range sits at
    // ?1/?2, the register and user screens at ?3/?4, and a null screen means unscoped.
    private const string SaleScope = """
        s.business_day BETWEEN ?1 AND ?2
          AND (?3 IS NULL OR s.register_uid = ?3)
          AND (?4 IS NULL OR s.user_uid = ?4)
          AND NOT EXISTS (SELECT 1 FROM void_record v WHERE v.sale_uid = s.uid)
        """;

    // A return counts only while ReturnStanding holds it live, screened by the same four
    // parameters the sale scope uses.
    private static readonly string ReturnScope = $"""
        d.business_day BETWEEN ?1 AND ?2
          AND (?3 IS NULL OR d.register_uid = ?3)
          AND (?4 IS NULL OR d.user_uid = ?4)
          AND {ReturnStanding.Live("d.uid")}
        """;

    private readonly DatastoreWriter writer;
    private readonly Currency currency;
    /// <summary>A store reading the same file as the writer, valuing money in the shop's currency.</summary>
    public SqliteOrdersDashboardStore(DatastoreWriter writer, Currency currency)
    {
        // The currency is not checked here, unlike the writer.
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
    }
    /// <summary>Several statements in one background read: a single `ReadInBackground` call sees
    /// one snapshot for all of them, so the totals, the comparison window, the moments, and the
    /// per-method split cannot straddle a completed sale.</summary>
    public OrdersDashboardRead Read(OrdersDashboardSearch search)
    {
        ArgumentNullException.ThrowIfNull(search);
        // Every statement below runs inside this one callback, which is what keeps them on a
        // single snapshot; a read moved outside it could disagree with the totals.
        return writer.ReadInBackground(connection =>
        {
            // The register and user screens come from the search for both windows, so the
            // comparison window is scoped exactly like the main one and differs only in its dates.
            Action<sqlite3_stmt> Range(DateOnly from, DateOnly to) => statement =>
            {
                // Days are bound as day numbers, so the BETWEEN in both scopes includes the first
                // and last day; from 1 to 7 covers seven days.
                raw.sqlite3_bind_int(statement, 1, from.DayNumber);
                raw.sqlite3_bind_int(statement, 2, to.DayNumber);
                CatalogRead.BindNullableUid(statement, 3, search.RegisterUid);
                CatalogRead.BindNullableUid(statement, 4, search.UserUid);
            };
            Action<sqlite3_stmt> range = Range(search.From, search.To);
            (Money Total, int Count) totals = CatalogRead.Many(connection, $"""
                SELECT COALESCE(sum(s.total_e4), 0), count(*) FROM sale s WHERE {SaleScope};
                """, range, statement => (Amount(statement, 0), raw.sqlite3_column_int(statement, 1)))[0];
            // COALESCE turns an empty window into a zero total rather than a null, which Amount
            // would otherwise read as zero only by accident of the column read.
            Money returnTotal = CatalogRead.Many(connection, $"""
                SELECT COALESCE(sum(d.total_e4), 0) FROM return_document d WHERE {ReturnScope};
                """, range, statement => Amount(statement, 0))[0];
            IReadOnlyList<DashboardDay> days = Days(connection, range);
            // The comparison series is read only when both bounds are present; one bound alone
            // gives an empty series.
            IReadOnlyList<DashboardDay> prior = search.CompareFrom is { } compareFrom && search.CompareTo is { } compareTo
                ? Days(connection, Range(compareFrom, compareTo))
                : [];
            IReadOnlyList<DashboardMoment> moments = search.Moments
                ? Moments(connection, range)
                : [];
            // Comparison moments need the moments flag as well as both comparison bounds.
            IReadOnlyList<DashboardMoment> priorMoments = search.Moments && search.CompareFrom is { } start && search.CompareTo is { } end
                ? Moments(connection, Range(start, end))
                : [];
            OrdersDashboardRead read = new(totals.Total, totals.Count, returnTotal, days, prior, moments, priorMoments, Payments(connection, range))
            {
                ReturnDays = CatalogRead.Many(connection, $"""
                    SELECT d.business_day, sum(d.total_e4) FROM return_document d WHERE {ReturnScope}
                      GROUP BY d.business_day ORDER BY d.business_day;
                    """, range, statement => new ReturnDay(
                        DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 0)), Amount(statement, 1))),
                ReturnMoments = search.Moments
                    ? CatalogRead.Many(connection, $"""
                        SELECT d.occurred_at_utc, d.total_e4 FROM return_document d WHERE {ReturnScope}
                          ORDER BY d.occurred_at_utc, d.series_number;
                        """, range, statement => new DashboardMoment(
                            SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 0)),
                            Amount(statement, 1)))
                    : [],
            };
            // The latest sale per register uses the main window only; a register with no unvoided
            // sale in it has no entry.
            Dictionary<Guid, DateTimeOffset> last = CatalogRead.Many(connection, $"""
                SELECT s.register_uid, max(s.occurred_at_utc) FROM sale s WHERE {SaleScope}
                  GROUP BY s.register_uid;
                """, range, statement => (
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                    SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 1))))
                .ToDictionary(row => row.Item1, row => row.Item2);
            return read with { LastSaleByRegister = last };
        });
    }
    // One row per business day: a day with no sales is simply absent from the rows, which the
    // service expands into its empty seat.
    private IReadOnlyList<DashboardDay> Days(DatastoreConnection connection, Action<sqlite3_stmt> bind) =>
        CatalogRead.Many(connection, $"""
            SELECT s.business_day, sum(s.total_e4), count(*) FROM sale s WHERE {SaleScope}
              GROUP BY s.business_day ORDER BY s.business_day;
            """, bind, statement => new DashboardDay(
                DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 0)),
                Amount(statement, 1), raw.sqlite3_column_int(statement, 2)));
    // The scoped sales' times and totals, in the order they occurred.
    private IReadOnlyList<DashboardMoment> Moments(DatastoreConnection connection, Action<sqlite3_stmt> bind) =>
        CatalogRead.Many(connection, $"""
            SELECT s.occurred_at_utc, s.total_e4 FROM sale s WHERE {SaleScope}
              ORDER BY s.occurred_at_utc, s.series_number;
            """, bind, statement => new DashboardMoment(
                SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 0)), Amount(statement, 1)));
    // One line per method uid: a renamed method keeps its most recently used name, and a method
    // whose amounts net to zero is left out.
    private IReadOnlyList<DashboardPayment> Payments(DatastoreConnection connection, Action<sqlite3_stmt> bind)
    {
        // Joining on sale applies the sale scope, so payments on voided sales or sales outside the
        // window never reach the sum.
        IReadOnlyList<(Guid Method, string Name, Money Amount, long Latest)> rows = CatalogRead.Many(connection, $"""
            SELECT p.method_uid, p.method_name, sum(p.amount_e4), max(s.occurred_at_utc) FROM payment p
              JOIN sale s ON s.uid = p.sale_uid WHERE {SaleScope}
              GROUP BY p.method_uid, p.method_name;
            """, bind, statement => (
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                raw.sqlite3_column_text(statement, 1).utf8_to_string() ?? string.Empty,
                Amount(statement, 2), raw.sqlite3_column_int64(statement, 3)));
        // The SQL groups by uid and name together, so the rows are merged again here by uid alone,
        // summing every name's amount into one line per method.
        return [.. rows
            .GroupBy(row => row.Method)
            .Select(group => new DashboardPayment(
                group.Key,
                group.OrderByDescending(row => row.Latest).First().Name,
                group.Aggregate(Money.Zero(currency), (sum, row) => sum + row.Amount)))
            .Where(payment => !payment.Amount.IsZero)];
    }
    /// <summary>
    /// Columns hold money as scaled integer units, and every amount is valued in the store's one
    /// currency, so sums from different reads can be added together.
    /// </summary>
    private Money Amount(sqlite3_stmt statement, int column) =>
        Money.FromScaledUnits(raw.sqlite3_column_int64(statement, column), currency);
}
