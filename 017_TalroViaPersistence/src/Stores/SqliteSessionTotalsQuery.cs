/*
 * Computes a register session's close-screen totals by running six read-only SQL queries on one
 * connection and folding their scaled integer results into a SessionTotals. Read routes the work
 * through the writer's read lane, while On runs the same queries on a connection the caller
 * already holds. The sales figures, line count and tender sums include only sales with status 0
 * that have no void record with was_closed_session = 0. Cash movements are summed by direction,
 * and cash returns are filtered by a predicate that ReturnStanding supplies.
 */
using System;
using TalroVia.Application.Payments;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Sales;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// SQL over the cash drawer for the close screen — the opening float, the sales totals,
/// the cash and non-cash tenders, the cash movements and the live cash returns.
/// </summary>
public sealed class SqliteSessionTotalsQuery : ISessionTotalsQuery
{
    /// <summary>
    /// Shared lane through which Read runs its queries; On does not touch it and uses the
    /// connection it is handed.
    /// </summary>
    private readonly DatastoreWriter writer;

    /// <summary>
    /// Initialises the query.
    /// </summary>
    /// <param name="writer">The single-writer lane; reads are enqueued behind any in-flight commit.</param>
    public SqliteSessionTotalsQuery(DatastoreWriter writer)
    {
        // Rejects a null writer when the query is built, so Read cannot fail later on a missing
        // lane.
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    /// <inheritdoc />
    public SessionTotals Read(Guid sessionUid, Currency currency)
        => writer.Read(connection => On(connection, sessionUid, currency));

    /// <summary>The same totals read on a connection already held, such as inside a payment's own write.</summary>
    internal static SessionTotals On(DatastoreConnection connection, Guid sessionUid, Currency currency)
    {
        // When no register_session row matches the uid, the opening float stays zero in the given
        // currency.
        var opening = Money.Zero(currency);
        var floats = CatalogRead.Many(
            connection,
            "SELECT opening_float_e4 FROM register_session WHERE uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, sessionUid),
            statement => raw.sqlite3_column_int64(statement, 0));
        // Only the first returned row is used; with no row the zero default stands.
        if (floats.Count > 0)
        {
            opening = Money.FromScaledUnits(floats[0], currency);
        }

        // An aggregate with no GROUP BY yields exactly one row even when no sale matches, so
        // indexing [0] holds; COALESCE turns the NULL sums of an empty set into 0. The count is
        // read as an int and widened to long for the tuple.
        var sales = CatalogRead.Many(
            connection,
            """
            SELECT COALESCE(sum(total_e4), 0),
                   COALESCE(sum(item_discount_e4 + invoice_discount_e4), 0),
                   COALESCE(sum(tax_e4), 0),
                   count(*)
              FROM sale
             WHERE session_uid = ?1 AND status = 0
               AND NOT EXISTS (SELECT 1 FROM void_record WHERE void_record.sale_uid = sale.uid AND void_record.was_closed_session = 0);
            """,
            statement => SecurityRowStamp.BindUid(statement, 1, sessionUid),
            statement => (raw.sqlite3_column_int64(statement, 0), raw.sqlite3_column_int64(statement, 1), raw.sqlite3_column_int64(statement, 2), (long)raw.sqlite3_column_int(statement, 3)))[0];
        // Uses the same sale filter as the totals query, so the line count covers exactly the
        // sales that were summed.
        var lines = CatalogRead.Count(
            connection,
            """
            SELECT count(*)
              FROM sale_line
              JOIN sale ON sale.uid = sale_line.sale_uid
             WHERE sale.session_uid = ?1 AND sale.status = 0
               AND NOT EXISTS (SELECT 1 FROM void_record WHERE void_record.sale_uid = sale.uid AND void_record.was_closed_session = 0);
            """,
            statement => SecurityRowStamp.BindUid(statement, 1, sessionUid));

        // Method class 1 counts as cash, net of its change_round_off_e4, and every other class
        // counts as non-cash at full amount. For example, a class 1 payment with amount_e4 100000
        // and round-off 20 adds 99980 to the cash column.
        var sums = CatalogRead.Many(
            connection,
            """
            SELECT COALESCE(sum(CASE WHEN payment.method_class = 1
                                     THEN payment.amount_e4 - payment.change_round_off_e4
                                     ELSE 0 END), 0),
                   COALESCE(sum(CASE WHEN payment.method_class = 1
                                     THEN 0 ELSE payment.amount_e4 END), 0)
              FROM payment
              JOIN sale ON sale.uid = payment.sale_uid
             WHERE sale.session_uid = ?1 AND sale.status = 0
               AND NOT EXISTS (SELECT 1 FROM void_record WHERE void_record.sale_uid = sale.uid AND void_record.was_closed_session = 0);
            """,
            statement => SecurityRowStamp.BindUid(statement, 1, sessionUid),
            statement => (raw.sqlite3_column_int64(statement, 0), raw.sqlite3_column_int64(statement, 1)))[0];
        // Movements are not filtered by sale status; direction 1 and direction 2 go into separate
        // sums, and rows with any other direction add to neither.
        var movements = CatalogRead.Many(
            connection,
            """
            SELECT COALESCE(sum(CASE WHEN direction = 1 THEN amount_e4 ELSE 0 END), 0),
                   COALESCE(sum(CASE WHEN direction = 2 THEN amount_e4 ELSE 0 END), 0)
              FROM cash_movement
             WHERE session_uid = ?1;
            """,
            statement => SecurityRowStamp.BindUid(statement, 1, sessionUid),
            statement => (raw.sqlite3_column_int64(statement, 0), raw.sqlite3_column_int64(statement, 1)))[0];

        // The live-return condition is spliced in as SQL text built around the alias rd.uid, so
        // only the session uid is a bound parameter. Only settlements with method_class 1 are
        // counted.
        var returnsSql =
            "SELECT COALESCE(sum(rs.amount_e4), 0)\n"
            + "  FROM return_settlement AS rs\n"
            + "  JOIN return_document AS rd ON rd.uid = rs.return_uid\n"
            + $" WHERE rd.session_uid = ?1 AND rs.method_class = 1\n   AND {ReturnStanding.LiveForDrawer("rd.uid")};";
        // This is a single aggregate row, as above, so the sum is 0 when no live cash return
        // matches.
        var returnsCash = CatalogRead.Many(
            connection,
            returnsSql,
            statement => SecurityRowStamp.BindUid(statement, 1, sessionUid),
            statement => raw.sqlite3_column_int64(statement, 0))[0];

        // Every scaled integer is read in the caller's currency; the sale count is narrowed
        // from long to int. Gross is the total before its discounts, which are stored negative.
        return new SessionTotals(
            opening,
            Money.FromScaledUnits(sales.Item1 - sales.Item2, currency),
            Money.FromScaledUnits(sales.Item2, currency),
            Money.FromScaledUnits(sales.Item3, currency),
            Money.FromScaledUnits(sums.Item1, currency),
            Money.FromScaledUnits(sums.Item2, currency),
            Money.FromScaledUnits(movements.Item1, currency),
            Money.FromScaledUnits(movements.Item2, currency),
            (int)sales.Item4,
            lines,
            Money.FromScaledUnits(returnsCash, currency));
    }
}
