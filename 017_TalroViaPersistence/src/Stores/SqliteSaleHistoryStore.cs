/*
 * Reads finalised sales back from SQLite for the history list, the drill-in, returns and reprints.
 * Find, FindByNumber, Detail and Receipt all go through ReadDocument, which reads one header row
 * and then that sale's lines and payments on the same connection. WithWarranties then attaches
 * installed warranties in a separate read. Search and SearchPage build a Filter whose parameter
 * numbers are shared by the WHERE text, the matched-product column and the LIMIT/OFFSET
 * placeholders that follow it. Settlement is derived in SQL on each read, with a void taking
 * precedence over returns and returns over credit. Every summary query appends exactly one extra
 * column after SummaryColumns, so ReadSummary can read indexes 0 to 12 by position.
 */
using System.Globalization;
using System.Text;
using TalroVia.Application.Printing;
using TalroVia.Application.Sales;
using TalroVia.Core.Documents;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Payments;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Sales;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The stored sales read back for the history, the drill-in, returns and reprints: the headers in
/// <c>sale</c>, their lines in <c>sale_line</c> and their tenders in <c>payment</c>, as the
/// finalisation wrote them. A sale's settlement is read from what was done to it since: a void
/// (<c>void_record</c>), live returns (<c>return_document</c>) or a credit tender.
/// </summary>
public sealed class SqliteSaleHistoryStore : ISaleHistoryStore
{
    /// <summary>
    /// Twelve columns, indexes 0–11, read by position in ReadSummary. Every query appends one more
    /// column at index 12 (the matched product name, or ''), because ReadSummary always reads index
    /// 12. The last column lists the distinct tender method names, sorted in the subquery and
    /// joined with ", ", or '' when the sale has no payment rows. For example, tenders Cash, Card,
    /// Cash give "Card, Cash".
    /// </summary>
    private const string SummaryColumns = """
        s.uid, s.business_number, s.business_day, s.occurred_at_utc, s.total_e4, s.customer_uid, s.customer_name,
        s.user_uid, s.session_uid, s.status,
        (SELECT count(*) FROM sale_line l WHERE l.sale_uid = s.uid),
        coalesce((SELECT group_concat(method_name, ', ') FROM (SELECT DISTINCT p.method_name FROM payment p
          WHERE p.sale_uid = s.uid ORDER BY p.method_name)), '')
        """;

    /// <summary>
    /// All reads run through writer.Read, and WithWarranties hands it to its own warranty reader.
    /// </summary>
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Every scaled e4 column is turned into Money in this one currency.
    /// </summary>
    private readonly Currency currency;
    /// <summary>
    /// When null, Last binds NULL, and the SQL falls back to the newest business_day stored on any
    /// sale.
    /// </summary>
    private readonly Func<DateOnly>? businessToday;

    /// <param name="writer">The datastore.</param>
    /// <param name="currency">The currency the sale amounts are stored in.</param>
    /// <param name="businessToday">
    /// Today's business day, for <see cref="Last"/>; without it "today" is the newest business
    /// day any stored sale carries.
    /// </param>
    public SqliteSaleHistoryStore(DatastoreWriter writer, Currency currency, Func<DateOnly>? businessToday = null)
    {
        // Only the writer is checked; currency and businessToday are stored as given.
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
        this.businessToday = businessToday;
    }

    /// <inheritdoc />
    public SaleHistoryDocument? Find(Guid uid)
    {
        // The uid is bound as parameter 1, which the predicate text refers to as ?1.
        var document = writer.Read(connection => ReadDocument(connection, "s.uid = ?1",
            statement => SecurityRowStamp.BindUid(statement, 1, uid)));
        // Warranties are attached after the Read returns, in a read of their own.
        return WithWarranties(document);
    }

    /// <inheritdoc />
    public SaleHistoryDocument? FindByNumber(string businessNumber)
    {
        // A blank or whitespace-only number returns null without querying.
        if (string.IsNullOrWhiteSpace(businessNumber))
        {
            return null;
        }

        // The match is trimmed and case-insensitive. If more than one sale matches, ReadDocument's
        // ORDER BY … LIMIT 1 picks the newest.
        var document = writer.Read(connection => ReadDocument(connection, "s.business_number = ?1 COLLATE NOCASE",
            statement => sqlite3_bind_text(statement, 1, businessNumber.Trim())));
        return WithWarranties(document);
    }

    /// <inheritdoc />
    public SaleSummary? Last(Guid? userUid = null) => writer.Read(connection => CatalogRead.One(connection,
        FormattableString.Invariant($"""
            SELECT {SummaryColumns}, '' FROM sale s
            WHERE s.status = 0 AND (?1 IS NULL OR s.user_uid = ?1)
              AND s.business_day = coalesce(?2, (SELECT max(business_day) FROM sale))
              AND NOT EXISTS (SELECT 1 FROM void_record v WHERE v.sale_uid = s.uid)
            ORDER BY s.occurred_at_utc DESC, s.uid DESC LIMIT 1;
            """),
        statement =>
        {
            // When userUid is null, "?1 IS NULL" lets every cashier's sales through. The query
            // also keeps only status 0 and sales with no void_record.
            CatalogRead.BindNullableUid(statement, 1, userUid);
            // With a business-day source, parameter 2 is today's day number, so a cashier with no
            // sale today gets null.
            if (businessToday is { } today)
            {
                sqlite3_bind_int(statement, 2, today().DayNumber);
            }
            else
            {
                // NULL makes coalesce use the newest business day of any sale, whatever its status
                // or cashier. So if the newest stored sale is from yesterday, the latest matching
                // sale of yesterday is returned.
                sqlite3_bind_null(statement, 2);
            }
        },
        ReadSummary));

    /// <inheritdoc />
    public IReadOnlyList<SaleSummary> Search(SaleSearch search)
    {
        // Built once, so the WHERE text and its binders agree. filter.Next is the first parameter
        // number after the filter's own parameters.
        var filter = Filter.For(search);
        return writer.Read(connection => CatalogRead.Many(connection,
            FormattableString.Invariant($"""
                SELECT {SummaryColumns}, {filter.MatchedProduct} FROM sale s WHERE {filter.Where}
                ORDER BY {OrderBy(search)} LIMIT ?{filter.Next} OFFSET ?{filter.Next + 1};
                """),
            statement =>
            {
                filter.Bind(statement);
                // A Limit of zero or less means no limit. For example, with a filter that uses
                // ?1–?3, LIMIT is bound at ?4 and OFFSET at ?5.
                sqlite3_bind_int64(statement, filter.Next, search.Limit > 0 ? search.Limit : long.MaxValue);
                // A negative offset is treated as 0.
                sqlite3_bind_int64(statement, filter.Next + 1, Math.Max(0, search.Offset));
            },
            ReadSummary));
    }

    /// <inheritdoc />
    public SalePage SearchPage(SaleSearch search)
    {
        // One filter serves both the page query and the count, and both use the same parameter
        // numbers.
        var filter = Filter.For(search);
        return writer.Read(connection =>
        {
            // Index 13 carries SettlementSql. Its CASE order makes a voided sale Voided even when
            // it has returns. A sale is Refunded only when its live returns total at least its
            // total and that total is above 0, so a zero-total sale with a return comes back
            // PartlyRefunded. sale_type 3 gives OnCredit.
            var rows = CatalogRead.Many(connection,
                FormattableString.Invariant($"""
                    SELECT {SummaryColumns}, {filter.MatchedProduct}, {SettlementSql} FROM sale s WHERE {filter.Where}
                    ORDER BY {OrderBy(search)} LIMIT ?{filter.Next} OFFSET ?{filter.Next + 1};
                    """),
                statement =>
                {
                    // The filter parameters are bound first, then the limit and offset at Next and
                    // Next + 1.
                    filter.Bind(statement);
                    sqlite3_bind_int64(statement, filter.Next, search.Limit > 0 ? search.Limit : long.MaxValue);
                    sqlite3_bind_int64(statement, filter.Next + 1, Math.Max(0, search.Offset));
                },
                statement => new SaleListRow(ReadSummary(statement), (SaleSettlement)sqlite3_column_int(statement, 13)));
            // The total ignores limit and offset. Because it runs in the same Read callback as the
            // rows, the page and its count come from one read.
            var total = CatalogRead.Count(connection,
                FormattableString.Invariant($"SELECT count(*) FROM sale s WHERE {filter.Where};"),
                filter.Bind);
            // The total counts every match, so a caller can page on.
            return new SalePage(rows, total);
        });
    }

    /// <inheritdoc />
    public SaleDetail? Detail(Guid uid)
    {
        // The document and its totals header are read in one Read callback.
        var found = writer.Read(connection =>
        {
            // ReadDocument returns null when no sale has the uid, so no header query runs.
            var document = ReadDocument(connection, "s.uid = ?1", statement => SecurityRowStamp.BindUid(statement, 1, uid));
            if (document is null)
            {
                return null;
            }

            // Seven stored amounts, then the settlement and the register and location. A NULL
            // register or location becomes Guid.Empty.
            var header = CatalogRead.One(connection,
                FormattableString.Invariant($"""
                    SELECT s.subtotal_e4, s.item_discount_e4, s.invoice_discount_e4, s.tax_e4, s.charges_e4, s.round_off_e4,
                           s.total_e4, {SettlementSql}, s.register_uid, s.location_uid
                    FROM sale s WHERE s.uid = ?1;
                    """),
                statement => SecurityRowStamp.BindUid(statement, 1, uid),
                statement => (
                    Totals: new SaleTotals(Amount(statement, 0), Amount(statement, 1), Amount(statement, 2), Amount(statement, 3),
                        Amount(statement, 4), Amount(statement, 5), Amount(statement, 6)),
                    Settlement: (SaleSettlement)sqlite3_column_int(statement, 7),
                    Register: CatalogRead.NullableUid(statement, 8) ?? Guid.Empty,
                    Location: CatalogRead.NullableUid(statement, 9) ?? Guid.Empty));
            // The totals and settlement come from the sale row; the lines and tenders come from
            // ReadDocument.
            return new SaleDetail(document, header.Totals, header.Settlement, header.Register, header.Location);
        });
        // The warranties are attached outside the read, on the document already found, so the
        // null-forgiving there holds.
        return found is null ? null : found with { Document = WithWarranties(found.Document)! };
    }

    /// <summary>
    /// The sale as its receipt printed it, read back for a reprint: the stored totals, lines and
    /// tenders under the stored number. A reprint never opens the drawer.
    /// </summary>
    /// <exception cref="KeyNotFoundException">No stored sale has the uid.</exception>
    public FinalisedDocumentReceipt Receipt(Guid uid)
    {
        // Find already attaches warranties. A missing sale throws here, before any receipt query
        // runs.
        var document = Find(uid) ?? throw new KeyNotFoundException(
            FormattableString.Invariant($"No stored sale has the uid {uid}; there is nothing to reprint."));
        // Column 1 (taxable minus subtotal) and the summed change round-off across payments go
        // into DocumentTotals.FromStored. Tendered and change are summed over all payment rows and
        // are 0 when there are none. The cashier name falls back from display_name to full_name to
        // display_username, with empty strings treated as missing; it is '' when no user row
        // exists.
        var stored = writer.Read(connection => CatalogRead.One(connection, """
            SELECT s.subtotal_e4, (s.taxable_e4 - s.subtotal_e4), s.tax_e4, s.charges_e4, s.round_off_e4, s.total_e4,
                   coalesce((SELECT sum(p.change_round_off_e4) FROM payment p WHERE p.sale_uid = s.uid), 0),
                   s.rounding_mode, s.currency_precision, s.sale_type, s.invoice_discount_e4, s.group_discount_e4,
                   s.promotion_discount_e4, coalesce(s.customer_group_name, ''), coalesce(s.group_discount_pct_e4, 0),
                   EXISTS (SELECT 1 FROM void_record v WHERE v.sale_uid = s.uid),
                   coalesce((SELECT sum(p.tendered_e4) FROM payment p WHERE p.sale_uid = s.uid), 0),
                   coalesce((SELECT sum(p.change_e4) FROM payment p WHERE p.sale_uid = s.uid), 0),
                   coalesce((SELECT coalesce(nullif(u.display_name, ''), nullif(u.full_name, ''), u.display_username)
                             FROM app_user u WHERE u.uid = s.user_uid), '')
            FROM sale s WHERE s.uid = ?1;
            """,
            statement => SecurityRowStamp.BindUid(statement, 1, uid),
            statement => (
                Totals: DocumentTotals.FromStored(Amount(statement, 0), Amount(statement, 1), Amount(statement, 2),
                    Amount(statement, 3), Amount(statement, 4), Amount(statement, 5), Amount(statement, 6),
                    (RoundingMode)sqlite3_column_int(statement, 7), sqlite3_column_int(statement, 8)),
                InvoiceDiscount: Amount(statement, 10),
                GroupDiscount: Amount(statement, 11),
                PromotionDiscount: Amount(statement, 12),
                GroupName: sqlite3_column_text(statement, 13).utf8_to_string() ?? string.Empty,
                GroupPercentage: sqlite3_column_int64(statement, 14),
                IsVoided: sqlite3_column_int(statement, 15) != 0,
                Tendered: Amount(statement, 16),
                Change: Amount(statement, 17),
                Cashier: sqlite3_column_text(statement, 18).utf8_to_string() ?? string.Empty)));

        // Each line's tax components as the finalisation stored them, on the base the sale's own receipt grouped them on.
        var taxes = writer.Read(connection => CatalogRead.Many(connection, """
            SELECT t.sale_line_uid, coalesce(t.component_name, ''), t.rate_e6, l.net_e4 + l.discount_e4, t.amount_e4
            FROM sale_line_tax t JOIN sale_line l ON l.uid = t.sale_line_uid
            WHERE l.sale_uid = ?1 ORDER BY l.line_no, t.ordinal;
            """,
            statement => SecurityRowStamp.BindUid(statement, 1, uid),
            statement => (Line: CatalogRead.NullableUid(statement, 0) ?? Guid.Empty, Fact: new SaleLineTaxFact(Text(statement, 1),
                TaxRate.FromScaledRate(sqlite3_column_int64(statement, 2)), Amount(statement, 3), Amount(statement, 4)))))
            .ToLookup(each => each.Line, each => each.Fact);
        // TaxRateScaled sums a line's component rates, so two components at scaled rates a and b
        // give a + b. A line with no tax rows gets 0, because a lookup of a missing key is empty.
        // A missing per-line invoice discount counts as zero money.
        var lines = document.Lines.Select(line => new FinalisedReceiptLine(
            line.ProductName, null, line.Quantity, FinalisedReceiptLine.PriceOf(line.UnitPrice, line.Quantity, line.Net), line.Net,
            line.BatchNo, line.Sku, line.SerialNo,
            line.Imei2, line.WarrantyMonths, line.BatchUid, line.InPack,
            ProductUid: line.ProductUid,
            TaxRateScaled: taxes[line.Uid].Sum(fact => fact.Rate.ScaledRate),
            PromotionName: line.PromotionName,
            PromotionDiscount: line.PromotionDiscount,
            UnitMrp: line.Mrp,
            MrpSaving: line.MrpSaving,
            ExtraSavingAmount: TalroVia.Domain.Sales.MrpSavings.Extra(line.MrpSaving, line.Discount, line.InvoiceDiscount ?? Money.Zero(currency)),
            OwnDiscount: TalroVia.Domain.Sales.MrpSavings.OwnDiscount(line.Discount, line.InvoiceDiscount ?? Money.Zero(currency)))).ToList();
        // Each tender is paired with IsCredit, which is taken from method_class, while the receipt
        // payment gets the gift-voucher flag from the same column. A NULL method uid prints as the
        // empty Guid's text.
        var payments = writer.Read(connection => CatalogRead.Many(connection,
            "SELECT method_uid, method_name, amount_e4, method_class FROM payment WHERE sale_uid = ?1 ORDER BY line_no;",
            statement => SecurityRowStamp.BindUid(statement, 1, uid),
            statement => (Paid: new FinalisedReceiptPayment(
                (CatalogRead.NullableUid(statement, 0) ?? Guid.Empty).ToString(),
                sqlite3_column_text(statement, 1).utf8_to_string() ?? string.Empty,
                Amount(statement, 2),
                false,
                sqlite3_column_int(statement, 3) == (int)PaymentBehaviourClass.GiftVoucher),
                IsCredit: sqlite3_column_int(statement, 3) == (int)PaymentBehaviourClass.Credit)));
        // As the sale's own receipt put it (SaleReceipts): tendered only when it differs from what was settled, and
        // the customer-credit lines as what is outstanding.
        var settled = payments.Aggregate(Money.Zero(currency), (sum, each) => sum + each.Paid.Amount);
        // For example, Cash 500 and customer credit 300 give settled 800 and outstanding 300.
        var outstanding = payments.Where(each => each.IsCredit).Aggregate(Money.Zero(currency), (sum, each) => sum + each.Paid.Amount);
        // The devices taken in trade, with the unit each became in stock, and what was paid back for them by the payout's method.
        var trades = writer.Read(connection => CatalogRead.Many(connection, """
            SELECT t.serial_uid, coalesce(p.name, ''), t.value_e4, coalesce(t.payout_e4, 0), coalesce(sp.method_name, '')
            FROM trade_in t
            LEFT JOIN product p ON p.uid = t.product_uid
            LEFT JOIN supplier_payment sp ON sp.uid = t.payout_payment_uid
            WHERE t.sale_uid = ?1 ORDER BY t.position;
            """,
            statement => SecurityRowStamp.BindUid(statement, 1, uid),
            statement => (Serial: CatalogRead.NullableUid(statement, 0), Product: Text(statement, 1), Value: Amount(statement, 2),
                Payout: Amount(statement, 3), Method: Text(statement, 4)))
            .Select(trade => (Trade: trade, Unit: trade.Serial is { } serial ? SqliteSerialStore.FindWithin(connection, serial, currency) : null))
            .ToList());
        // A trade with no serial, or whose unit is not found, gets no codes, no condition and no
        // printed facts.
        var tradeIns = trades.Select(each =>
        {
            // OneCodeOf reduces the unit's codes to the one kind and code the paper shows.
            var (kind, code) = FinalisedTradeIn.OneCodeOf(each.Unit?.Codes ?? []);
            return new FinalisedTradeIn(each.Trade.Product, kind, code, each.Unit?.Condition, each.Trade.Value,
                each.Unit is not { } unit ? null : FinalisedTradeIn.FactsForPaper(new UnitFactsCopy(unit.Condition,
                    unit.BatteryHealthPercent, unit.BatteryCycleCount, unit.ConditionNote.Trim(), unit.Facts?.CarrierLocked,
                    unit.Facts?.PtaApproved, unit.Codes)));
        }).ToList();
        // Payouts that are not positive, or that have no payment method, are dropped, and the rest
        // are summed per method name. For example, two trades paid 1000 and 500 by Cash give one
        // Cash payout of 1500.
        var payouts = (from each in trades
                       where each.Trade.Payout.ScaledUnits > 0 && each.Trade.Method.Length > 0
                       group each.Trade.Payout by each.Trade.Method into byMethod
                       select new FinalisedPayout(byMethod.Key, byMethod.Aggregate(Money.Zero(currency), (sum, payout) => sum + payout))).ToList();

        // The receipt is always typed CashSale. Empty customer or cashier names become null.
        // AmountTendered is null when tendered equals settled, and Outstanding is null unless it
        // is positive. TaxByRate groups each line's gross with its tax facts against the stored
        // tax total.
        return new FinalisedDocumentReceipt(uid, NumberedDocumentType.CashSale, document.Summary.BusinessNumber,
            document.Summary.BusinessDay, stored.Totals, lines, payments.Select(each => each.Paid).ToList())
        {
            CustomerDisplayName = document.Summary.CustomerName.Length > 0 ? document.Summary.CustomerName : null!,
            IssuedAt = document.Summary.OccurredAtUtc,
            InvoiceDiscount = stored.InvoiceDiscount,
            GroupDiscount = stored.GroupDiscount,
            PromotionDiscount = stored.PromotionDiscount,
            GroupName = stored.GroupName,
            GroupDiscountScaledPercentage = stored.GroupPercentage,
            IsVoided = stored.IsVoided,
            AmountTendered = stored.Tendered == settled ? null : stored.Tendered,
            Outstanding = outstanding.ScaledUnits > 0 ? outstanding : null,
            ChangeDue = stored.Change,
            CashierDisplayName = stored.Cashier.Length > 0 ? stored.Cashier : null!,
            TradeIns = tradeIns,
            Payouts = payouts,
            TaxByRate = TaxByRateBreakdown.Group(
                document.Lines.Select(line => (line.Gross, (IReadOnlyList<SaleLineTaxFact>)[.. taxes[line.Uid]])), stored.Totals.Taxes),
        };
    }

    /// <summary>
    /// The sale's settlement as a <see cref="SaleSettlement"/> value: voided, refunded in full or
    /// in part by live returns, sold on credit, else paid.
    /// </summary>
    private static readonly string SettlementSql = FormattableString.Invariant($"""
        (CASE
           WHEN EXISTS (SELECT 1 FROM void_record v WHERE v.sale_uid = s.uid) THEN {(int)SaleSettlement.Voided}
           WHEN coalesce((SELECT sum(r.total_e4) FROM return_document r WHERE r.sale_uid = s.uid AND {ReturnStanding.Live("r.uid")}), 0)
                >= s.total_e4 AND s.total_e4 > 0 THEN {(int)SaleSettlement.Refunded}
           WHEN EXISTS (SELECT 1 FROM return_document r WHERE r.sale_uid = s.uid AND {ReturnStanding.Live("r.uid")}) THEN {(int)SaleSettlement.PartlyRefunded}
           WHEN s.sale_type = 3 THEN {(int)SaleSettlement.OnCredit}
           ELSE {(int)SaleSettlement.Paid}
         END)
        """);

    /// <summary>
    /// Every order ends with the time and uid, so equal totals or counts still page in a fixed
    /// order. Any other SortBy sorts by time.
    /// </summary>
    private static string OrderBy(SaleSearch search)
    {
        // One direction applies to every key, the tie-breakers included.
        var direction = search.Descending ? "DESC" : "ASC";
        return search.SortBy switch
        {
            SaleSortColumn.Total => $"s.total_e4 {direction}, s.occurred_at_utc {direction}, s.uid {direction}",
            SaleSortColumn.Items => $"(SELECT count(*) FROM sale_line l WHERE l.sale_uid = s.uid) {direction}, s.occurred_at_utc {direction}, s.uid {direction}",
            _ => $"s.occurred_at_utc {direction}, s.uid {direction}",
        };
    }

    /// <summary>
    /// The where text is spliced into the SQL, and bind must supply every parameter it names.
    /// </summary>
    private SaleHistoryDocument? ReadDocument(DatastoreConnection connection, string where, Action<sqlite3_stmt> bind)
    {
        // Index 12 is the empty placeholder ReadSummary reads, and index 13 flags whether any
        // trade_in row exists. When several rows match, the newest by occurred time wins.
        var header = CatalogRead.One(connection,
            FormattableString.Invariant($"""
                SELECT {SummaryColumns}, '', EXISTS (SELECT 1 FROM trade_in t WHERE t.sale_uid = s.uid)
                FROM sale s WHERE {where} ORDER BY s.occurred_at_utc DESC LIMIT 1;
                """),
            bind,
            statement => (Summary: ReadSummary(statement), HasTradeIn: sqlite3_column_int(statement, 13) != 0));
        // A null Summary means no sale matched.
        if (header.Summary is null)
        {
            return null;
        }

        // Lines and payments are read by the uid actually found, so a lookup by number reads that
        // one sale's children.
        var saleUid = header.Summary.Uid;
        // The column order must match ReadLine. Indexes 27–29 are the pack factor, the root base
        // code and the root base places.
        var lines = CatalogRead.Many(connection,
            FormattableString.Invariant($"""
                SELECT uid, line_no, product_uid, product_name, product_sku, unit_name, unit_precision, qty_e6,
                       unit_price_e4, discount_e4, net_e4, tax_e4, gross_e4, batch_no, serial_no, imei2, warranty_months,
                       batch_uid, barcode, promotion_name, promotion_discount_e4, serial_uid, warranty_json, unit_facts_json,
                       mrp_e4, mrp_saving_e4, invoice_discount_e4,
                       {PackLineReads.RebuildFactor("sale_line")}, {PackLineReads.RootBaseCode("sale_line")}, {PackLineReads.RootBasePlaces("sale_line")}
                FROM sale_line WHERE sale_uid = ?1 ORDER BY line_no;
                """),
            statement => SecurityRowStamp.BindUid(statement, 1, saleUid),
            ReadLine);
        // Payments come in line_no order, and their amounts are kept as stored: the amount, the
        // tendered, the change and the change round-off.
        var payments = CatalogRead.Many(connection, """
            SELECT line_no, method_uid, method_name, amount_e4, tendered_e4, change_e4, change_round_off_e4
            FROM payment WHERE sale_uid = ?1 ORDER BY line_no;
            """,
            statement => SecurityRowStamp.BindUid(statement, 1, saleUid),
            statement => new SaleHistoryPayment(
                sqlite3_column_int(statement, 0),
                CatalogRead.NullableUid(statement, 1) ?? Guid.Empty,
                sqlite3_column_text(statement, 2).utf8_to_string() ?? string.Empty,
                Amount(statement, 3), Amount(statement, 4), Amount(statement, 5), Amount(statement, 6)));
        // HasTradeIn comes from the header query's index 13.
        return new SaleHistoryDocument(header.Summary, lines, payments, header.HasTradeIn);
    }

    /// <summary>
    /// Null passes through unchanged.
    /// </summary>
    private SaleHistoryDocument? WithWarranties(SaleHistoryDocument? document)
    {
        if (document is null)
        {
            return null;
        }

        // A new reader is made on each call. Its keys are zero-based line positions, so line_no 1
        // looks up key 0.
        var warranties = new SqliteSaleWarrantyReader(writer).ForSale(document.Summary.Uid);
        // With nothing to attach, the same document instance is returned.
        if (warranties.Count == 0)
        {
            return document;
        }

        // Lines without a warranty entry are kept unchanged.
        var lines = document.Lines
            .Select(line => warranties.TryGetValue(line.LineNo - 1, out var warranty) ? line with { InstalledWarranty = warranty } : line)
            .ToList();
        return document with { Lines = lines };
    }

    /// <summary>
    /// The indexes follow the column list in ReadDocument.
    /// </summary>
    private SaleHistoryLine ReadLine(sqlite3_stmt statement)
    {
        // A factor above 1 marks the line as sold in a pack.
        var factor = sqlite3_column_int64(statement, 27);
        // The quantity's unit is rebuilt from the line's unit name and precision, the pack factor,
        // and the root base code and places.
        var unit = PackLineReads.Rebuild(
            Text(statement, 5),
            sqlite3_column_int(statement, 6),
            factor,
            sqlite3_column_text(statement, 28).utf8_to_string(),
            sqlite3_column_int(statement, 29));
        // The quantity is read from qty_e6 in the rebuilt unit, and the money columns are e4 in
        // the store currency. The warranty and unit-facts JSON become null only for SQL NULL, so a
        // stored '' stays ''.
        return new SaleHistoryLine(
            CatalogRead.NullableUid(statement, 0) ?? Guid.Empty,
            sqlite3_column_int(statement, 1),
            CatalogRead.NullableUid(statement, 2) ?? Guid.Empty,
            Text(statement, 3),
            Text(statement, 4),
            Quantity.FromScaledUnits(sqlite3_column_int64(statement, 7), unit),
            Amount(statement, 8),
            Amount(statement, 9),
            Amount(statement, 10),
            Amount(statement, 11),
            Amount(statement, 12),
            BatchNo: Text(statement, 13),
            SerialNo: Text(statement, 14),
            Imei2: Text(statement, 15),
            WarrantyMonths: SecurityRowStamp.ReadNullableInt(statement, 16),
            BatchUid: CatalogRead.NullableUid(statement, 17),
            InPack: factor > 1,
            Barcode: Text(statement, 18),
            PromotionName: Text(statement, 19),
            PromotionDiscount: CatalogRead.NullableMoney(statement, 20, currency),
            SerialUid: CatalogRead.NullableUid(statement, 21),
            WarrantyJson: sqlite3_column_type(statement, 22) == SQLITE_NULL ? null : Text(statement, 22),
            UnitFactsJson: sqlite3_column_type(statement, 23) == SQLITE_NULL ? null : Text(statement, 23),
            Mrp: CatalogRead.NullableMoney(statement, 24, currency),
            MrpSaving: CatalogRead.NullableMoney(statement, 25, currency),
            InvoiceDiscount: CatalogRead.NullableMoney(statement, 26, currency));
    }

    /// <summary>
    /// A NULL uid becomes Guid.Empty, business_day is stored as a DayNumber, and occurred_at_utc is
    /// stored in microseconds.
    /// </summary>
    private SaleSummary ReadSummary(sqlite3_stmt statement) => new(
        CatalogRead.NullableUid(statement, 0) ?? Guid.Empty,
        Text(statement, 1),
        DateOnly.FromDayNumber(sqlite3_column_int(statement, 2)),
        SecurityRowStamp.FromMicroseconds(sqlite3_column_int64(statement, 3)),
        Amount(statement, 4),
        CatalogRead.NullableUid(statement, 5) ?? Guid.Empty,
        Text(statement, 6),
        CatalogRead.NullableUid(statement, 7) ?? Guid.Empty,
        CatalogRead.NullableUid(statement, 8) ?? Guid.Empty,
        sqlite3_column_int(statement, 9),
        sqlite3_column_int(statement, 10),
        Text(statement, 11),
        Text(statement, 12));

    /// <summary>
    /// Stored e4 integers become Money in the store currency.
    /// </summary>
    private Money Amount(sqlite3_stmt statement, int index) =>
        Money.FromScaledUnits(sqlite3_column_int64(statement, index), currency);

    /// <summary>
    /// NULL text reads as ''.
    /// </summary>
    private static string Text(sqlite3_stmt statement, int index) =>
        sqlite3_column_text(statement, index).utf8_to_string() ?? string.Empty;

    /// <summary>
    /// The WHERE clause of one search, with its parameters numbered from 1 in the order they are
    /// bound, and the matched-product column that names the first line a product narrowing hit.
    /// </summary>
    private sealed class Filter
    {
        /// <summary>
        /// Conditions are joined with AND.
        /// </summary>
        private readonly List<string> conditions = [];
        /// <summary>
        /// There is one binder per parameter, so binder n fills ?n.
        /// </summary>
        private readonly List<Action<sqlite3_stmt>> binders = [];
        /// <summary>
        /// This holds the line condition of the first narrowing that touches sale lines. Product
        /// uids are added before text, so they win when both are given.
        /// </summary>
        private string productCondition = string.Empty;

        /// <summary>
        /// With no conditions, "1" matches every sale.
        /// </summary>
        internal string Where => conditions.Count == 0 ? "1" : string.Join(" AND ", conditions);

        /// <summary>
        /// The number the next parameter will get.
        /// </summary>
        internal int Next => binders.Count + 1;

        /// <summary>
        /// The subquery reuses productCondition's parameter numbers, so it needs no binders of its
        /// own. It yields the first matching line by line_no, or '' when none matches.
        /// </summary>
        internal string MatchedProduct => productCondition.Length == 0
            ? "''"
            : FormattableString.Invariant($"coalesce((SELECT l.product_name FROM sale_line l WHERE l.sale_uid = s.uid AND {productCondition} ORDER BY l.line_no LIMIT 1), '')");

        /// <summary>
        /// The binders run in the order they were numbered.
        /// </summary>
        internal void Bind(sqlite3_stmt statement)
        {
            foreach (var bind in binders)
            {
                bind(statement);
            }
        }

        /// <summary>
        /// Conditions are added in a fixed order, and each takes its parameter numbers as it is
        /// added.
        /// </summary>
        internal static Filter For(SaleSearch search)
        {
            var filter = new Filter();
            if (!string.IsNullOrWhiteSpace(search.BusinessNumber))
            {
                // The number is trimmed and matched case-insensitively.
                filter.conditions.Add(FormattableString.Invariant($"s.business_number = ?{filter.Text(search.BusinessNumber.Trim())} COLLATE NOCASE"));
            }

            // A single uid and a list are merged into one IN condition.
            filter.OneOf("s.customer_uid", search.CustomerUid, search.CustomerUids);
            filter.OneOf("s.user_uid", search.UserUid, search.UserUids);
            if (search.LocationUid is { } location)
            {
                filter.conditions.Add(FormattableString.Invariant($"s.location_uid = ?{filter.Uid(location)}"));
            }

            // Both day bounds are inclusive and compared as day numbers.
            if (search.FromBusinessDay is { } from)
            {
                filter.conditions.Add(FormattableString.Invariant($"s.business_day >= ?{filter.Integer(from.DayNumber)}"));
            }

            if (search.ToBusinessDay is { } to)
            {
                filter.conditions.Add(FormattableString.Invariant($"s.business_day <= ?{filter.Integer(to.DayNumber)}"));
            }

            // The total bounds are scaled units compared directly with total_e4, inclusive at both
            // ends.
            if (search.MinimumTotalScaledUnits is { } minimum)
            {
                filter.conditions.Add(FormattableString.Invariant($"s.total_e4 >= ?{filter.Integer(minimum)}"));
            }

            if (search.MaximumTotalScaledUnits is { } maximum)
            {
                filter.conditions.Add(FormattableString.Invariant($"s.total_e4 <= ?{filter.Integer(maximum)}"));
            }

            // The single product uid and the list are merged, and each entry gets its own
            // parameter.
            var products = new List<Guid>();
            if (search.ProductUid is { } product)
            {
                products.Add(product);
            }

            products.AddRange(search.ProductUids ?? []);
            if (products.Count > 0)
            {
                // For example, after two earlier parameters, two products give "l.product_uid IN
                // (?3, ?4)".
                filter.productCondition = "l.product_uid IN (" + string.Join(", ", products.Select(uid => "?" + filter.Uid(uid).ToString(CultureInfo.InvariantCulture))) + ")";
                filter.conditions.Add("EXISTS (SELECT 1 FROM sale_line l WHERE l.sale_uid = s.uid AND " + filter.productCondition + ")");
            }

            // Text with no fields selected searches the number, customer, product and SKU.
            if (!string.IsNullOrWhiteSpace(search.Text))
            {
                filter.AddText(search.Text.Trim(), search.TextFields == SaleTextFields.None
                    ? SaleTextFields.Number | SaleTextFields.Customer | SaleTextFields.Product | SaleTextFields.Sku
                    : search.TextFields);
            }

            return filter;
        }

        /// <summary>
        /// One parameter carries the pattern, and every LIKE refers to that same number.
        /// </summary>
        private void AddText(string text, SaleTextFields fields)
        {
            // Backslashes are escaped first, so the escapes added for % and _ are not doubled. For
            // example, 50%_off becomes %50\%\_off%.
            var pattern = Text("%" + text.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("%", "\\%", StringComparison.Ordinal)
                .Replace("_", "\\_", StringComparison.Ordinal) + "%");
            // The ESCAPE clause makes the added backslashes match % and _ literally.
            var like = FormattableString.Invariant($"LIKE ?{pattern} ESCAPE '\\'");
            var any = new List<string>();
            var lineFields = new List<string>();
            if (fields.HasFlag(SaleTextFields.Number))
            {
                any.Add("s.business_number " + like);
            }

            if (fields.HasFlag(SaleTextFields.Customer))
            {
                any.Add("s.customer_name " + like);
            }

            if (fields.HasFlag(SaleTextFields.Product))
            {
                lineFields.Add("l.product_name " + like);
            }

            if (fields.HasFlag(SaleTextFields.Sku))
            {
                lineFields.Add("l.product_sku " + like);
                lineFields.Add("l.barcode " + like);
            }

            // All the line fields share one EXISTS, so a single line must match one of them.
            if (lineFields.Count > 0)
            {
                var lineMatch = "(" + string.Join(" OR ", lineFields) + ")";
                // This sets the matched-product column only when no product uids set it first.
                productCondition = productCondition.Length == 0 ? lineMatch : productCondition;
                any.Add("EXISTS (SELECT 1 FROM sale_line l WHERE l.sale_uid = s.uid AND " + lineMatch + ")");
            }

            // The chosen fields are ORed together, and the group is ANDed with the other filters.
            if (any.Count > 0)
            {
                conditions.Add("(" + string.Join(" OR ", any) + ")");
            }
        }

        /// <summary>
        /// Produces nothing when both inputs are empty.
        /// </summary>
        private void OneOf(string column, Guid? one, IReadOnlyList<Guid>? many)
        {
            var uids = new List<Guid>();
            if (one is { } single)
            {
                uids.Add(single);
            }

            uids.AddRange(many ?? []);
            // With no uids, no condition is added, rather than an empty IN list.
            if (uids.Count == 0)
            {
                return;
            }

            // Builds "?n, ?m, …" in binding order.
            var parameters = new StringBuilder();
            foreach (var uid in uids)
            {
                parameters.Append(parameters.Length == 0 ? "?" : ", ?").Append(Uid(uid).ToString(CultureInfo.InvariantCulture));
            }

            conditions.Add(column + " IN (" + parameters + ")");
        }

        /// <summary>
        /// The index is taken before the binder is added and captured in the closure, so each value
        /// binds at the number written into the SQL.
        /// </summary>
        private int Uid(Guid uid)
        {
            var index = Next;
            binders.Add(statement => SecurityRowStamp.BindUid(statement, index, uid));
            return index;
        }

        private int Integer(long value)
        {
            var index = Next;
            binders.Add(statement => sqlite3_bind_int64(statement, index, value));
            return index;
        }

        private int Text(string value)
        {
            var index = Next;
            binders.Add(statement => sqlite3_bind_text(statement, index, value));
            return index;
        }
    }
}
