/*
 * Builds a per-call report of customers who still hold store credit. Inside one background read it
 * lists each customer with store-credit entries, with their name and a phone, splits each one's
 * credit into redeemable and expired at a single "now", skips anyone with nothing left, and sorts
 * the rows by total with grand totals.
 */
using TalroVia.Application.Customers;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using TalroVia.Persistence.Sales;
using SQLitePCL;

namespace TalroVia.Persistence.Customers;

/// <summary>
/// Reads who still HOLDS store credit; a per-customer projection, never persisted.
/// </summary>
[EditionFeature(Feature.LoyaltyProgram)]
public sealed class SqliteStoreCreditOwedReader(DatastoreWriter writer, Currency currency, IClock? clock = null) : IStoreCreditOwedReader
{
    private readonly DatastoreWriter writer = writer ?? throw new ArgumentNullException(nameof(writer));

    public StoreCreditOwedReport Read()
    {
        // The clock is converted once, before the read, so every customer is judged at the same
        // instant. With no clock, the database's wall clock is read inside the connection instead.
        var fixedNow = clock is null ? (long?)null : StoreCreditRows.Micros(clock.Effective);
        return writer.ReadInBackground(connection =>
        {
            var now = fixedNow ?? SqliteStoreCreditStore.WallClockMicros(connection);
            // The LEFT JOIN keeps customers whose customer row is missing, giving them an empty
            // name and phone. The phone chosen is the primary one first, then the lowest uid.
            var customers = CatalogRead.Many(
                connection,
                """
                SELECT e.customer_uid,
                       COALESCE(c.name, ''),
                       COALESCE((SELECT p.typed FROM customer_phone p
                                  WHERE p.customer_uid = e.customer_uid
                                  ORDER BY p.is_primary DESC, p.uid LIMIT 1), '')
                  FROM (SELECT DISTINCT customer_uid FROM store_credit_entry) e
                  LEFT JOIN customer c ON c.uid = e.customer_uid;
                """,
                bind: null,
                statement => (
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                    raw.sqlite3_column_text(statement, 1).utf8_to_string() ?? string.Empty,
                    raw.sqlite3_column_text(statement, 2).utf8_to_string() ?? string.Empty));
            var rows = new List<StoreCreditOwedRow>();
            long grand = 0, expiredGrand = 0;
            foreach (var (customerUid, name, phone) in customers)
            {
                var split = StoreCreditRows.SplitOn(connection, customerUid, now);
                // Customers whose total is zero or negative get no row and add nothing to either
                // grand total.
                if (split.Total <= 0) continue;
                grand += split.Total;
                expiredGrand += split.Expired;
                rows.Add(new StoreCreditOwedRow(
                    customerUid,
                    name,
                    phone,
                    Money.FromScaledUnits(split.Redeemable, currency),
                    split.SoonestExpiryMicros is { } micros ? SqliteStoreCreditStore.FromMicros(micros) : null,
                    Money.FromScaledUnits(split.Expired, currency)));
            }
            // Right is compared to left, so the largest total comes first; totals 500 and 1200 end
            // up ordered 1200, 500.
            rows.Sort((left, right) => right.Total.ScaledUnits.CompareTo(left.Total.ScaledUnits));
            // The count is the number of rows kept, not the number of customers scanned.
            return new StoreCreditOwedReport(rows, Money.FromScaledUnits(grand, currency), Money.FromScaledUnits(expiredGrand, currency), rows.Count);
        });
    }
}
