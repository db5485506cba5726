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
    /// Held only for its Read path; this class never writes.
    /// </summary>
    private readonly DatastoreWriter writer;

    public SqliteSaleCorrectionSource(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    /// <summary>
    /// Returns null when no sale row matches. The lines are loaded inside the same Read callback
    /// and on the same connection as the header, so both come from one read. Lines are queried only
    /// after a header row is found.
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
                   BusinessNumber: statement.column_text(0).utf8_to_string(),
                   CustomerUid: Uuid7Storage.FromBytes(statement.column_blob(1)),
                   CustomerName: statement.column_text(2).utf8_to_string(),
                   GroupUid: CatalogRead.NullableUid(statement, 3) ?? Guid.Empty,
                   GroupName: statement.column_text(4).utf8_to_string(),
                   GroupPercentage: statement.column_int64(5),
                   InvoiceDiscount: statement.column_int64(6),
                   Total: statement.column_int64(7),
                   SessionUid: Uuid7Storage.FromBytes(statement.column_blob(8)),
                   UsedStoreCredit: statement.column_int(9) == 1,
                   IsExchange: statement.column_int(10) == 1,
                   SalespersonUid: CatalogRead.NullableUid(statement, 11) ?? Guid.Empty,
                   HasTradeIn: statement.column_int(12) == 1)) is { } header
               ? new StoredSale(
                   Uid: saleUid,
                   BusinessNumber: header.BusinessNumber,
                   CustomerUid: header.CustomerUid,
                   CustomerName: header.CustomerName,
                   GroupUid: header.GroupUid,
                   GroupName: header.GroupName,
                   GroupPercentage: header.GroupPercentage,
                   InvoiceDiscount: header.InvoiceDiscount,
                   Total: header.Total,
                   SessionUid: header.SessionUid,
                   UsedStoreCredit: header.UsedStoreCredit,
                   IsExchange: header.IsExchange,
                   Lines: Lines(connection, saleUid),
                   SalespersonUid: header.SalespersonUid,
                   HasTradeIn: header.HasTradeIn)
               : null);

    private static IReadOnlyList<StoredSaleLine> Lines(DatastoreConnection connection, Guid saleUid)
    {
        // All tax rows for the sale are fetched in one query and grouped by line, instead of one
        // query per line. The ORDER BY on line_no and then ordinal keeps each line's taxes in
        // their stored order, because items are appended as rows arrive.
        var taxesByLine = new Dictionary<Guid, List<StoredSaleTax>>();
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
                     statement => (Uuid7Storage.FromBytes(statement.column_blob(0)), statement.column_int64(1))))
        {
            // Starts a list the first time a line's uid appears; later rows for the same line
            // append to it.
            if (!taxesByLine.TryGetValue(lineUid, out var taxes))
            {
                taxes = [];
                taxesByLine[lineUid] = taxes;
            }

            taxes.Add(new StoredSaleTax(rate));
        }

        // The pack-unit columns come from PackLineReads helpers that take the table name. The
        // reader below relies on them filling positions 21 to 23.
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
                var lineUid = Uuid7Storage.FromBytes(statement.column_blob(0));
                // A line with no tax rows gets an empty list rather than a missing entry, so Taxes
                // is never null.
                var taxes = taxesByLine.TryGetValue(lineUid, out var found) ? found : new List<StoredSaleTax>();
                // Rebuilds the pack unit from the line's unit name and precision plus the three
                // PackLineReads columns.
                var unit = PackLineReads.Rebuild(
                    statement.column_text(5).utf8_to_string(),
                    statement.column_int(6),
                    statement.column_int64(21),
                    statement.column_text(22).utf8_to_string(),
                    statement.column_int(23));
                // Column type 5 is SQLite's NULL type. A NULL promotion uid means the line carried
                // no promotion, so no promotion record is built. The same test keeps a NULL floor
                // and NULL warranty as null instead of reading them as zero.
                var promotion = statement.column_type(24) == 5
                    ? null
                    : new StoredLinePromotion(
                        JobUid: Uuid7Storage.FromBytes(statement.column_blob(24)),
                        Kind: statement.column_text(25).utf8_to_string(),
                        Value: statement.column_int(26),
                        Discount: statement.column_int64(27),
                        EndsOn: (int)statement.column_int64(28),
                        Floor: statement.column_type(30) == 5 ? null : statement.column_int64(30));
                // Fields are read by column position, so any change to the SELECT list must keep
                // these indexes in step.
                return new StoredSaleLine(
                    LineNo: statement.column_int64(1),
                    ProductUid: Uuid7Storage.FromBytes(statement.column_blob(2)),
                    ProductName: statement.column_text(3).utf8_to_string(),
                    ProductSku: statement.column_text(4).utf8_to_string(),
                    UnitName: statement.column_text(5).utf8_to_string(),
                    UnitPrecision: statement.column_int(6),
                    QuantityMillis: statement.column_int64(7),
                    UnitPrice: statement.column_int64(8),
                    Discount: statement.column_int64(9),
                    InvoiceDiscount: statement.column_int64(10),
                    GroupDiscount: statement.column_int64(11),
                    Net: statement.column_int64(12),
                    Tax: statement.column_int64(13),
                    Gross: statement.column_int64(14),
                    BatchUid: CatalogRead.NullableUid(statement, 15),
                    BatchCode: statement.column_text(16).utf8_to_string(),
                    SerialUid: CatalogRead.NullableUid(statement, 17),
                    SerialCode: statement.column_text(18).utf8_to_string(),
                    Imei2: statement.column_text(19).utf8_to_string(),
                    WarrantyMonths: statement.column_type(20) == 5 ? null : statement.column_int(20),
                    Taxes: taxes,
                    SaleUnit: unit,
                    Promotion: promotion,
                    Mrp: statement.column_int64(29),
                    NetLine: statement.column_type(31) == 5 ? null : statement.column_int64(31));
            });
    }

    /// <summary>
    /// Holds the header columns until the row is confirmed. The full StoredSale is built only after
    /// that, which is when its lines are read.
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
