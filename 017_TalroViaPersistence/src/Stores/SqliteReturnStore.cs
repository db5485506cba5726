/*
 * Reads return documents and facts tied to them from SQLite: single documents by uid, client key
 * or exchange replacement sale, all or only live returns of a sale, quantities already returned
 * per sale line, refunded amounts per payment method, settlements, and a sale's void record.
 * Liveness comes from the SQL predicate ReturnStanding.Live, and the per-sale lists are ordered by
 * time then uid. Documents are built by ReadDocuments, which reads headers first and then issues
 * one ReadLines query per header. Every public method runs inside writer.Read, and every amount
 * uses the one business currency given to the constructor.
 */
using System.Collections.Concurrent;
using TalroVia.Application.Sales;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Sales;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Sales;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>SQLite implementation of the return-document read store.</summary>
public sealed partial class SqliteReturnStore : IReturnStore, IReturnHistoryStore
{
    /// <summary>Header columns read by <see cref="ReadDocuments"/>, including the client key.</summary>
    private const string DocumentColumns =
        "uid, business_number, sale_uid, sale_number, customer_uid, customer_name, reason, " +
        "goods_e4, tax_e4, settled_to_khata_e4, refunded_e4, occurred_at_utc, is_without_invoice, " +
        "tax_treatment, client_key";

    /// <summary>
    /// Supplies the connection for every read through Read.
    /// </summary>
    private readonly DatastoreWriter writer;
    /// <summary>
    /// The currency of every Money this store builds; stored amounts are plain scaled integers
    /// without a currency.
    /// </summary>
    private readonly Currency businessCurrency;
    /// <summary>
    /// Builds the unit of non-pack lines from a unit code and precision; pack lines use
    /// PackLineReads.Rebuild instead.
    /// </summary>
    private readonly Func<string, int, Unit> units;

    /// <summary>
    /// <paramref name="unitOf"/> rebuilds a return-line item's unit from its code and decimal precision.
    /// </summary>
    public SqliteReturnStore(DatastoreWriter writer, Currency currency, Func<string, int, Unit> unitOf)
    {
        // A null writer or unit factory fails at construction rather than on the first read.
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(unitOf);
        this.writer = writer;
        businessCurrency = currency;
        units = unitOf;
    }

    /// <inheritdoc />
    public ReturnDocument? Find(Guid uid) =>
        writer.Read(connection =>
        {
            // An unknown uid returns null; otherwise the first document read is returned.
            List<ReturnDocument> documents = ReadDocuments(
                connection,
                $"SELECT {DocumentColumns} FROM return_document WHERE uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, uid));
            return documents.Count == 0 ? null : documents[0];
        });

    /// <inheritdoc />
    public ReturnDocument? FindByClientKey(Guid clientKey) =>
        writer.Read(connection =>
        {
            // The key is bound as 32 hex digits without hyphens ("N" format), so a key stored in
            // another text form would not match.
            List<ReturnDocument> documents = ReadDocuments(
                connection,
                $"SELECT {DocumentColumns} FROM return_document WHERE client_key = ?1;",
                statement => raw.sqlite3_bind_text(statement, 1, clientKey.ToString("N")));
            return documents.Count == 0 ? null : documents[0];
        });

    /// <inheritdoc />
    public ReturnDocument? ExchangedInto(Guid replacementSaleUid) =>
        writer.Read(connection =>
        {
            // Follows the exchange link from the replacement sale back to its return; null when
            // the sale has no link.
            List<ReturnDocument> documents = ReadDocuments(
                connection,
                $"SELECT {DocumentColumns} FROM return_document " +
                "WHERE uid = (SELECT return_uid FROM exchange_link WHERE sale_uid = ?1);",
                statement => SecurityRowStamp.BindUid(statement, 1, replacementSaleUid));
            return documents.Count == 0 ? null : documents[0];
        });

    /// <inheritdoc />
    public IReadOnlyList<ReturnDocument> ForSale(Guid saleUid) =>
        writer.Read(connection => ReadDocuments(
            connection,
            $"SELECT {DocumentColumns} FROM return_document WHERE sale_uid = ?1 " +
            "ORDER BY occurred_at_utc, uid;",
            statement => SecurityRowStamp.BindUid(statement, 1, saleUid)));

    /// <inheritdoc />
    public IReadOnlyList<ReturnDocument> LiveForSale(Guid saleUid) =>
        writer.Read(connection => ReadDocuments(
            connection,
            $"SELECT {DocumentColumns} FROM return_document " +
            $"WHERE sale_uid = ?1 AND {ReturnStanding.Live("return_document.uid")} " +
            "ORDER BY occurred_at_utc, uid;",
            statement => SecurityRowStamp.BindUid(statement, 1, saleUid)));

    /// <inheritdoc />
    public long ReturnedScaledUnits(Guid saleLineUid) => ReturnedScaledUnits(saleLineUid, Guid.Empty);

    /// <inheritdoc />
    public long ReturnedScaledUnits(Guid saleLineUid, Guid excludingReturnUid) =>
        writer.Read(connection =>
            CatalogRead.Many(
                connection,
                "SELECT COALESCE(sum(return_line.qty_e6), 0)\n  FROM return_line\n " +
                "WHERE return_line.sale_line_uid = ?1\n   AND return_line.return_uid <> ?2\n   AND " +
                ReturnStanding.Live("return_line.return_uid") + ";",
                statement =>
                {
                    // The overload without an exclusion passes Guid.Empty here. Only lines of live
                    // returns count, and lines of the excluded return are left out. The sum is in
                    // qty_e6 scaled units, and COALESCE makes it 0 with no matching lines, so the
                    // aggregate yields the single row that [0] reads.
                    SecurityRowStamp.BindUid(statement, 1, saleLineUid);
                    SecurityRowStamp.BindUid(statement, 2, excludingReturnUid);
                },
                statement => raw.sqlite3_column_int64(statement, 0))[0]);

    /// <inheritdoc />
    public IReadOnlyList<ReturnSettlement> SettlementOf(Guid returnUid) =>
        writer.Read(connection => CatalogRead.Many(
            connection,
            "SELECT uid, line_no, method_uid, method_name, method_class, amount_e4, reference\n" +
            "  FROM return_settlement WHERE return_uid = ?1 ORDER BY line_no;",
            statement => SecurityRowStamp.BindUid(statement, 1, returnUid),
            statement => new ReturnSettlement(
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                raw.sqlite3_column_int(statement, 1),
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 2)),
                raw.sqlite3_column_text(statement, 3).utf8_to_string(),
                (PaymentBehaviourClass)raw.sqlite3_column_int(statement, 4),
                Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 5), businessCurrency),
                raw.sqlite3_column_text(statement, 6).utf8_to_string())));

    /// <inheritdoc />
    public IReadOnlyDictionary<Guid, long> RefundedByMethod(Guid saleUid) =>
        RefundedByMethod(saleUid, Guid.Empty);

    /// <inheritdoc />
    public IReadOnlyDictionary<Guid, long> RefundedByMethod(Guid saleUid, Guid excludingReturnUid) =>
        writer.Read(connection =>
        {
            // Live returns only.
            string forSale =
                "SELECT s.method_uid, sum(s.amount_e4)\n" +
                "  FROM return_settlement s\n" +
                "  JOIN return_document d ON d.uid = s.return_uid\n" +
                " WHERE d.sale_uid = ?1\n   AND d.uid <> ?2\n   AND " + ReturnStanding.Live("d.uid") + "\n" +
                " GROUP BY s.method_uid;";
            // Settlements of the sale's live returns, other than the excluded one, summed per
            // payment method in scaled units; two live returns settling 500000 and 250000 by the
            // same method give that method 750000. A method never used has no key rather than a
            // zero entry.
            var rows = CatalogRead.Many(
                connection,
                forSale,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, saleUid);
                    SecurityRowStamp.BindUid(statement, 2, excludingReturnUid);
                },
                statement => (
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                    raw.sqlite3_column_int64(statement, 1)));
            // GROUP BY yields one row per method, so each key is set once.
            var byMethod = new Dictionary<Guid, long>(rows.Count);
            foreach ((Guid methodUid, long scaled) in rows)
            {
                byMethod[methodUid] = scaled;
            }

            return byMethod;
        });

    /// <inheritdoc />
    public VoidRecord? VoidOf(Guid saleUid) =>
        writer.Read(connection =>
        {
            // Optional branch, register, session and approver uids read as Guid.Empty when NULL.
            IReadOnlyList<VoidRecord> records = CatalogRead.Many(
                connection,
                "SELECT uid, branch_uid, register_uid, session_uid, sale_uid, sale_number,\n" +
                "       reason, user_uid, approver_uid, was_closed_session, total_e4,\n" +
                "       occurred_at_utc, business_day\n  FROM void_record WHERE sale_uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, saleUid),
                statement => new VoidRecord(
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                    CatalogRead.NullableUid(statement, 1) ?? Guid.Empty,
                    CatalogRead.NullableUid(statement, 2) ?? Guid.Empty,
                    CatalogRead.NullableUid(statement, 3) ?? Guid.Empty,
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 4)),
                    raw.sqlite3_column_text(statement, 5).utf8_to_string(),
                    raw.sqlite3_column_text(statement, 6).utf8_to_string(),
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 7)),
                    CatalogRead.NullableUid(statement, 8) ?? Guid.Empty,
                    raw.sqlite3_column_int(statement, 9) == 1,
                    Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 10), businessCurrency),
                    SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 11)),
                    DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 12))));
            // Null when the sale has no void record; otherwise the first row read.
            return records.Count == 0 ? null : records[0];
        });

    /// <summary>
    /// Runs the given header query, whose select list must match DocumentColumns in order, then
    /// loads each document's lines with a separate query; the result keeps the header query's row
    /// order.
    /// </summary>
    private List<ReturnDocument> ReadDocuments(
        DatastoreConnection connection, string sql, Action<sqlite3_stmt>? bind)
    {
        // Headers are materialised first with an empty line list, each paired with its uid for the
        // line lookup.
        IReadOnlyList<(ReturnDocument Document, Guid Uid)> headers = CatalogRead.Many(
            connection,
            sql,
            bind,
            statement =>
            {
                Guid uid = Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0));
                return (new ReturnDocument(
                    uid,
                    raw.sqlite3_column_text(statement, 1).utf8_to_string(),
                    // A return without a receipt has no sale (NULL), read as Guid.Empty as it was written.
                    CatalogRead.NullableUid(statement, 2) ?? Guid.Empty,
                    raw.sqlite3_column_text(statement, 3).utf8_to_string(),
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 4)),
                    raw.sqlite3_column_text(statement, 5).utf8_to_string(),
                    raw.sqlite3_column_text(statement, 6).utf8_to_string(),
                    [],
                    Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 7), businessCurrency),
                    Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 8), businessCurrency),
                    Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 9), businessCurrency),
                    Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 10), businessCurrency),
                    SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 11)),
                    raw.sqlite3_column_int(statement, 12) == 1)
                {
                    // A NULL tax treatment reads as an empty string, and a NULL client key reads
                    // as Guid.Empty; the client key is stored as its text, as the writer binds it.
                    TaxTreatment = raw.sqlite3_column_type(statement, 13) == raw.SQLITE_NULL
                        ? string.Empty : raw.sqlite3_column_text(statement, 13).utf8_to_string(),
                    IdempotencyKey = raw.sqlite3_column_type(statement, 14) == raw.SQLITE_NULL
                        ? Guid.Empty : Guid.Parse(raw.sqlite3_column_text(statement, 14).utf8_to_string()),
                }, uid);
            });

        var documents = new List<ReturnDocument>();
        foreach ((ReturnDocument document, Guid uid) in headers)
        {
            // The record is copied with its lines filled in, replacing the header's empty list.
            documents.Add(document with { Lines = ReadLines(connection, uid) });
        }

        return documents;
    }

    /// <summary>A NULL column reads as no amount, not zero.</summary>
    private Money? ReadMoney(sqlite3_stmt statement, int column) =>
        raw.sqlite3_column_type(statement, column) == raw.SQLITE_NULL
            ? null
            : Money.FromScaledUnits(raw.sqlite3_column_int64(statement, column), businessCurrency);

    /// <summary>
    /// Ordinals 17 to 19 are the pack rebuild factor, root base code and root base places from
    /// PackLineReads, and 25 is unit_factor; ReadLines reads every column by these positions.
    /// </summary>
    private static readonly string LineColumns =
            "uid, line_no, sale_line_uid, product_uid, product_name, unit_name, unit_precision, qty_e6, " +
            "unit_price_e4, discount_e4, tax_e4, net_e4, gross_e4, restocked, reason, disposition, " +
            "destination_location_uid, " + PackLineReads.RebuildFactor("return_line") + ", " +
            PackLineReads.RootBaseCode("return_line") + ", " + PackLineReads.RootBasePlaces("return_line") +
            ", price_cap_e4, tax_group_uid, tax_rate_bp, indicative_tax_e4, batch_uid, unit_factor";

    /// <summary>
    /// Lines of one return in line_no order, each unit rebuilt before the quantity is built from
    /// its scaled value.
    /// </summary>
    private IReadOnlyList<ReturnLine> ReadLines(DatastoreConnection connection, Guid returnUid) =>
        CatalogRead.Many(
            connection,
            $"SELECT {LineColumns} FROM return_line WHERE return_uid = ?1 ORDER BY line_no;",
            statement => SecurityRowStamp.BindUid(statement, 1, returnUid),
            statement =>
            {
                string unitName = raw.sqlite3_column_text(statement, 5).utf8_to_string();
                long factor = raw.sqlite3_column_int64(statement, 17);
                // A rebuild factor above 1 means a pack line whose unit is rebuilt from its root
                // base unit; otherwise the injected factory builds it from name and precision.
                Unit unit = factor > 1
                    ? PackLineReads.Rebuild(unitName, raw.sqlite3_column_int(statement, 6), factor,
                        raw.sqlite3_column_text(statement, 18).utf8_to_string(),
                        raw.sqlite3_column_int(statement, 19))
                    : units(unitName, raw.sqlite3_column_int(statement, 6));
                return new ReturnLine(
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                    raw.sqlite3_column_int(statement, 1),
                    CatalogRead.NullableUid(statement, 2) ?? Guid.Empty,
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 3)),
                    raw.sqlite3_column_text(statement, 4).utf8_to_string(),
                    Quantity.FromScaledUnits(raw.sqlite3_column_int64(statement, 7), unit),
                    Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 8), businessCurrency),
                    Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 9), businessCurrency),
                    Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 10), businessCurrency),
                    Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 11), businessCurrency),
                    Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 12), businessCurrency),
                    raw.sqlite3_column_int(statement, 13) == 1,
                    (ReturnDisposition)raw.sqlite3_column_int(statement, 15),
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 16)))
                {
                    // InPack comes from unit_factor (25) while UnitFactor holds the rebuild factor
                    // (17). NULL price cap and indicative tax read as no amount, a NULL tax group
                    // as Guid.Empty, a NULL tax rate as 0 basis points, and a NULL batch as null.
                    Reason = raw.sqlite3_column_text(statement, 14).utf8_to_string() ?? string.Empty,
                    InPack = raw.sqlite3_column_int64(statement, 25) > 1L,
                    UnitFactor = factor,
                    PriceCap = ReadMoney(statement, 20),
                    TaxGroupUid = raw.sqlite3_column_type(statement, 21) == raw.SQLITE_NULL
                        ? Guid.Empty : Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 21)),
                    TaxRateBasisPoints = raw.sqlite3_column_type(statement, 22) == raw.SQLITE_NULL
                        ? 0 : raw.sqlite3_column_int(statement, 22),
                    IndicativeTax = ReadMoney(statement, 23),
                    BatchUid = raw.sqlite3_column_type(statement, 24) == raw.SQLITE_NULL
                        ? null : Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 24)),
                };
            });
}
