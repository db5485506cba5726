/*
 * Reconciles the stored books against their operational records in one background read and reports
 * every disagreement it finds. Run hands Check to the writer's background read. Check sums the
 * journal by account and by document, then compares control-account nets with the party ledger,
 * store-credit entries and stock ledger. It then calls the per-area checks for batches, serials,
 * device stock, customer payments, posted sales and returns, and closed register sessions. Every
 * pass feeds one Collector, whose per-kind totals and capped findings go into the report with
 * examined-row counts and the money accounts below zero.
 */
using System.Globalization;
using TalroVia.Application.Customers;
using TalroVia.Application.Finance;
using SQLitePCL;
using TalroVia.Core.Identity;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Sales;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Sales;

namespace TalroVia.Persistence.Finance;

/// <summary>
/// Holds only the writer and keeps no state between runs; each run builds its own Collector and
/// lookup maps.
/// </summary>
public sealed class SqliteBooksIntegrity(DatastoreWriter writer) : IBooksIntegrity
{
    /// <summary>
    /// Account codes matched against financial_ledger.account_code; Net treats a code with no
    /// journal rows as netting to zero.
    /// </summary>
    private const int ReceivableCode = 1200;
    private const int PayableCode = 2000;
    private const int StoreCreditCode = 2300;
    private const int InventoryCode = 1300;
    private const int TradeInClearingCode = 1950;

    /// <summary>
    /// Journal source_type values: the first three seed the posted map that CheckPosted consults,
    /// and CustomerPaymentSource filters ReceivableLegs.
    /// </summary>
    private const int SaleSource = 2;
    private const int ReturnSource = 3;
    private const int ReturnVoidSource = 100;
    private const int CustomerPaymentSource = 15;
    /// <summary>
    /// One row per account with its debit total, credit total and row count; the counts added
    /// together give the examined financial rows.
    /// </summary>
    private const string AccountSums = """
        SELECT account_code, sum(debit_e4), sum(credit_e4), count(*)
        FROM financial_ledger
        GROUP BY account_code;
        """;
    /// <summary>
    /// One row per journal document; columns 2 and 3 are compared for balance, and
    /// min(business_day) feeds firstPostedDay.
    /// </summary>
    private const string DocumentSums = """
        SELECT source_type, source_uid, sum(debit_e4), sum(credit_e4), min(business_day)
        FROM financial_ledger
        GROUP BY source_type, source_uid;
        """;
    private const string PartySums = """
        SELECT party_kind, sum(debit_e4), sum(credit_e4), count(*)
        FROM party_ledger
        GROUP BY party_kind;
        """;
    /// <summary>
    /// Net store credit is built from these per-direction totals in Check, not from the rows
    /// themselves.
    /// </summary>
    private const string StoreCreditSums = """
        SELECT direction, sum(amount_e4), count(*)
        FROM store_credit_entry
        GROUP BY direction;
        """;
    private const string StockSums = """
        SELECT sum(cost_effect_e4), count(*)
        FROM stock_ledger;
        """;
    /// <summary>
    /// Rows without a batch are left out, so only batch-tracked movement is compared with
    /// batch_position.
    /// </summary>
    private const string BatchLedgerSums = """
        SELECT batch_uid, location_uid, sum(qty_delta_e6)
        FROM stock_ledger
        WHERE batch_uid IS NOT NULL
        GROUP BY batch_uid, location_uid;
        """;
    private const string BatchPositions = """
        SELECT batch_uid, location_uid, qty_e6 FROM batch_position;
        """;
    private const string SerialLedgerSums = """
        SELECT serial_uid, sum(qty_delta_e6)
        FROM stock_ledger
        WHERE serial_uid IS NOT NULL
        GROUP BY serial_uid;
        """;
    private const string Serials = """
        SELECT uid, serial_no, state FROM serial;
        """;
    /// <summary>
    /// Only products with a non-zero serial_capture_mode are included, so CheckDevices compares
    /// just those positions with their serial units.
    /// </summary>
    private const string DevicePositions = """
        SELECT p.product_uid, p.location_uid, p.total_value_e4, p.total_qty_e6
        FROM stock_position AS p
        JOIN product AS pr ON pr.uid = p.product_uid
        WHERE pr.serial_capture_mode <> 0;
        """;
    /// <summary>
    /// CheckPayments reads uid, number and credit at indexes 0, 1 and 2, so the column order
    /// matters.
    /// </summary>
    private const string CustomerPayments = """
        SELECT uid, document_number, credit_e4
        FROM party_ledger
        WHERE party_kind = 0 AND entry_type = 3;
        """;
    /// <summary>
    /// document_uid links each of these entries to a payment row; CheckPayments keeps only entries
    /// whose document_uid it saw among CustomerPayments.
    /// </summary>
    private const string CustomerManualEntries = """
        SELECT uid, document_uid, document_number, debit_e4
        FROM party_ledger
        WHERE party_kind = 0 AND entry_type = 10 AND document_uid IS NOT NULL;
        """;
    /// <summary>
    /// Sales, Returns and ReturnVoids share one column order (uid, number, total) because
    /// CheckPosted reads all three by index.
    /// </summary>
    private const string Sales = """
        SELECT uid, business_number, total_e4 FROM sale;
        """;
    private const string Returns = """
        SELECT uid, business_number, total_e4 FROM return_document;
        """;
    private const string ReturnVoids = """
        SELECT uid, return_number, total_e4 FROM return_void;
        """;

    /// <summary>
    /// The primary-constructor parameter is checked for null once here; the rest of the class uses
    /// this field.
    /// </summary>
    private readonly DatastoreWriter writer = writer ?? throw new ArgumentNullException(nameof(writer));

    // Goods received but not yet on a live purchase bill sit in the stock ledger before the books
    // carry them, so the inventory comparison leaves their cost out.
    private static readonly string WaitingReceipts = FormattableString.Invariant($"""
        SELECT sum(l.cost_effect_e4)
        FROM stock_ledger l
        WHERE l.source_type = {(int)StockSourceType.PurchaseReceipt}
          AND l.reason = {(int)MovementReason.PurchaseReceipt}
          AND l.source_uid IN (
            SELECT r.uid FROM goods_receipt r
            WHERE NOT EXISTS (SELECT 1 FROM goods_receipt_void gv WHERE gv.receipt_uid = r.uid)
              AND NOT EXISTS (
                SELECT 1 FROM purchase_bill_receipt pbr
                WHERE pbr.receipt_uid = r.uid
                  AND NOT EXISTS (SELECT 1 FROM purchase_bill_void bv WHERE bv.bill_uid = pbr.bill_uid)));
        """);

    /// <summary>
    /// Counts serial units in the held states that also have a location, per product and location;
    /// coalesce turns an all-null cost sum into 0. The state list is built from
    /// SerialStateRules.Held when the type is initialized.
    /// </summary>
    private static readonly string HeldUnits = FormattableString.Invariant($"""
        SELECT product_uid, location_uid, count(*), coalesce(sum(cost_e4), 0)
        FROM serial
        WHERE state IN ({string.Join(',', SerialStateRules.Held.Select(state => (int)state))})
          AND location_uid IS NOT NULL
        GROUP BY product_uid, location_uid;
        """);

    /// <summary>
    /// Net receivable legs per customer-payment document; CheckPayments looks these up by the
    /// party_ledger row uid, for both payments and their manual entries.
    /// </summary>
    private static readonly string ReceivableLegs = FormattableString.Invariant($"""
        SELECT source_uid, sum(debit_e4), sum(credit_e4)
        FROM financial_ledger
        WHERE source_type = {CustomerPaymentSource} AND account_code = {ReceivableCode}
        GROUP BY source_uid;
        """);

    /// <summary>
    /// Only the 100 most recently closed sessions that have an expected figure are rechecked on
    /// each run.
    /// </summary>
    private static readonly string ClosedSessions = FormattableString.Invariant($"""
        SELECT uid, opening_float_e4, expected_e4
        FROM register_session
        WHERE closed_at_utc IS NOT NULL AND expected_e4 IS NOT NULL
        ORDER BY closed_at_utc DESC
        LIMIT {100};
        """);

    /// <summary>
    /// The whole check runs as one callback on the writer's background read, so every pass uses the
    /// same connection.
    /// </summary>
    public BooksIntegrityReport Run(BooksCheckTrigger trigger) =>
        writer.ReadInBackground(connection => Check(connection, trigger));

    // One findings list shared by every pass, capped so a badly damaged book cannot balloon the
    // report; the totals stay exact.
    private sealed class Collector
    {
        /// <summary>
        /// Exposes the live list rather than a copy, unlike Totals.
        /// </summary>
        public IReadOnlyList<BooksFinding> Findings => findings;

        /// <summary>
        /// Every finding is counted, but at most 25 per discrepancy kind are kept. count is the
        /// tally before this finding, so the 26th finding sees 25 and is only counted.
        /// </summary>
        public void Add(BooksFinding finding)
        {
            var count = totals.GetValueOrDefault(finding.Discrepancy);
            totals[finding.Discrepancy] = count + 1;
            if (count < 25)
                findings.Add(finding);
        }

        /// <summary>
        /// Returns a copy so the report's totals cannot change if the collector is used afterwards.
        /// </summary>
        public Dictionary<BooksDiscrepancy, int> Totals() => new(totals);

        private readonly List<BooksFinding> findings = [];
        private readonly Dictionary<BooksDiscrepancy, int> totals = [];
    }

    /// <summary>
    /// Order matters: the document pass must fill posted and firstPostedDay before CheckPosted
    /// runs, and account totals must be read before any Net comparison.
    /// </summary>
    private static BooksIntegrityReport Check(DatastoreConnection connection, BooksCheckTrigger trigger)
    {
        var collector = new Collector();

        // Books money: the journal's net against each control account's ledger.
        var accounts = new Dictionary<int, (long Debit, long Credit)>();
        var financialRows = 0;
        Read(connection, AccountSums, _ => { }, row =>
        {
            accounts[Int(row, 0)] = (Int64(row, 1), Int64(row, 2));
            financialRows += Int(row, 3);
        });

        var documents = 0;
        // Only sale, return and return-void documents are recorded; other sources are still
        // checked for balance but not remembered.
        var posted = new Dictionary<int, HashSet<Guid>>
        {
            [SaleSource] = [],
            [ReturnSource] = [],
            [ReturnVoidSource] = [],
        };
        // A source gets a key here only if at least one of its documents appears in the journal,
        // and CheckPosted consults only whether that key exists.
        var firstPostedDay = new Dictionary<int, int>();
        Read(connection, DocumentSums, _ => { }, row =>
        {
            documents++;
            var source = Int(row, 0);
            var debit = Int64(row, 2);
            var credit = Int64(row, 3);
            // An unbalanced document is reported with its debit as the expected figure and its
            // credit as the actual one, for example 50000 against 49900.
            if (debit != credit)
                collector.Add(new BooksFinding(BooksDiscrepancy.DocumentDoesNotBalance, Uid(row, 1), "", BooksFigureKind.Money, debit, credit));
            if (posted.TryGetValue(source, out var uids))
            {
                uids.Add(Uid(row, 1));
                var day = Int(row, 4);
                // Keeps the earliest business day per source across all its documents.
                firstPostedDay[source] = firstPostedDay.TryGetValue(source, out var earliest) ? Math.Min(earliest, day) : day;
            }
        });

        long customerDebit = 0, customerCredit = 0, supplierDebit = 0, supplierCredit = 0;
        var khataEntries = 0;
        // The customer kind fills the customer totals; any other kind is assigned to the supplier
        // totals, replacing rather than adding to them.
        Read(connection, PartySums, _ => { }, row =>
        {
            khataEntries += Int(row, 3);
            var debit = Int64(row, 1);
            var credit = Int64(row, 2);
            if (Int(row, 0) == (int)PartyKind.Customer) (customerDebit, customerCredit) = (debit, credit);
            else (supplierDebit, supplierCredit) = (debit, credit);
        });

        // Receivable nets debit minus credit: for example, debits 300000 and credits 120000 give
        // 180000, which must equal customer debits minus customer credits.
        var receivable = Net(accounts, ReceivableCode, true);
        var customers = customerDebit - customerCredit;
        if (receivable != customers)
            collector.Add(new BooksFinding(BooksDiscrepancy.ReceivablesDisagreeWithKhata, Guid.Empty, "", BooksFigureKind.Money, customers, receivable));
        // Payable is credit-normal, so its net is credit minus debit, compared with supplier
        // credits minus supplier debits.
        var payable = Net(accounts, PayableCode, false);
        var suppliers = supplierCredit - supplierDebit;
        if (payable != suppliers)
            collector.Add(new BooksFinding(BooksDiscrepancy.PayablesDisagreeWithSuppliers, Guid.Empty, "", BooksFigureKind.Money, suppliers, payable));
        // Trade-in clearing must net to exactly zero; any remainder is reported against an
        // expected 0.
        var clearing = Net(accounts, TradeInClearingCode, true);
        if (clearing != 0)
            collector.Add(new BooksFinding(BooksDiscrepancy.TradeInClearingNotZero, Guid.Empty, "", BooksFigureKind.Money, 0, clearing));

        long vouchers = 0;
        Read(connection, StoreCreditSums, _ => { }, row =>
        {
            var amount = Int64(row, 1);
            // Issued adds and Redeemed or Revoked subtract; any other direction contributes
            // nothing. The result must match the store-credit account's credit balance.
            vouchers += Int(row, 0) switch
            {
                (int)StoreCreditDirection.Issued => amount,
                (int)StoreCreditDirection.Redeemed or (int)StoreCreditDirection.Revoked => -amount,
                _ => 0,
            };
        });
        var storeCredit = Net(accounts, StoreCreditCode, false);
        if (storeCredit != vouchers)
            collector.Add(new BooksFinding(BooksDiscrepancy.StoreCreditDisagreesWithVouchers, Guid.Empty, "", BooksFigureKind.Money, vouchers, storeCredit));

        long shelves = 0;
        var stockEntries = 0;
        Read(connection, StockSums, _ => { }, row =>
        {
            // An aggregate with no GROUP BY returns one row even on an empty table; the NULL sum
            // then reads as 0 through sqlite3_column_int64.
            shelves = Int64(row, 0);
            stockEntries = Int(row, 1);
        });

        var waiting = ScalarOrZero(connection, WaitingReceipts);
        // While costing folds are still pending, the inventory comparison is skipped entirely, and
        // the report records this through costingCaughtUp.
        var costingCaughtUp = !CostFoldHasWork(connection);
        if (costingCaughtUp)
        {
            var inventory = Net(accounts, InventoryCode, true);
            // For example, shelves 1000000 less waiting 200000 gives stock 800000, which must
            // equal the inventory account's debit-normal net.
            var stock = shelves - waiting;
            if (Math.Abs(inventory - stock) > 0)
                collector.Add(new BooksFinding(BooksDiscrepancy.InventoryDisagreesWithStock, Guid.Empty, "", BooksFigureKind.Money, stock, inventory));
        }

        // Each helper reports its findings through the collector and returns how many items it
        // examined, for BooksExamined.
        var batches = CheckBatches(connection, collector);
        var serials = CheckSerials(connection, collector);
        var devices = CheckDevices(connection, collector);
        var payments = CheckPayments(connection, collector);
        var postedSales = CheckPosted(connection, collector, Sales, SaleSource, posted, firstPostedDay);
        var postedReturns = CheckPosted(connection, collector, Returns, ReturnSource, posted, firstPostedDay);
        // Returns and return voids are counted together under postedReturns.
        postedReturns += CheckPosted(connection, collector, ReturnVoids, ReturnVoidSource, posted, firstPostedDay);
        var sessions = CheckSessions(connection, collector);

        var below = AccountsBelowZero(connection);

        return new BooksIntegrityReport(
            trigger,
            new BooksExamined(
                financialRows,
                documents,
                khataEntries,
                stockEntries,
                batches,
                serials,
                payments,
                postedSales,
                postedReturns,
                sessions,
                devices),
            costingCaughtUp,
            waiting,
            collector.Totals(),
            collector.Findings,
            below);
    }

    // Active money accounts whose net balance has fallen below zero, lowest first.
    private static IReadOnlyList<BooksAccountBelowZero> AccountsBelowZero(DatastoreConnection connection)
    {
        // With no active accounts, it returns an empty list without reading any totals.
        var accounts = SqliteFinancialAccountStore.ActiveOn(connection);
        if (accounts.Count == 0)
            return [];

        var totals = MoneyAccountReads.Totals(connection, accounts);
        // Lowest net comes first; equal nets are ordered by name, ignoring case, under the current
        // culture.
        return [.. accounts
            .Select(account => (account.Uid, account.Name, Net: totals[account.Uid].NetE4))
            .Where(pair => pair.Net < 0)
            .OrderBy(pair => pair.Net)
            .ThenBy(pair => pair.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(pair => new BooksAccountBelowZero(pair.Uid, pair.Name, pair.Net))];
    }

    /// <summary>
    /// Positions are loaded first. Each ledger group then removes its matching position, so
    /// whatever is left afterwards are positions with no batch movement. A group with no position
    /// counts as 0: ledger 5000000 against nothing gives expected 5000000, actual 0.
    /// </summary>
    private static int CheckBatches(DatastoreConnection connection, Collector collector)
    {
        var held = new Dictionary<(Guid Batch, Guid Location), long>();
        Read(connection, BatchPositions, _ => { }, row => held[(Uid(row, 0), Uid(row, 1))] = Int64(row, 2));

        var examined = 0;
        Read(connection, BatchLedgerSums, _ => { }, row =>
        {
            examined++;
            (Guid Batch, Guid Location) key = (Uid(row, 0), Uid(row, 1));
            var expected = Int64(row, 2);
            var actual = held.Remove(key, out var value) ? value : 0;
            if (actual != expected)
                collector.Add(new BooksFinding(BooksDiscrepancy.BatchDisagreesWithLedger, key.Batch, "", BooksFigureKind.Quantity, expected, actual));
        });
        // Leftover positions holding zero are ignored and not counted as examined.
        foreach (var pair in held.Where(pair => pair.Value != 0))
        {
            examined++;
            collector.Add(new BooksFinding(BooksDiscrepancy.BatchDisagreesWithLedger, pair.Key.Batch, "", BooksFigureKind.Quantity, 0, pair.Value));
        }

        return examined;
    }

    /// <summary>
    /// Every serial row is counted as examined, but only serials with stock-ledger movement are
    /// judged.
    /// </summary>
    private static int CheckSerials(DatastoreConnection connection, Collector collector)
    {
        var net = new Dictionary<Guid, long>();
        Read(connection, SerialLedgerSums, _ => { }, row => net[Uid(row, 0)] = Int64(row, 1));

        var examined = 0;
        Read(connection, Serials, _ => { }, row =>
        {
            examined++;
            var uid = Uid(row, 0);
            var state = (SerialState)Int(row, 2);
            // A serial with no ledger rows is skipped after being counted.
            if (!net.TryGetValue(uid, out var sum)) return;
            var held = state == SerialState.WrittenOff || state == SerialState.ReturnedToSupplier;
            var sold = state == SerialState.Sold;
            // A written-off or returned unit must not show a net positive ledger quantity, and a
            // sold unit must not show a net negative one; any other state is not judged.
            if ((held && sum > 0) || (sold && sum < 0))
                collector.Add(new BooksFinding(BooksDiscrepancy.SerialDisagreesWithLedger, uid, Text(row, 1), BooksFigureKind.Quantity, 0, sum));
        });

        return examined;
    }

    /// <summary>
    /// Uses the union of keys so that a position without units, or units without a position, is
    /// still compared against zeros. Quantities are in millionths: three held units expect 3000000.
    /// </summary>
    private static int CheckDevices(DatastoreConnection connection, Collector collector)
    {
        var positions = new Dictionary<(Guid Product, Guid Location), (long Money, long Quantity)>();
        Read(connection, DevicePositions, _ => { }, row => positions[(Uid(row, 0), Uid(row, 1))] = (Int64(row, 2), Int64(row, 3)));

        var units = new Dictionary<(Guid Product, Guid Location), (long Count, long Cost)>();
        Read(connection, HeldUnits, _ => { }, row => units[(Uid(row, 0), Uid(row, 1))] = (Int64(row, 2), Int64(row, 3)));

        var examined = 0;
        // Sorting by product and then location fixes which findings survive the collector's cap of
        // 25.
        foreach (var key in positions.Keys.Union(units.Keys).OrderBy(key => key.Product).ThenBy(key => key.Location))
        {
            var (product, location) = key;
            examined++;
            var position = positions.GetValueOrDefault(key);
            var money = position.Money;
            var quantity = position.Quantity;
            var held = units.GetValueOrDefault(key);
            var count = held.Count;
            var value = held.Cost;
            var expectedQuantity = count * 1_000_000L;
            if (money != value)
                collector.Add(new BooksFinding(BooksDiscrepancy.DeviceStockDisagreesWithUnits, product, "", BooksFigureKind.Money, value, money));
            if (quantity != expectedQuantity)
                collector.Add(new BooksFinding(BooksDiscrepancy.DeviceStockDisagreesWithUnits, product, "", BooksFigureKind.Quantity, expectedQuantity, quantity));
        }

        return examined;
    }

    /// <summary>
    /// A payment's party credit must equal the credit-minus-debit of its receivable legs. A manual
    /// entry tied to that payment must equal the debit-minus-credit of legs posted under its own
    /// uid. seen must be filled before the second read.
    /// </summary>
    private static int CheckPayments(DatastoreConnection connection, Collector collector)
    {
        var legs = new Dictionary<Guid, (long Debit, long Credit)>();
        Read(connection, ReceivableLegs, _ => { }, row => legs[Uid(row, 0)] = (Int64(row, 1), Int64(row, 2)));

        var seen = new HashSet<Guid>();
        var examined = 0;
        Read(connection, CustomerPayments, _ => { }, row =>
        {
            examined++;
            var uid = Uid(row, 0);
            var credit = Int64(row, 2);
            seen.Add(uid);
            var posted = legs.TryGetValue(uid, out var leg) ? leg.Credit - leg.Debit : 0;
            if (posted != credit)
                collector.Add(new BooksFinding(BooksDiscrepancy.PaymentLegsDisagree, uid, Text(row, 1), BooksFigureKind.Money, credit, posted));
        });
        Read(connection, CustomerManualEntries, _ => { }, row =>
        {
            // Entries whose document is not a payment seen above are skipped and not counted.
            if (!seen.Contains(Uid(row, 1))) return;
            examined++;
            var uid = Uid(row, 0);
            var debit = Int64(row, 3);
            var posted = legs.TryGetValue(uid, out var leg) ? leg.Debit - leg.Credit : 0;
            if (posted != debit)
                collector.Add(new BooksFinding(BooksDiscrepancy.PaymentLegsDisagree, uid, Text(row, 2), BooksFigureKind.Money, debit, posted));
        });

        return examined;
    }

    // A posted sale or return has one financial document. Keeping the document check beside the
    // origin operational row catches a deleted journal header even when both ledgers still balance.
    private static int CheckPosted(DatastoreConnection connection, Collector collector, string sql, int sourceType, Dictionary<int, HashSet<Guid>> posted, Dictionary<int, int> firstPostedDay)
    {
        var examined = 0;
        if (!firstPostedDay.ContainsKey(sourceType))
        {
            Read(connection, sql, _ => { }, _ => examined++);
            return examined;
        }

        var uids = posted[sourceType];
        Read(connection, sql, _ => { }, row =>
        {
            examined++;
            var total = Int64(row, 2);
            // A zero-total document needs no postings; a non-zero one whose uid is absent from the
            // journal is reported with its number.
            if (total != 0 && !uids.Contains(Uid(row, 0)))
                collector.Add(new BooksFinding(BooksDiscrepancy.DocumentHasNoPostings, Uid(row, 0), Text(row, 1), BooksFigureKind.Money, total, 0));
        });
        return examined;
    }

    // Expected drawer money is the opening float, plus cash taken on sales not voided within the
    // session, plus cash movements, less cash paid out on live returns.
    private static int CheckSessions(DatastoreConnection connection, Collector collector)
    {
        // Column values matched by the queries below; cashMethodClass applies to both sale
        // payments and return settlements.
        var cashMethodClass = 1;
        var movementIn = 1;
        var saleLive = 0;

        var sessions = new List<(Guid Uid, long Float, long Closing)>();
        Read(connection, ClosedSessions, _ => { }, row => sessions.Add((Uid(row, 0), Int64(row, 1), Int64(row, 2))));
        // With no closed sessions, none of the cash queries run.
        if (sessions.Count == 0) return 0;
        // Session uids are inlined as SQLite blob literals, using the same byte layout
        // Uuid7Storage writes, so they compare equal to the stored blobs.
        var sessionList = string.Join(", ", sessions.Select(session => $"x'{Hex(session.Uid)}'"));

        // Each cash payment counts net of its change round-off.
        var cash = new Dictionary<Guid, long>();
        Read(connection, FormattableString.Invariant($"""
            SELECT s.session_uid, p.amount_e4, p.change_round_off_e4
            FROM payment p
            JOIN sale s ON s.uid = p.sale_uid
            WHERE s.session_uid IN ({sessionList}) AND p.method_class = {cashMethodClass} AND s.status = {saleLive}
              AND NOT EXISTS (SELECT 1 FROM void_record v WHERE v.sale_uid = s.uid AND v.was_closed_session = 0);
            """), _ => { }, row => Add(cash, Uid(row, 0), Int64(row, 1) - Int64(row, 2)));
        // Movements in the movementIn direction add cash; any other direction subtracts it.
        Read(connection, FormattableString.Invariant($"SELECT session_uid, direction, amount_e4 FROM cash_movement WHERE session_uid IN ({sessionList});"), _ => { },
            row => Add(cash, Uid(row, 0), Int(row, 1) == movementIn ? Int64(row, 2) : -Int64(row, 2)));
        // Cash settlements on returns subtract from the drawer; which returns qualify is decided
        // by ReturnStanding.LiveForDrawer.
        Read(connection, FormattableString.Invariant($"""
            SELECT rd.session_uid, rs.amount_e4
            FROM return_settlement rs
            JOIN return_document rd ON rd.uid = rs.return_uid
            WHERE rd.session_uid IN ({sessionList}) AND rs.method_class = {cashMethodClass}
              AND {ReturnStanding.LiveForDrawer("rd.uid")};
            """), _ => { }, row => Add(cash, Uid(row, 0), -Int64(row, 1)));

        foreach (var (session, floatMoney, closing) in sessions)
        {
            // A session with no cash rows expects only its float. For example, float 500000 plus
            // sales 1200000 less a payout of 200000 gives 1500000, compared with the stored
            // expected_e4.
            var expected = floatMoney + cash.GetValueOrDefault(session);
            if (expected != closing)
                collector.Add(new BooksFinding(BooksDiscrepancy.SessionExpectedCashDisagrees, session, "", BooksFigureKind.Money, expected, closing));
        }
        return sessions.Count;
    }

    // The background costing run has folds still to settle.
    private static bool CostFoldHasWork(DatastoreConnection connection)
    {
        var pending = false;
        // Binds three fixed integers to the parameters of PendingDaysSql; any returned row at all
        // marks work as pending.
        Read(connection, CostFoldPending.PendingDaysSql, statement =>
        {
            raw.sqlite3_bind_int(statement, 1, 5100);
            raw.sqlite3_bind_int(statement, 2, 2);
            raw.sqlite3_bind_int(statement, 3, 1);
        }, _ => pending = true);
        return pending;
    }

    private static long Net(Dictionary<int, (long Debit, long Credit)> accounts, int code, bool debitNormal)
    {
        // An account with no journal rows nets to zero; debitNormal chooses which side counts as
        // positive.
        if (!accounts.TryGetValue(code, out var totals)) return 0;
        return debitNormal ? totals.Debit - totals.Credit : totals.Credit - totals.Debit;
    }

    private static long ScalarOrZero(DatastoreConnection connection, string sql)
    {
        long value = 0;
        Read(connection, sql, _ => { }, row =>
        {
            // A NULL result, such as a sum over no rows, leaves the value at 0.
            if (raw.sqlite3_column_type(row, 0) != raw.SQLITE_NULL) value = Int64(row, 0);
        });
        return value;
    }

    /// <summary>
    /// A missing key starts from 0, so the first amount for a session simply becomes its sum.
    /// </summary>
    private static void Add(Dictionary<Guid, long> sums, Guid key, long amount) =>
        sums[key] = sums.GetValueOrDefault(key) + amount;

    private static int Int(sqlite3_stmt row, int index) => raw.sqlite3_column_int(row, index);

    private static long Int64(sqlite3_stmt row, int index) => raw.sqlite3_column_int64(row, index);

    private static Guid Uid(sqlite3_stmt row, int index) => Uuid7Storage.FromBytes(raw.sqlite3_column_blob(row, index));

    /// <summary>
    /// A NULL column becomes an empty string, so findings always carry a number text.
    /// </summary>
    private static string Text(sqlite3_stmt row, int index) =>
        raw.sqlite3_column_type(row, index) == raw.SQLITE_NULL ? "" : raw.sqlite3_column_text(row, index).utf8_to_string()!;

    /// <summary>
    /// Produces 32 lowercase hex characters from the 16 stored bytes, used to build blob literals.
    /// </summary>
    private static string Hex(Guid uid)
    {
        Span<byte> bytes = stackalloc byte[16];
        Uuid7Storage.WriteBytes(uid, bytes);
        return Convert.ToHexString(bytes).ToLower(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// bind runs once before stepping, and the statement is finalized even if a bind or row
    /// callback throws.
    /// </summary>
    private static void Read(DatastoreConnection connection, string sql, Action<sqlite3_stmt> bind, Action<sqlite3_stmt> row)
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle, sql);
        try
        {
            bind(statement);
            while (SqliteCall.Step(statement, connection.Handle))
                row(statement);
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }
}
