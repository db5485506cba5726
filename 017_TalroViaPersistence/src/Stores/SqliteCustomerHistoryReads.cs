using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalroVia.Application.Customers;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// SQLite reads that dress ledger references with shop facts: a sale's first line, item
/// count and credit tenders (and whether and what a correction replaced), and a return's
/// first line and item count.
/// </summary>
/// <remarks>
/// Each dresser reads one bounded batch per call, so a screenful of references costs one
/// round-trip, never one per row.
/// </remarks>
public sealed class SqliteCustomerHistoryReads : ICustomerHistoryReads
{
    // The timeline only dresses a screenful of reference rows.
    private const int MaxUids = 500;

    // PaymentMethodClass.Credit — tenders on a sale that the customer put on credit.
    private const int CreditClass = 3;

    private readonly DatastoreWriter writer;
    private readonly Currency currency;

    /// <summary>Creates the reads over an owned datastore writer.</summary>
    public SqliteCustomerHistoryReads(DatastoreWriter writer, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
    }

    /// <summary>
    /// The dresser's SQL shape: the first line's name, the item count, the credit-tendered
    /// total, whether a correction replaced the sale, and the number of the sale it replaces.
    /// </summary>
    internal static string SaleFactsSql(int count)
    {
        // Only CreditClass, a fixed constant, and the placeholder list are interpolated; sale uids
        // are always bound.
        return FormattableString.Invariant($@"SELECT s.uid,
       COALESCE((SELECT l.product_name FROM sale_line l WHERE l.sale_uid = s.uid ORDER BY l.line_no LIMIT 1), ''),
       (SELECT count(*) FROM sale_line l WHERE l.sale_uid = s.uid),
       (SELECT COALESCE(sum(p.amount_e4), 0) FROM payment p WHERE p.sale_uid = s.uid AND p.method_class = {CreditClass}),
       EXISTS (SELECT 1 FROM sale_correction c WHERE c.replaces_sale_uid = s.uid),
       COALESCE((SELECT o.business_number FROM sale_correction c JOIN sale o ON o.uid = c.replaces_sale_uid
                  WHERE c.replacement_sale_uid = s.uid), '')
FROM sale s
WHERE s.uid IN (") + Markers(count) + ");";
    }

    /// <summary>The returns dresser's shape: the first line's name and the unit count.</summary>
    internal static string ReturnItemsSql(int count)
    {
        return @"SELECT r.uid,
       COALESCE((SELECT l.product_name FROM return_line l WHERE l.return_uid = r.uid ORDER BY l.line_no LIMIT 1), ''),
       (SELECT count(*) FROM return_line l WHERE l.return_uid = r.uid)
FROM return_document r
WHERE r.uid IN (" + Markers(count) + ");";
    }

    /// <summary>See <see cref="ICustomerHistoryReads.SaleFacts(IReadOnlyList{Guid})"/>.</summary>
    public IReadOnlyDictionary<Guid, CustomerSaleFacts> SaleFacts(IReadOnlyList<Guid> saleUids)
    {
        ArgumentNullException.ThrowIfNull(saleUids);
        // Duplicates are removed before binding so each uid is bound once and the marker count
        // matches the bound values.
        Guid[] uids = Distinct(saleUids);
        // An empty batch returns early because "IN ()" would be an SQL syntax error.
        if (uids.Length == 0)
        {
            return new Dictionary<Guid, CustomerSaleFacts>();
        }

        // Only placeholder markers (?1..?N) and fixed columns are interpolated.
        string sql = SaleFactsSql(uids.Length);
        return writer.Read(connection =>
        {
            Dictionary<Guid, CustomerSaleFacts> facts = [];
            foreach ((Guid uid, CustomerSaleFacts entry) in CatalogRead.Many(
                connection,
                sql,
                statement => BindAll(statement, uids),
                statement => (
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                    new CustomerSaleFacts(
                        FirstItem: raw.sqlite3_column_text(statement, 1).utf8_to_string() ?? string.Empty,
                        LineCount: raw.sqlite3_column_int(statement, 2),
                        OnAccount: Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 3), currency),
                        Replaced: raw.sqlite3_column_int(statement, 4) != 0,
                        CorrectsNumber: raw.sqlite3_column_text(statement, 5).utf8_to_string() ?? string.Empty))))
            {
                // Uids with no sale row are absent from the result, so callers must treat a
                // missing key as no facts.
                facts[uid] = entry;
            }

            return facts;
        });
    }

    /// <summary>See <see cref="ICustomerHistoryReads.ReturnItems(IReadOnlyList{Guid})"/>.</summary>
    public IReadOnlyDictionary<Guid, CustomerReturnItems> ReturnItems(IReadOnlyList<Guid> returnUids)
    {
        ArgumentNullException.ThrowIfNull(returnUids);
        // The batch is capped at MaxUids; uids past the first 500 distinct ones are silently left
        // out of the result.
        Guid[] uids = Distinct(returnUids);
        if (uids.Length == 0)
        {
            return new Dictionary<Guid, CustomerReturnItems>();
        }

        // Only placeholder markers (?1..?N) and fixed columns are interpolated.
        string sql = ReturnItemsSql(uids.Length);
        return writer.Read(connection =>
        {
            Dictionary<Guid, CustomerReturnItems> items = [];
            foreach ((Guid uid, CustomerReturnItems entry) in CatalogRead.Many(
                connection,
                sql,
                statement => BindAll(statement, uids),
                statement => (
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                    new CustomerReturnItems(
                        FirstItem: raw.sqlite3_column_text(statement, 1).utf8_to_string() ?? string.Empty,
                        LineCount: raw.sqlite3_column_int(statement, 2)))))
            {
                // A return uid with no return_document row yields no entry.
                items[uid] = entry;
            }

            return items;
        });
    }

    private static Guid[] Distinct(IReadOnlyList<Guid> uids)
    {
        // Distinct keeps first-seen order, so Take always keeps the earliest 500 unique uids.
        return uids.Distinct().Take(MaxUids).ToArray();
    }

    // Placeholder markers only — the values are bound, never interpolated.
    private static string Markers(int count)
    {
        StringBuilder markers = new();
        for (int number = 1; number <= count; number++)
        {
            if (number > 1)
            {
                markers.Append(',');
            }

            // Markers are numbered from 1 to match BindAll's index + 1, e.g. count 3 gives
            // "?1,?2,?3".
            markers.Append('?').Append(number);
        }

        return markers.ToString();
    }

    private static void BindAll(sqlite3_stmt statement, Guid[] uids)
    {
        for (int index = 0; index < uids.Length; index++)
        {
            SecurityRowStamp.BindUid(statement, index + 1, uids[index]);
        }
    }
}
