using SQLitePCL;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Sales;

/// <summary>
/// The facts a return without a receipt is judged against, read on the caller's
/// connection: what one cashier has already refunded without a receipt that day, and
/// how much of each product the branch has sold and not had back since a day.
/// </summary>
internal static class NoReceiptRuleChecks
{
    private const string DaySql = """
        SELECT coalesce(sum(return_document.total_e4), 0), count(*)
          FROM return_document
         WHERE return_document.user_uid = ?1
           AND return_document.business_day = ?2
           AND return_document.is_without_invoice = 1
           AND return_document.uid <> ?3
           AND
        """;

    /// <summary>
    /// The total and count of the live returns without a receipt the user took on the day,
    /// leaving out <paramref name="exceptReturnUid"/> (the return being corrected, or empty).
    /// </summary>
    internal static (Money Total, int Transactions) DayOf(
        DatastoreConnection connection, Guid userUid, DateOnly businessDay, Currency currency, Guid exceptReturnUid)
    {
        var row = CatalogRead.Many(connection, DaySql + " " + ReturnStanding.Live("return_document.uid") + ";",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, userUid);
                raw.sqlite3_bind_int(statement, 2, businessDay.DayNumber);
                SecurityRowStamp.BindUid(statement, 3, exceptReturnUid);
            },
            statement => (raw.sqlite3_column_int64(statement, 0), raw.sqlite3_column_int(statement, 1)))[0];
        return (Money.FromScaledUnits(row.Item1, currency), row.Item2);
    }

    /// <summary>
    /// Per product, the base quantity sold and not brought back since <paramref name="fromDay"/>:
    /// the sale and return movements of the stock ledger netted (voids included, as their
    /// reversal rows), less the lines of live returns that made no movement (written off or
    /// not restocked), leaving out <paramref name="exceptReturnUid"/>.
    /// Every asked product has an entry; none sold reads 0.
    /// </summary>
    internal static IReadOnlyDictionary<Guid, long> SoldNotReturned(
        DatastoreConnection connection, IReadOnlyCollection<Guid> productUids, DateOnly fromDay, Guid exceptReturnUid)
    {
        ArgumentNullException.ThrowIfNull(productUids);
        var result = new Dictionary<Guid, long>();
        foreach (var product in productUids.Distinct())
        {
            var net = CatalogRead.Many(connection,
                """
                SELECT coalesce(sum(qty_delta_e6), 0)
                  FROM stock_ledger
                 WHERE product_uid = ?1
                   AND business_day >= ?2
                   AND source_type IN (?3, ?4)
                   AND reason IN (?5, ?6, ?7)
                   AND source_uid <> ?8;
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, product);
                    raw.sqlite3_bind_int(statement, 2, fromDay.DayNumber);
                    raw.sqlite3_bind_int(statement, 3, (int)StockSourceType.Sale);
                    raw.sqlite3_bind_int(statement, 4, (int)StockSourceType.SaleReturn);
                    raw.sqlite3_bind_int(statement, 5, (int)MovementReason.Sale);
                    raw.sqlite3_bind_int(statement, 6, (int)MovementReason.SaleReturn);
                    raw.sqlite3_bind_int(statement, 7, (int)MovementReason.VoidReversal);
                    SecurityRowStamp.BindUid(statement, 8, exceptReturnUid);
                },
                statement => raw.sqlite3_column_int64(statement, 0))[0];
            // A return line that was not restocked has no ledger row, but it came back all the same. A line in
            // the product's own unit keeps a factor of 1 (PackFactor), so its unit's factor to base is read.
            var unstocked = CatalogRead.Many(connection,
                $"""
                SELECT coalesce(sum(return_line.qty_e6 * CASE WHEN return_line.unit_factor > 1 THEN return_line.unit_factor
                       ELSE coalesce((SELECT unit.factor_to_base FROM unit WHERE unit.code = return_line.unit_name), 1) END), 0)
                  FROM return_line
                  JOIN return_document ON return_document.uid = return_line.return_uid
                 WHERE return_line.product_uid = ?1
                   AND coalesce(return_line.restocked, 0) = 0
                   AND return_document.business_day >= ?2
                   AND return_document.uid <> ?3
                   AND {ReturnStanding.Live("return_document.uid")};
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, product);
                    raw.sqlite3_bind_int(statement, 2, fromDay.DayNumber);
                    SecurityRowStamp.BindUid(statement, 3, exceptReturnUid);
                },
                statement => raw.sqlite3_column_int64(statement, 0))[0];
            // Sales leave stock as negative deltas, so what is still out is the negated net.
            result[product] = Math.Max(0L, -net - unstocked);
        }

        return result;
    }
}
