/*
 * Builds, for a set of serial uids, the facts a conflict check shows about each handset: product,
 * location, supplier, first-in and last-out ledger days, buyer and sold net. For sold handsets it
 * also adds the warranty copy of the newest sale and the product's cover rows. Read splits the
 * distinct uids into chunks of at most 200 and, inside one writer.Read callback, runs the joined
 * card query, then ReadLastSales, then loads covers per product as needed. Row turns each card row
 * into facts plus the product uid, which Read uses as the cover cache key. A uid with no matching
 * serial-and-product row gets no entry in the result.
 */
using System.Globalization;
using TalroVia.Application.Inventory;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Inventory;

/// <summary>The IMEI cells' read, per bounded chunk: the handset cards in one joined read; the newest sale's warranty copy, once per sold handset, in one joined read; and the cover rows, once per product - never a per-cell read.</summary>
[EditionFeature(Feature.Inventory)]
public sealed class SqliteDeviceConflictSource : IDeviceConflictSource
{
    /// <summary>
    /// Upper bound on uids per query, so each statement binds at most 200 numbered parameters; 450
    /// uids run as chunks of 200, 200 and 50.
    /// </summary>
    private const int Chunk = 200;

    private readonly DatastoreWriter writer;
    /// <summary>
    /// Currency given to the sold net amounts that Row reads.
    /// </summary>
    private readonly Currency currency;

    /// <exception cref="ArgumentNullException"><paramref name="writer"/> is <see langword="null"/>.</exception>
    public SqliteDeviceConflictSource(DatastoreWriter writer, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
    }

    /// <exception cref="ArgumentNullException"><paramref name="serialUids"/> is <see langword="null"/>.</exception>
    public IReadOnlyDictionary<Guid, DeviceConflictFacts> Read(IReadOnlyCollection<Guid> serialUids)
    {
        ArgumentNullException.ThrowIfNull(serialUids);
        // No uids means no query at all, and the caller gets a fresh empty dictionary.
        if (serialUids.Count == 0)
        {
            return new Dictionary<Guid, DeviceConflictFacts>();
        }

        // Duplicates are removed so each uid is bound once and counts once toward a chunk.
        var wanted = serialUids.Distinct().ToArray();
        return writer.Read<IReadOnlyDictionary<Guid, DeviceConflictFacts>>(connection =>
        {
            var result = new Dictionary<Guid, DeviceConflictFacts>();
            for (var start = 0; start < wanted.Length; start += Chunk)
            {
                // The range slice copies this chunk's uids; the last chunk may be shorter than
                // Chunk.
                var chunk = wanted[start..Math.Min(wanted.Length, start + Chunk)];
                // Placeholder list ?1, ?2, ... ?N sized to this chunk, with invariant culture
                // keeping the numbers in plain digits. The same list is reused by both
                // ReadLastSales queries, so every binding loop must pair index + 1 with
                // chunk[index].
                var marks = string.Join(", ", Enumerable.Range(1, chunk.Length).Select(number => "?" + number.ToString(CultureInfo.InvariantCulture)));
                // The two subqueries give the newest positive and the newest negative ledger day,
                // NULL when none exists. The LEFT JOINs keep handsets with no location, supplier
                // or sale, while the inner product join drops a serial whose product row is
                // absent.
                var located = CatalogRead.Many(connection, """
                    SELECT s.uid, p.name, p.device_type, COALESCE(l.name, ''), COALESCE(su.name, ''),
                           (SELECT MAX(business_day) FROM stock_ledger WHERE serial_uid = s.uid AND qty_delta_e6 > 0),
                           (SELECT MAX(business_day) FROM stock_ledger WHERE serial_uid = s.uid AND qty_delta_e6 < 0),
                           COALESCE(sa.customer_name, ''), sl.net_e4, s.product_uid
                    FROM serial s
                    JOIN product p ON p.uid = s.product_uid
                    LEFT JOIN location l ON l.uid = s.location_uid
                    LEFT JOIN supplier su ON su.uid = s.supplier_uid
                    LEFT JOIN sale_line sl ON sl.uid = s.sold_sale_line_uid
                    LEFT JOIN sale sa ON sa.uid = sl.sale_uid
                    WHERE s.uid IN (
                    """ + marks + ");", statement =>
                    {
                        for (var index = 0; index < chunk.Length; index++)
                        {
                            // Parameter numbers are 1-based, so ?1 takes chunk[0].
                            SecurityRowStamp.BindUid(statement, index + 1, chunk[index]);
                        }
                    }, Row);

                // The newest sale's copy comes from the ledger's own sale issues, so a
                // receipt or a move is never part of it, and one join holds each line's
                // warranty text beside its sale's day.
                var sold = ReadLastSales(connection, chunk, marks);
                // Cover cache for this chunk only, so a product shared by many sold handsets is
                // read once per chunk.
                var covers = new Dictionary<Guid, IReadOnlyList<WarrantyCover>>();
                foreach (var (facts, product) in located)
                {
                    // Only handsets with a sale issue matched to its sale line get the warranty
                    // fields and covers; the others keep the card facts as read.
                    if (sold.TryGetValue(facts.SerialUid, out var sale))
                    {
                        if (!covers.TryGetValue(product, out var mine))
                        {
                            mine = SqliteWarrantyCovers.Read(connection, product);
                            covers[product] = mine;
                        }
                        result[facts.SerialUid] = facts with
                        {
                            LastSale = sale.Warranty,
                            LastSaleDay = sale.Day,
                            ProductCovers = mine,
                        };
                    }
                    else
                    {
                        result[facts.SerialUid] = facts;
                    }
                }
            }
            return result;
        });
    }

    /// <summary>Each chunk card's newest sale, read once: the ledger's own <c>SalesIssue</c> names the sale, and that sale's line for the card gives the <c>warranty_json</c> copy it sold and the sale's business day.</summary>
    private static Dictionary<Guid, (SoldWarranty Warranty, DateOnly Day)> ReadLastSales(
        DatastoreConnection connection,
        Guid[] chunk,
        string marks)
    {
        // Rows arrive in uid order and each later row overwrites the earlier one, so a serial with
        // sale issues from sale A and then sale B ends up mapped to B.
        var newest = new Dictionary<Guid, Guid>();
        foreach (var (serial, sale) in CatalogRead.Many(connection,
            FormattableString.Invariant($"SELECT serial_uid, source_uid FROM stock_ledger\nWHERE serial_uid IN ({marks}) AND source_type = {(int)StockSourceType.Sale} AND qty_delta_e6 < 0\nORDER BY uid;"),
            statement => { for (var index = 0; index < chunk.Length; index++) { SecurityRowStamp.BindUid(statement, index + 1, chunk[index]); } },
            statement => (InventoryRead.Uid(statement, 0), InventoryRead.Uid(statement, 1))))
        {
            newest[serial] = sale;
        }

        var result = new Dictionary<Guid, (SoldWarranty, DateOnly)>();
        // No sale issues in this chunk, so the sale-line query is skipped.
        if (newest.Count == 0)
        {
            return result;
        }

        // Reads every sale line for the chunk's serials, joined to its sale for the day number.
        // warranty_months stays null when the column is NULL.
        foreach (var (serial, sale, day, json, months) in CatalogRead.Many(connection,
            FormattableString.Invariant($"SELECT l.serial_uid, s.uid, s.business_day, COALESCE(l.warranty_json, ''), l.warranty_months\nFROM sale_line l JOIN sale s ON s.uid = l.sale_uid\nWHERE l.serial_uid IN ({marks});"),
            statement => { for (var index = 0; index < chunk.Length; index++) { SecurityRowStamp.BindUid(statement, index + 1, chunk[index]); } },
            statement => (InventoryRead.Uid(statement, 0), InventoryRead.Uid(statement, 1), DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 2)),
                Text(statement, 3), raw.sqlite3_column_type(statement, 4) == raw.SQLITE_NULL ? (int?)null : raw.sqlite3_column_int(statement, 4))))
        {
            // Only the line belonging to the sale chosen above counts, so lines from older sales
            // of the same handset are ignored.
            if (newest.TryGetValue(serial, out var wanted) && wanted == sale)
            {
                result[serial] = (WarrantyCopy.OfSaleLine(json, months, day), day);
            }
        }

        return result;
    }

    /// <summary>
    /// Columns follow the card query's order. Index 9 is the product uid, which is returned beside
    /// the facts rather than inside them.
    /// </summary>
    private (DeviceConflictFacts Facts, Guid ProductUid) Row(sqlite3_stmt statement) => (
        new DeviceConflictFacts(
            SerialUid: InventoryRead.Uid(statement, 0),
            ProductName: Text(statement, 1),
            DeviceType: (DeviceType)raw.sqlite3_column_int(statement, 2),
            LocationName: Text(statement, 3),
            SupplierName: Text(statement, 4),
            CameInOn: Day(statement, 5),
            LeftOn: Day(statement, 6),
            BuyerName: Text(statement, 7),
            SoldFor: CatalogRead.NullableMoney(statement, 8, currency)),
        InventoryRead.Uid(statement, 9));

    /// <summary>
    /// NULL reads as an empty string, matching the COALESCE defaults in the query.
    /// </summary>
    private static string Text(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL ? string.Empty : raw.sqlite3_column_text(statement, index).utf8_to_string();

    /// <summary>
    /// NULL, such as a MAX over no ledger rows, stays null instead of becoming a day.
    /// </summary>
    private static DateOnly? Day(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL ? null : DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, index));
}
