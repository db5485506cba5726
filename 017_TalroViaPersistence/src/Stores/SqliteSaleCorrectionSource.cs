/*
 * Loads one stored sale and its lines for a correction, inside a single callback of the writer's
 * read method. The header query runs first and also yields three existence flags from subqueries:
 * a store credit entry with direction 2 for this sale, an exchange link, and a trade-in. If no
 * header row matches, the result is null and no lines are read. Otherwise `Lines` runs on the same
 * connection, reading taxes first and then lines. Each line is then joined with its taxes, its
 * rebuilt pack unit and its optional promotion.
 */
using SQLitePCL;
using TalroVia.Application.Sales;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Stores;

/// <summary>Reads a sale — its header, customer, session, flags, and every line with its
/// taxes and promotion — for a sale correction. Read-only.</summary>
public sealed class SqliteSaleCorrectionSource : ISaleCorrectionSource
{
    /// <summary>
    /// Every query goes through this writer's `Read` callback, and `Lines` receives that callback's
    /// connection, so the header and the lines are read on one connection.
    /// </summary>
    private readonly DatastoreWriter writer;

    public SqliteSaleCorrectionSource(DatastoreWriter writer)
    {
        // A null writer fails here at construction rather than on the first `Read`.
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    /// <summary>
    /// Returns null when `CatalogRead.One` yields no header, and `Lines` is only evaluated on the
    /// non-null branch. Nullable uid columns for customer, group, session and salesperson become
    /// `Guid.Empty`, so callers cannot tell a missing value from a stored empty uid. Each EXISTS
    /// column is true only when it reads exactly 1. Scaled amounts are copied unchanged as raw
    /// integers.
    /// </summary>
    public StoredSale? Read(Guid saleUid)
        => writer.Read(connection => CatalogRead.One(
               connection,
               """
               SELECT business_number, customer_uid, customer_name,
                      customer_group_uid, customer_group_name, group_discount_pct_e4,
                      invoice_discount_e4, total_e4, session_uid,
                      EXISTS (SELECT 1 FROM store_credit_entry
                               WHERE store_credit_entry.document_uid = sale.uid AND store_credit_entry.direction = 2),
                      EXISTS (SELECT 1 FROM exchange_link WHERE exchange_link.sale_uid = sale.uid),
                      salesperson_uid,
                      EXISTS (SELECT 1 FROM trade_in WHERE trade_in.sale_uid = sale.uid)
                 FROM sale
                WHERE uid = ?1;
               """,
               statement => SecurityRowStamp.BindUid(statement, 1, saleUid),
               statement => new StoredHeader(
                   BusinessNumber: raw.sqlite3_column_text(statement, 0).utf8_to_string(),
                   CustomerUid: CatalogRead.NullableUid(statement, 1) ?? Guid.Empty,
                   CustomerName: raw.sqlite3_column_text(statement, 2).utf8_to_string(),
                   GroupUid: CatalogRead.NullableUid(statement, 3) ?? Guid.Empty,
                   GroupName: raw.sqlite3_column_text(statement, 4).utf8_to_string(),
                   GroupPercentage: raw.sqlite3_column_int64(statement, 5),
                   InvoiceDiscount: raw.sqlite3_column_int64(statement, 6),
                   Total: raw.sqlite3_column_int64(statement, 7),
                   SessionUid: CatalogRead.NullableUid(statement, 8) ?? Guid.Empty,
                   UsedStoreCredit: raw.sqlite3_column_int(statement, 9) == 1,
                   IsExchange: raw.sqlite3_column_int(statement, 10) == 1,
                   SalespersonUid: CatalogRead.NullableUid(statement, 11) ?? Guid.Empty,
                   HasTradeIn: raw.sqlite3_column_int(statement, 12) == 1)) is { } header
               ? new StoredSale(
                   Uid: saleUid,
                   BusinessNumber: header.BusinessNumber,
                   CustomerUid: header.CustomerUid,
                   CustomerName: header.CustomerName,
                   CustomerGroupUid: header.GroupUid,
                   CustomerGroupName: header.GroupName,
                   CustomerGroupScaledPercentage: header.GroupPercentage,
                   InvoiceDiscountScaled: header.InvoiceDiscount,
                   TotalScaled: header.Total,
                   SessionUid: header.SessionUid,
                   UsedStoreCredit: header.UsedStoreCredit,
                   IsExchangeReplacement: header.IsExchange,
                   Lines: Lines(connection, saleUid),
                   SalespersonUid: header.SalespersonUid,
                   HasTradeIn: header.HasTradeIn)
               : null);

    /// <summary>
    /// Runs two queries for one sale: all tax rows first, then the line rows. Each line is matched
    /// to its taxes through the in-memory map, so per-line tax lookups are avoided. Lines come back
    /// ordered by `line_no`.
    /// </summary>
    private static IReadOnlyList<StoredSaleLine> Lines(DatastoreConnection connection, Guid saleUid)
    {
        // Maps a line uid to its tax rates. A line with no tax rows never gets a key.
        var taxesByLine = new Dictionary<Guid, List<StoredSaleTax>>();
        // Because the query orders by `line_no` and then `ordinal`, each list receives its rates
        // in ordinal order. For example, rows (A, 1) then (A, 2) give A the list [rate1, rate2].
        foreach (var (lineUid, rate) in CatalogRead.Many(
                     connection,
                     """
                     SELECT sale_line_tax.sale_line_uid, sale_line_tax.rate_e6
                       FROM sale_line_tax
                       JOIN sale_line ON sale_line.uid = sale_line_tax.sale_line_uid
                      WHERE sale_line.sale_uid = ?1
                      ORDER BY sale_line.line_no, sale_line_tax.ordinal;
                     """,
                     statement => SecurityRowStamp.BindUid(statement, 1, saleUid),
                     statement => (Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)), raw.sqlite3_column_int64(statement, 1))))
        {
            // The first tax seen for a line creates its list, and later taxes for that line append
            // to it.
            if (!taxesByLine.TryGetValue(lineUid, out var taxes))
            {
                taxes = [];
                taxesByLine[lineUid] = taxes;
            }

            // Only the rate is kept for each tax. Other tax columns are not selected.
            taxes.Add(new StoredSaleTax(rate));
        }

        // Column positions are fixed by this SELECT. The three `PackLineReads` expressions occupy
        // indices 21 to 23, and the promotion columns occupy 24 to 30. Adding or moving a column
        // shifts every index used in the row lambda below.
        return CatalogRead.Many(
            connection,
            $"""
             SELECT uid, line_no, product_uid, product_name, product_sku, unit_name, unit_precision,
                    qty_e6, unit_price_e4, discount_e4, invoice_discount_e4, group_discount_e4,
                    net_e4, tax_e4, gross_e4, batch_uid, batch_no, serial_uid, serial_no, imei2, warranty_months,
                    {PackLineReads.RebuildFactor("sale_line")}, {PackLineReads.RootBaseCode("sale_line")}, {PackLineReads.RootBasePlaces("sale_line")},
                    promotion_uid, promotion_name, promotion_kind, promotion_value_e4, promotion_ends_day, promotion_discount_e4,
                    promotion_floor_e4, mrp_e4
               FROM sale_line
              WHERE sale_uid = ?1
              ORDER BY line_no;
             """,
            statement => SecurityRowStamp.BindUid(statement, 1, saleUid),
            statement =>
            {
                var lineUid = Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0));
                // A line without taxes gets a new empty list instead of a shared one. `Taxes` is
                // therefore never null.
                var taxes = taxesByLine.TryGetValue(lineUid, out var found) ? found : new List<StoredSaleTax>();
                // The pack unit is rebuilt from the line's stored unit code (column 5) and places
                // (column 6), together with the factor, root base code and root base places
                // computed in the SQL.
                var unit = PackLineReads.Rebuild(
                    raw.sqlite3_column_text(statement, 5).utf8_to_string(),
                    raw.sqlite3_column_int(statement, 6),
                    raw.sqlite3_column_int64(statement, 21),
                    raw.sqlite3_column_text(statement, 22).utf8_to_string(),
                    raw.sqlite3_column_int(statement, 23));
                // Column type 5 is SQLite's NULL type code. A null `promotion_uid` means the line
                // has no promotion, and columns 25 to 30 are then ignored. A null promotion name
                // becomes an empty string. A null floor stays null.
                var promotion = raw.sqlite3_column_type(statement, 24) == 5
                    ? null
                    : new StoredLinePromotion(
                        Uid: Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 24)),
                        Name: raw.sqlite3_column_text(statement, 25).utf8_to_string() ?? string.Empty,
                        Kind: raw.sqlite3_column_int(statement, 26),
                        ValueScaled: raw.sqlite3_column_int64(statement, 27),
                        EndsDay: (int)raw.sqlite3_column_int64(statement, 28),
                        FloorScaled: raw.sqlite3_column_type(statement, 30) == 5 ? null : raw.sqlite3_column_int64(statement, 30));
                // `PromotionDiscountScaled` is forced to 0 when there is no promotion, whatever
                // column 29 holds. Warranty months and MRP map SQL NULL to C# null, while the text
                // columns are passed through as read.
                return new StoredSaleLine(
                    LineNo: raw.sqlite3_column_int64(statement, 1),
                    ProductUid: Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 2)),
                    ProductName: raw.sqlite3_column_text(statement, 3).utf8_to_string(),
                    Sku: raw.sqlite3_column_text(statement, 4).utf8_to_string(),
                    UnitCode: raw.sqlite3_column_text(statement, 5).utf8_to_string(),
                    UnitPlaces: raw.sqlite3_column_int(statement, 6),
                    QuantityScaled: raw.sqlite3_column_int64(statement, 7),
                    UnitPriceScaled: raw.sqlite3_column_int64(statement, 8),
                    DiscountScaled: raw.sqlite3_column_int64(statement, 9),
                    InvoiceDiscountScaled: raw.sqlite3_column_int64(statement, 10),
                    GroupDiscountScaled: raw.sqlite3_column_int64(statement, 11),
                    NetScaled: raw.sqlite3_column_int64(statement, 12),
                    TaxScaled: raw.sqlite3_column_int64(statement, 13),
                    GrossScaled: raw.sqlite3_column_int64(statement, 14),
                    BatchUid: CatalogRead.NullableUid(statement, 15),
                    BatchNo: raw.sqlite3_column_text(statement, 16).utf8_to_string(),
                    SerialUid: CatalogRead.NullableUid(statement, 17),
                    SerialNo: raw.sqlite3_column_text(statement, 18).utf8_to_string(),
                    Imei2: raw.sqlite3_column_text(statement, 19).utf8_to_string(),
                    WarrantyMonths: raw.sqlite3_column_type(statement, 20) == 5 ? null : raw.sqlite3_column_int(statement, 20),
                    Taxes: taxes,
                    RebuiltUnit: unit,
                    Promotion: promotion,
                    PromotionDiscountScaled: promotion is null ? 0 : raw.sqlite3_column_int64(statement, 29),
                    MrpScaled: raw.sqlite3_column_type(statement, 31) == 5 ? null : raw.sqlite3_column_int64(statement, 31));
            });
    }

    /// <summary>
    /// Holds the header row until the lines are read. Its members are renamed into `StoredSale`;
    /// for example, `GroupPercentage` becomes `CustomerGroupScaledPercentage` and `IsExchange`
    /// becomes `IsExchangeReplacement`.
    /// </summary>
    private sealed record StoredHeader(
        string BusinessNumber,
        Guid CustomerUid,
        string CustomerName,
        Guid GroupUid,
        string GroupName,
        long GroupPercentage,
        long InvoiceDiscount,
        long Total,
        Guid SessionUid,
        bool UsedStoreCredit,
        bool IsExchange,
        Guid SalespersonUid,
        bool HasTradeIn);
}
