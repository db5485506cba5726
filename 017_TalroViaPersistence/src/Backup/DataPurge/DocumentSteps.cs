/*
 * Decides which old business documents may be deleted, in whole linked families only, and then
 * deletes them from the SQLite store. Steps run in a fixed order and pass their state through temp
 * tables. BuildGraph marks each document in purge_node as free or blocked and links related pairs
 * in purge_edge. ChooseFamilies and KeepSessionsWhole spread blocking until nothing changes and
 * copy the free uids into purge_doc. ChooseSessionsAndCash then adds sessions and cash movements,
 * and ProveFamiliesWhole refuses any split before anything is deleted. The delete phase records
 * expected counts, runs Deletions child-first and checks that exactly those counts survived.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Backup.DataPurge;

/// <summary>The documents: sales with their void and return, purchase bills with
/// their void and return, goods receipts with their void, orders, payments, expenses and
/// expense reversals, both transfer halves, customer refunds, settlements and khata.
/// A sale and its return and void are one decision; so are a bill with its bill void and
/// its purchase return, and a receipt with its void.</summary>
[EditionFeature(Feature.DataPurge)]
internal static class DocumentSteps {
    // One subquery per document kind.
    private const string Sales = "(SELECT uid FROM purge_doc WHERE kind = 'sale')";
    /// <summary>
    /// Each subquery is read again inside every DELETE that embeds it. Only purge_doc is consulted,
    /// so the sets stay the same while Deletions removes rows from the document tables.
    /// </summary>
    private const string Returns = "(SELECT uid FROM purge_doc WHERE kind = 'return')";
    private const string Voids = "(SELECT uid FROM purge_doc WHERE kind = 'void')";
    private const string ReturnVoids = "(SELECT uid FROM purge_doc WHERE kind = 'return_void')";
    private const string Bills = "(SELECT uid FROM purge_doc WHERE kind = 'purchase_bill')";
    private const string BillVoids = "(SELECT uid FROM purge_doc WHERE kind = 'purchase_bill_void')";
    private const string PurchaseReturns = "(SELECT uid FROM purge_doc WHERE kind = 'purchase_return')";
    private const string Receipts = "(SELECT uid FROM purge_doc WHERE kind = 'goods_receipt')";
    private const string ReceiptVoids = "(SELECT uid FROM purge_doc WHERE kind = 'goods_receipt_void')";
    private const string Orders = "(SELECT uid FROM purge_doc WHERE kind = 'purchase_order')";
    private const string Payments = "(SELECT uid FROM purge_doc WHERE kind = 'supplier_payment')";
    private const string Expenses = "(SELECT uid FROM purge_doc WHERE kind = 'expense')";
    private const string ExpenseVoids = "(SELECT uid FROM purge_doc WHERE kind = 'expense_void')";
    private const string Transfers = "(SELECT uid FROM purge_doc WHERE kind = 'account_transfer')";
    private const string Refunds = "(SELECT uid FROM purge_doc WHERE kind = 'customer_refund')";
    private const string Khata = "(SELECT uid FROM purge_doc WHERE kind = 'khata_document')";
    private const string CardSettlements = "(SELECT uid FROM purge_doc WHERE kind = 'card_settlement')";
    /// <summary>
    /// Session and cash movement kinds are written by ChooseSessionsAndCash from purge_session_ok,
    /// not copied from purge_node like the other kinds.
    /// </summary>
    private const string Sessions = "(SELECT uid FROM purge_doc WHERE kind = 'register_session')";
    private const string CashMovements = "(SELECT uid FROM purge_doc WHERE kind = 'cash_movement')";

    // What has been paid or returned against bill `b`: its allocations, a reversing
    // payment counted negative, and its purchase returns.
    private const string BillFreed =
          "COALESCE((\n"
        + "  SELECT sum(CASE WHEN p.reverses_uid IS NULL THEN a.amount_e4 ELSE -a.amount_e4 END)\n"
        + "  FROM supplier_payment_allocation a\n"
        + "  JOIN supplier_payment p ON p.uid = a.payment_uid\n"
        + "  WHERE a.bill_uid = b.uid\n"
        + "), 0) + COALESCE((SELECT sum(r.total_e4) FROM purchase_return r WHERE r.bill_uid = b.uid), 0)";

    // A receipt is waiting when it is not void and no bill that is not void names it.
    private const string WaitingReceipts = """
        SELECT kk AS k, aa AS a, 0 AS b FROM (
          SELECT hex(r.supplier_uid) || ':' || count(*) AS kk, sum(r.total_e4) AS aa
          FROM goods_receipt r
          WHERE NOT EXISTS (SELECT 1 FROM goods_receipt_void gv WHERE gv.receipt_uid = r.uid)
            AND NOT EXISTS (SELECT 1 FROM purchase_bill_receipt pbr
                            WHERE pbr.receipt_uid = r.uid
                              AND NOT EXISTS (SELECT 1 FROM purchase_bill_void bv WHERE bv.bill_uid = pbr.bill_uid))
          GROUP BY r.supplier_uid);
        """;

    /// <summary>
    /// Every check yields rows of a key k and two amounts a and b. Here the session count is folded
    /// into the key text, so a different number of open sessions gives a different key, not just a
    /// different sum.
    /// </summary>
    private const string OpenSessions = """
        SELECT 'open_sessions:' || count(*) AS k, coalesce(sum(opening_float_e4), 0) AS a, 0 AS b
        FROM register_session WHERE closed_at_utc IS NULL;
        """;

    // A waiting settlement is counted with its fee.
    private const string WaitingCardSettlements = """
        SELECT 'waiting_settlements:' || count(*) AS k, coalesce(sum(gross_e4), 0) AS a, coalesce(sum(fee_e4), 0) AS b
        FROM card_settlement WHERE status = 1;
        """;

    /// <summary>
    /// Statuses 1 to 3 count as open here. BuildGraph lets an order go only in status 4, 5 or 6, so
    /// no order counted here can be chosen. An order in any other status is neither counted nor
    /// purged.
    /// </summary>
    private const string OpenOrders = """
        SELECT 'open_orders:' || count(*) AS k, coalesce(sum(total_e4), 0) AS a, 0 AS b
        FROM purchase_order WHERE status BETWEEN 1 AND 3;
        """;

    // Every foreign key still resolving. A child without its parent is a half document,
    // and it is the thing this check exists for.
    private const string Orphans = """
        SELECT 'sale_line_without_sale' AS k, count(*) AS a, 0 AS b FROM sale_line x WHERE NOT EXISTS (SELECT 1 FROM sale p WHERE p.uid = x.sale_uid)
        UNION ALL SELECT 'sale_line_tax_without_line', count(*), 0 FROM sale_line_tax x WHERE NOT EXISTS (SELECT 1 FROM sale_line p WHERE p.uid = x.sale_line_uid)
        UNION ALL SELECT 'payment_without_sale', count(*), 0 FROM payment x WHERE NOT EXISTS (SELECT 1 FROM sale p WHERE p.uid = x.sale_uid)
        UNION ALL SELECT 'credit_invoice_without_sale', count(*), 0 FROM credit_invoice x WHERE NOT EXISTS (SELECT 1 FROM sale p WHERE p.uid = x.sale_uid)
        UNION ALL SELECT 'trade_in_without_sale', count(*), 0 FROM trade_in x WHERE NOT EXISTS (SELECT 1 FROM sale p WHERE p.uid = x.sale_uid)
        UNION ALL SELECT 'return_line_without_return', count(*), 0 FROM return_line x WHERE NOT EXISTS (SELECT 1 FROM return_document p WHERE p.uid = x.return_uid)
        UNION ALL SELECT 'return_settlement_without_return', count(*), 0 FROM return_settlement x WHERE NOT EXISTS (SELECT 1 FROM return_document p WHERE p.uid = x.return_uid)
        UNION ALL SELECT 'void_without_sale', count(*), 0 FROM void_record x WHERE NOT EXISTS (SELECT 1 FROM sale p WHERE p.uid = x.sale_uid)
        UNION ALL SELECT 'return_void_without_return', count(*), 0 FROM return_void x WHERE NOT EXISTS (SELECT 1 FROM return_document p WHERE p.uid = x.return_uid)
        UNION ALL SELECT 'return_without_sale', count(*), 0 FROM return_document x
                  WHERE x.is_without_invoice = 0 AND NOT EXISTS (SELECT 1 FROM sale p WHERE p.uid = x.sale_uid)
        UNION ALL SELECT 'exchange_without_return_or_sale', count(*), 0 FROM exchange_link x
                  WHERE NOT EXISTS (SELECT 1 FROM return_document p WHERE p.uid = x.return_uid) OR NOT EXISTS (SELECT 1 FROM sale p WHERE p.uid = x.sale_uid)
        UNION ALL SELECT 'sale_correction_without_sale', count(*), 0 FROM sale_correction x
                  WHERE NOT EXISTS (SELECT 1 FROM sale p WHERE p.uid = x.replacement_sale_uid) OR NOT EXISTS (SELECT 1 FROM sale p WHERE p.uid = x.replaces_sale_uid)
        UNION ALL SELECT 'return_correction_without_return', count(*), 0 FROM return_correction x
                  WHERE NOT EXISTS (SELECT 1 FROM return_document p WHERE p.uid = x.replacement_return_uid)
                     OR NOT EXISTS (SELECT 1 FROM return_document p WHERE p.uid = x.replaces_return_uid)
        UNION ALL SELECT 'sale_without_lines', count(*), 0 FROM sale x WHERE NOT EXISTS (SELECT 1 FROM sale_line l WHERE l.sale_uid = x.uid)
        UNION ALL SELECT 'bill_line_without_bill', count(*), 0 FROM purchase_bill_line x WHERE NOT EXISTS (SELECT 1 FROM purchase_bill p WHERE p.uid = x.bill_uid)
        UNION ALL SELECT 'purchase_return_without_bill', count(*), 0 FROM purchase_return x WHERE NOT EXISTS (SELECT 1 FROM purchase_bill p WHERE p.uid = x.bill_uid)
        UNION ALL SELECT 'purchase_return_line_without_return', count(*), 0 FROM purchase_return_line x WHERE NOT EXISTS (SELECT 1 FROM purchase_return p WHERE p.uid = x.return_uid)
        UNION ALL SELECT 'bill_void_without_bill', count(*), 0 FROM purchase_bill_void x WHERE NOT EXISTS (SELECT 1 FROM purchase_bill p WHERE p.uid = x.bill_uid)
        UNION ALL SELECT 'allocation_without_payment_or_bill', count(*), 0 FROM supplier_payment_allocation x
                  WHERE NOT EXISTS (SELECT 1 FROM supplier_payment p WHERE p.uid = x.payment_uid) OR NOT EXISTS (SELECT 1 FROM purchase_bill p WHERE p.uid = x.bill_uid)
        UNION ALL SELECT 'payment_allocated_disagrees', count(*), 0 FROM supplier_payment p
                  WHERE p.allocated_e4 <> coalesce((SELECT sum(a.amount_e4) FROM supplier_payment_allocation a WHERE a.payment_uid = p.uid), 0)
        UNION ALL SELECT 'bill_receipt_link_dangling', count(*), 0 FROM purchase_bill_receipt x
                  WHERE NOT EXISTS (SELECT 1 FROM purchase_bill p WHERE p.uid = x.bill_uid) OR NOT EXISTS (SELECT 1 FROM goods_receipt r WHERE r.uid = x.receipt_uid)
        UNION ALL SELECT 'receipt_line_without_receipt', count(*), 0 FROM goods_receipt_line x WHERE NOT EXISTS (SELECT 1 FROM goods_receipt p WHERE p.uid = x.receipt_uid)
        UNION ALL SELECT 'receipt_unit_without_line', count(*), 0 FROM goods_receipt_line_unit x WHERE NOT EXISTS (SELECT 1 FROM goods_receipt_line p WHERE p.uid = x.line_uid)
        UNION ALL SELECT 'receipt_void_without_receipt', count(*), 0 FROM goods_receipt_void x WHERE NOT EXISTS (SELECT 1 FROM goods_receipt p WHERE p.uid = x.receipt_uid)
        UNION ALL SELECT 'receipt_order_missing', count(*), 0 FROM goods_receipt x
                  WHERE x.order_uid IS NOT NULL AND NOT EXISTS (SELECT 1 FROM purchase_order p WHERE p.uid = x.order_uid)
        UNION ALL SELECT 'order_line_without_order', count(*), 0 FROM purchase_order_line x WHERE NOT EXISTS (SELECT 1 FROM purchase_order p WHERE p.uid = x.order_uid)
        UNION ALL SELECT 'expense_void_without_expense', count(*), 0 FROM expense_void x WHERE NOT EXISTS (SELECT 1 FROM expense p WHERE p.uid = x.expense_uid)
        UNION ALL SELECT 'settlement_item_without_settlement', count(*), 0 FROM card_settlement_item x WHERE NOT EXISTS (SELECT 1 FROM card_settlement p WHERE p.uid = x.settlement_uid)
        UNION ALL SELECT 'settlement_transfer_missing', count(*), 0 FROM card_settlement x
                  WHERE x.transfer_uid IS NOT NULL AND NOT EXISTS (SELECT 1 FROM account_transfer p WHERE p.uid = x.transfer_uid)
        UNION ALL SELECT 'payment_cash_movement_missing', count(*), 0 FROM supplier_payment x
                  WHERE x.cash_movement_uid IS NOT NULL AND NOT EXISTS (SELECT 1 FROM cash_movement p WHERE p.uid = x.cash_movement_uid)
        UNION ALL SELECT 'expense_cash_movement_missing', count(*), 0 FROM expense x
                  WHERE x.cash_movement_uid IS NOT NULL AND NOT EXISTS (SELECT 1 FROM cash_movement p WHERE p.uid = x.cash_movement_uid)
        UNION ALL SELECT 'refund_cash_movement_missing', count(*), 0 FROM customer_refund x
                  WHERE x.cash_movement_uid IS NOT NULL AND NOT EXISTS (SELECT 1 FROM cash_movement p WHERE p.uid = x.cash_movement_uid);
        """;

    /// <summary>
    /// The order of this list is the order the work needs. ChooseSessionsAndCash reads the
    /// purge_session_ok left final by ChooseFamilies. ProveFamiliesWhole drops the graph tables, so
    /// it must close the select phase. CountExpected must count before DeleteDocuments changes
    /// anything, and ProveRemaining compares afterwards.
    /// </summary>
    internal static IReadOnlyList<IPurgeStep> Create() {
        return
        [
            new DocumentStep("documents: build the graph", PurgePhase.Select, BuildGraph),
            new DocumentStep("documents: choose whole families", PurgePhase.Select, ChooseFamilies),
            new DocumentStep("documents: choose sessions and cash", PurgePhase.Select, ChooseSessionsAndCash),
            new DocumentStep("documents: prove no family is split", PurgePhase.Select, ProveFamiliesWhole),
            new DocumentStep("documents: count what must remain", PurgePhase.Delete, CountExpected),
            new DocumentStep("documents: delete", PurgePhase.Delete, DeleteDocuments),
            new DocumentStep("documents: prove what remains", PurgePhase.Delete, ProveRemaining),
        ];
    }

    /// <summary>
    /// Six queries, each returning rows shaped as key k and amounts a and b. Each one measures
    /// money or links the purge must not disturb: open bills, waiting receipts and settlements,
    /// open sessions and orders, and the orphan counts.
    /// </summary>
    internal static IReadOnlyList<ConservationCheck> Checks() {
        return [
            new ConservationCheck("open supplier bills", OpenBills),
            new ConservationCheck("receipts waiting for a bill", WaitingReceipts),
            new ConservationCheck("open register sessions", OpenSessions),
            new ConservationCheck("card settlements waiting", WaitingCardSettlements),
            new ConservationCheck("open purchase orders", OpenOrders),
            new ConservationCheck("document orphans and half families", Orphans),
        ];
    }

    /// <summary>The graph, over the pairs that can ever link two documents. A void and its
    /// sale, a return and its correction, a bill and its receipt, a payment and its
    /// allocations, a settlement and its transfer and its ledger rows, and who reversed
    /// what. <see cref="ProveFamiliesWhole"/> looks through the same edges again once
    /// decided, and counts what it finds.</summary>
    private static void BuildGraph(PurgeContext c) {
        // Clears any graph tables left from an earlier run, for example after ProveFamiliesWhole
        // threw, so every CREATE below starts empty.
        DropGraph(c);
        // Both cutoffs are spliced into SQL text as numeric literals. Invariant formatting keeps
        // their digits the same whatever the current culture. Business days are compared with day,
        // timestamps with micros.
        var day = c.CutoffDay.ToString(CultureInfo.InvariantCulture);
        var micros = c.CutoffMicros.ToString(CultureInfo.InvariantCulture);
        // blocked 0 means the document may go, 1 means it must stay. uid is the primary key across
        // all kinds together, so the same uid in two document tables makes an insert below fail.
        c.Run("CREATE TEMP TABLE purge_node (uid BLOB NOT NULL PRIMARY KEY, kind TEXT NOT NULL, blocked INTEGER NOT NULL) WITHOUT ROWID;");
        // adjacency goes in both directions: one edge can refuse both its ends
        c.Run("CREATE TEMP TABLE purge_edge (a BLOB NOT NULL, b BLOB NOT NULL, PRIMARY KEY (a, b)) WITHOUT ROWID;");

        // A session is late when anything in it falls on or after the cutoff; it is free
        // when it closed before the cutoff and is not late.
        c.Run("CREATE TEMP TABLE purge_session_late (uid BLOB NOT NULL PRIMARY KEY) WITHOUT ROWID;");
        // Filled once below, then only shrunk by KeepSessionsWhole. What is left in it at the end
        // is the set of sessions that are purged.
        c.Run("CREATE TEMP TABLE purge_session_ok (uid BLOB NOT NULL PRIMARY KEY) WITHOUT ROWID;");
        // INSERT OR IGNORE because many documents share one session, and the first late one is
        // enough.
        c.Run($"INSERT OR IGNORE INTO purge_session_late (uid) SELECT session_uid FROM sale WHERE business_day >= {day};");
        c.Run($"INSERT OR IGNORE INTO purge_session_late (uid) SELECT session_uid FROM return_document WHERE business_day >= {day};");
        c.Run($"INSERT OR IGNORE INTO purge_session_late (uid) SELECT session_uid FROM void_record WHERE business_day >= {day};");
        c.Run($"INSERT OR IGNORE INTO purge_session_late (uid) SELECT session_uid FROM return_void WHERE business_day >= {day};");
        c.Run($"INSERT OR IGNORE INTO purge_session_late (uid) SELECT session_uid FROM customer_refund WHERE business_day >= {day};");
        // Cash movements carry a timestamp rather than a business day, so they are compared
        // against the micros cutoff.
        c.Run($"INSERT OR IGNORE INTO purge_session_late (uid) SELECT session_uid FROM cash_movement WHERE occurred_at_utc >= {micros};");
        // Example: a session closed one microsecond before the cutoff, with no late document, is
        // free. A session closed exactly at the cutoff is not free, and a session still open
        // (closed_at_utc NULL) never is.
        c.Run($"INSERT INTO purge_session_ok (uid) SELECT s.uid FROM register_session s WHERE s.closed_at_utc IS NOT NULL AND s.closed_at_utc < {micros} AND s.uid NOT IN (SELECT uid FROM purge_session_late);");

        // A customer document may go when it is old and its session is free, or it has none.
        c.Run("INSERT INTO purge_node (uid, kind, blocked) SELECT s.uid, 'sale', "
            + $"CASE WHEN s.business_day < {day} AND {SessionOk("s.session_uid")} THEN 0 ELSE 1 END FROM sale s;");
        // Returns, voids, return voids and refunds follow the same rule as sales: older than the
        // cutoff and in a free session, or in a uid naming no register_session row.
        c.Run("INSERT INTO purge_node (uid, kind, blocked) SELECT r.uid, 'return', "
            + $"CASE WHEN r.business_day < {day} AND {SessionOk("r.session_uid")} THEN 0 ELSE 1 END FROM return_document r;");
        c.Run("INSERT INTO purge_node (uid, kind, blocked) SELECT v.uid, 'void', "
            + $"CASE WHEN v.business_day < {day} AND {SessionOk("v.session_uid")} THEN 0 ELSE 1 END FROM void_record v;");
        c.Run("INSERT INTO purge_node (uid, kind, blocked) SELECT v.uid, 'return_void', "
            + $"CASE WHEN v.business_day < {day} AND {SessionOk("v.session_uid")} THEN 0 ELSE 1 END FROM return_void v;");
        // An unreversed bill holds a balance the Purchase Payable page still shows.
        c.Run("INSERT INTO purge_node (uid, kind, blocked) SELECT b.uid, 'purchase_bill', "
            + $"CASE WHEN b.business_day < {day} AND (EXISTS (SELECT 1 FROM purchase_bill_void bv WHERE bv.bill_uid = b.uid) OR b.total_e4 <= b.amount_paid_e4 + ({BillFreed})) THEN 0 ELSE 1 END FROM purchase_bill b;");
        // The bill rule just above: with total_e4 10000, amount_paid_e4 4000, allocations 5000 and
        // purchase returns 1000, 10000 <= 4000 + 6000 holds, so an old bill may go. At 10001 it
        // stays. Bill voids, purchase returns and the other date-only kinds below are held back
        // through their edges, not by their own rules.
        c.Run("INSERT INTO purge_node (uid, kind, blocked) SELECT v.uid, 'purchase_bill_void', "
            + $"CASE WHEN v.business_day < {day} THEN 0 ELSE 1 END FROM purchase_bill_void v;");
        c.Run("INSERT INTO purge_node (uid, kind, blocked) SELECT r.uid, 'purchase_return', "
            + $"CASE WHEN r.business_day < {day} THEN 0 ELSE 1 END FROM purchase_return r;");
        // A receipt may go when it is old and either voided or named by a bill that is not voided.
        // These are exactly the receipts WaitingReceipts leaves out.
        c.Run("INSERT INTO purge_node (uid, kind, blocked) SELECT r.uid, 'goods_receipt', "
            + $"CASE WHEN r.business_day < {day} AND (EXISTS (SELECT 1 FROM goods_receipt_void gv WHERE gv.receipt_uid = r.uid) "
            + "OR EXISTS (SELECT 1 FROM purchase_bill_receipt pbr WHERE pbr.receipt_uid = r.uid AND NOT EXISTS (SELECT 1 FROM purchase_bill_void bv WHERE bv.bill_uid = pbr.bill_uid))) THEN 0 ELSE 1 END FROM goods_receipt r;");
        c.Run("INSERT INTO purge_node (uid, kind, blocked) SELECT v.uid, 'goods_receipt_void', "
            + $"CASE WHEN v.business_day < {day} THEN 0 ELSE 1 END FROM goods_receipt_void v;");
        // An order still in flight holds a commitment the stock screens show.
        c.Run("INSERT INTO purge_node (uid, kind, blocked) SELECT o.uid, 'purchase_order', "
            + $"CASE WHEN o.business_day < {day} AND o.status IN (4, 5, 6) AND o.edited_at_utc < {micros} AND coalesce(o.ended_at_utc, 0) < {micros} THEN 0 ELSE 1 END FROM purchase_order o;");
        // Payments are judged by date alone. Their allocations and reversal links add edges below,
        // so a payment tied to a kept bill is blocked during ChooseFamilies.
        c.Run("INSERT INTO purge_node (uid, kind, blocked) SELECT p.uid, 'supplier_payment', "
            + $"CASE WHEN p.business_day < {day} THEN 0 ELSE 1 END FROM supplier_payment p;");
        c.Run("INSERT INTO purge_node (uid, kind, blocked) SELECT e.uid, 'expense', "
            + $"CASE WHEN e.business_day < {day} THEN 0 ELSE 1 END FROM expense e;");
        c.Run("INSERT INTO purge_node (uid, kind, blocked) SELECT v.uid, 'expense_void', "
            + $"CASE WHEN v.business_day < {day} THEN 0 ELSE 1 END FROM expense_void v;");
        c.Run("INSERT INTO purge_node (uid, kind, blocked) SELECT t.uid, 'account_transfer', "
            + $"CASE WHEN t.business_day < {day} THEN 0 ELSE 1 END FROM account_transfer t;");
        // Refunds are the one kind that is both session-owned and linked to a cash movement, so
        // KeepSessionsWhole looks at them in both ways.
        c.Run("INSERT INTO purge_node (uid, kind, blocked) SELECT r.uid, 'customer_refund', "
            + $"CASE WHEN r.business_day < {day} AND {SessionOk("r.session_uid")} THEN 0 ELSE 1 END FROM customer_refund r;");
        c.Run("INSERT INTO purge_node (uid, kind, blocked) SELECT k.uid, 'khata_document', "
            + $"CASE WHEN k.business_day < {day} THEN 0 ELSE 1 END FROM khata_document k;");
        // A settlement goes once it is no longer waiting and its day is before the cutoff
        c.Run("INSERT INTO purge_node (uid, kind, blocked) SELECT s.uid, 'card_settlement', "
            + $"CASE WHEN s.status IN (2, 3) AND coalesce(s.settled_day, s.due_day) < {day} THEN 0 ELSE 1 END FROM card_settlement s;");

        // A correction or exchange dated on or after the cutoff keeps every document it
        // names, however old.
        c.Run("UPDATE purge_node SET blocked = 1 WHERE blocked = 0 AND uid IN "
            + $"(SELECT return_uid FROM exchange_link WHERE business_day >= {day} UNION SELECT sale_uid FROM exchange_link WHERE business_day >= {day} "
            + $"UNION SELECT replacement_sale_uid FROM sale_correction WHERE business_day >= {day} UNION SELECT replaces_sale_uid FROM sale_correction WHERE business_day >= {day} UNION SELECT void_uid FROM sale_correction WHERE business_day >= {day} "
            + $"UNION SELECT replacement_return_uid FROM return_correction WHERE business_day >= {day} UNION SELECT replaces_return_uid FROM return_correction WHERE business_day >= {day});");

        // The edges: every pair of documents that must go together.
        Edge(c, $"SELECT r.uid AS a, r.sale_uid AS b FROM return_document r");
        // Each Edge call stores its pairs in both directions. The comment above each call names
        // which document ties to which, and a blocked end blocks the other.
        Edge(c, $"SELECT v.uid AS a, v.sale_uid AS b FROM void_record v");
        Edge(c, $"SELECT v.uid AS a, v.return_uid AS b FROM return_void v");
        Edge(c, "SELECT replacement_sale_uid AS a, replaces_sale_uid AS b FROM sale_correction");
        Edge(c, "SELECT void_uid AS a, replaces_sale_uid AS b FROM sale_correction");
        Edge(c, "SELECT replacement_return_uid AS a, replaces_return_uid AS b FROM return_correction");
        Edge(c, "SELECT return_uid AS a, sale_uid AS b FROM exchange_link");
        // A trade-in joins its sale to a purchase bill and to up to two payments. One chain can
        // carry blocking from the customer side to the supplier side and back.
        Edge(c, "SELECT sale_uid AS a, bill_uid AS b FROM trade_in");
        Edge(c, "SELECT sale_uid AS a, settlement_payment_uid AS b FROM trade_in WHERE settlement_payment_uid IS NOT NULL");
        Edge(c, "SELECT sale_uid AS a, payout_payment_uid AS b FROM trade_in WHERE payout_payment_uid IS NOT NULL");
        Edge(c, $"SELECT uid AS a, bill_uid AS b FROM purchase_bill_void");
        Edge(c, $"SELECT uid AS a, bill_uid AS b FROM purchase_return");
        Edge(c, "SELECT bill_uid AS a, receipt_uid AS b FROM purchase_bill_receipt");
        // One payment allocated to two bills joins both bills through it, so keeping one bill
        // keeps the payment and then the other bill.
        Edge(c, "SELECT payment_uid AS a, bill_uid AS b FROM supplier_payment_allocation");
        Edge(c, $"SELECT uid AS a, receipt_uid AS b FROM goods_receipt_void");
        Edge(c, $"SELECT uid AS a, order_uid AS b FROM goods_receipt WHERE order_uid IS NOT NULL");
        // Reversals of payments, transfers, refunds and khata entries pair each reversal with its
        // original, so a late reversal keeps an old original.
        Edge(c, $"SELECT uid AS a, reverses_uid AS b FROM supplier_payment WHERE reverses_uid IS NOT NULL");
        Edge(c, $"SELECT uid AS a, expense_uid AS b FROM expense_void");
        Edge(c, $"SELECT uid AS a, reverses_uid AS b FROM account_transfer WHERE reverses_uid IS NOT NULL");
        Edge(c, $"SELECT uid AS a, reverses_uid AS b FROM customer_refund WHERE reverses_uid IS NOT NULL");
        Edge(c, $"SELECT uid AS a, reverses_uid AS b FROM khata_document WHERE reverses_uid IS NOT NULL");
        // The ledger edge below may name a source_uid that is no node. ChooseFamilies ignores such
        // edges, because its join needs a node on the blocked side, so the UPDATE that follows
        // blocks those settlements directly.
        Edge(c, $"SELECT uid AS a, transfer_uid AS b FROM card_settlement WHERE transfer_uid IS NOT NULL");
        // A settlement and the ledger row it collected from: either both go or neither does
        Edge(c, "SELECT i.settlement_uid AS a, f.source_uid AS b FROM card_settlement_item i JOIN financial_ledger f ON f.uid = i.ledger_uid");

        // A settlement that collected from a ledger row whose source is no document here stays
        c.Run("UPDATE purge_node SET blocked = 1 WHERE blocked = 0 AND kind = 'card_settlement' "
            + "AND uid IN (SELECT i.settlement_uid FROM card_settlement_item i JOIN financial_ledger f ON f.uid = i.ledger_uid "
            + "WHERE NOT EXISTS (SELECT 1 FROM purge_node n WHERE n.uid = f.source_uid));");
    }

    /// <summary>Spreads blocking along the edges, and through the sessions, until nothing
    /// changes; what is still unblocked is chosen.</summary>
    private static void ChooseFamilies(PurgeContext c) {
        // Counts rows flipped or removed in one pass. Each pass only sets blocked from 0 to 1 or
        // deletes from purge_session_ok, so both sets can only shrink and the loop ends.
        long changed;
        do {
            // Blocks b whenever a is blocked. Edges are stored both ways, so this covers both
            // directions. Example: a kept return blocks its sale in one pass, and the sale's void
            // in the next.
            changed = c.Run("UPDATE purge_node SET blocked = 1 WHERE blocked = 0 AND uid IN "
                + "(SELECT e.b FROM purge_edge e JOIN purge_node n ON n.uid = e.a WHERE n.blocked = 1);");
            // A session with a kept document stays whole.
            changed += KeepSessionsWhole(c);
        } while (changed > 0);

        // Records how many sales and bills stay, whether they are late, open or held by a family
        // or session.
        c.Note("kept.family_open_or_after_cutoff", c.Scalar(
            "SELECT count(*) FROM purge_node WHERE blocked = 1 AND kind IN ('sale', 'purchase_bill');"));

        // Runs only after the fixpoint, so purge_doc receives the final free set. The node kind is
        // copied so the per-kind subqueries used by Deletions and the proofs find these rows.
        c.Run("INSERT OR IGNORE INTO purge_doc (uid, kind) SELECT uid, kind FROM purge_node WHERE blocked = 0;");
    }

    /// <summary>A session that still holds a document that must stay is no longer free,
    /// and then everything in it stays: its sales, its returns, its voids, its return voids
    /// and its refunds. Returns the number of rows changed.</summary>
    private static long KeepSessionsWhole(PurgeContext c) {
        // Sums rows deleted from purge_session_ok and node rows newly blocked. Either kind of
        // change makes ChooseFamilies run another pass.
        long changed = 0;
        (string table, string kind)[] owners = [
            ("sale", "sale"), ("return_document", "return"), ("void_record", "void"),
            ("return_void", "return_void"), ("customer_refund", "customer_refund")];
        // A blocked document of any session-owning kind takes its own session out of the free set.
        foreach ((var table, var kind) in owners) {
            // The join to purge_node with a matching kind restricts this to the owner's own
            // document, so a blocked document of another kind with the same uid does not count.
            changed += c.Run($"DELETE FROM purge_session_ok WHERE uid IN (SELECT x.session_uid FROM {table} x "
                + $"JOIN purge_node n ON n.uid = x.uid WHERE n.kind = '{kind}' AND n.blocked = 1);");
        }
        // A kept expense, payment or refund keeps the session its cash movement sits in.
        (string table, string kind)[] cashOwners = [
            ("expense", "expense"), ("supplier_payment", "supplier_payment"), ("customer_refund", "customer_refund")];
        // Expenses, payments and refunds reach a session only through their cash movement, so a
        // blocked one keeps that movement's session.
        foreach ((var table, var kind) in cashOwners) {
            // A document with a null cash_movement_uid matches no movement in the join and adds
            // nothing.
            changed += c.Run($"DELETE FROM purge_session_ok WHERE uid IN (SELECT m.session_uid FROM {table} x "
                + "JOIN cash_movement m ON m.uid = x.cash_movement_uid "
                + $"JOIN purge_node n ON n.uid = x.uid WHERE n.kind = '{kind}' AND n.blocked = 1);");
        }
        // A reversal in another session than its original: when either session stays,
        // both stay.
        changed += c.Run("DELETE FROM purge_session_ok WHERE uid IN (SELECT m.session_uid FROM cash_movement m JOIN cash_movement p ON p.uid = m.reverses_uid "
            + "WHERE p.session_uid <> m.session_uid AND p.session_uid NOT IN (SELECT uid FROM purge_session_ok) "
            + "UNION SELECT p.session_uid FROM cash_movement m JOIN cash_movement p ON p.uid = m.reverses_uid "
            + "WHERE p.session_uid <> m.session_uid AND m.session_uid NOT IN (SELECT uid FROM purge_session_ok));");
        // A document in a session that stays, stays too.
        foreach ((var table, var kind) in owners) {
            // Blocks every document whose session exists and is no longer free. A document whose
            // session_uid names no register_session row is untouched, matching SessionOk.
            changed += c.Run($"UPDATE purge_node SET blocked = 1 WHERE blocked = 0 AND kind = '{kind}' AND uid IN ("
                + $"SELECT x.uid FROM {table} x WHERE x.session_uid IN (SELECT uid FROM register_session) "
                + "AND x.session_uid NOT IN (SELECT uid FROM purge_session_ok));");
        }
        // Zero means this pass changed nothing in sessions or nodes.
        return changed;
    }

    /// <summary>The free sessions, then the cash movements in them and the old ones that
    /// belong to no session.</summary>
    private static void ChooseSessionsAndCash(PurgeContext c) {
        // Runs after the fixpoint, so purge_session_ok holds the final free sessions, and
        // purge_doc already holds the chosen documents that the cash rules below look up.
        var micros = c.CutoffMicros.ToString(CultureInfo.InvariantCulture);
        // The free sessions themselves are purged. Their documents were already chosen, because
        // every document in a non-free session was blocked.
        c.Run("INSERT OR IGNORE INTO purge_doc (uid, kind) SELECT uid, 'register_session' FROM purge_session_ok;");

        // A session's own movements go with it.
        c.Run("INSERT OR IGNORE INTO purge_doc (uid, kind) SELECT m.uid, 'cash_movement' FROM cash_movement m "
            + "WHERE m.session_uid IN (SELECT uid FROM purge_session_ok);");
        // A cash movement in no session goes when it is before the cutoff, neither reverses
        // nor is reversed, and no kept expense, payment or refund names it
        c.Run("INSERT OR IGNORE INTO purge_doc (uid, kind) SELECT m.uid, 'cash_movement' FROM cash_movement m "
            + "WHERE m.session_uid NOT IN (SELECT uid FROM register_session) AND m.occurred_at_utc < " + micros + " "
            + "AND m.reverses_uid IS NULL AND NOT EXISTS (SELECT 1 FROM cash_movement q WHERE q.reverses_uid = m.uid) "
            + "AND NOT EXISTS (SELECT 1 FROM expense x WHERE x.cash_movement_uid = m.uid AND x.uid NOT IN (SELECT uid FROM purge_doc)) "
            + "AND NOT EXISTS (SELECT 1 FROM supplier_payment x WHERE x.cash_movement_uid = m.uid AND x.uid NOT IN (SELECT uid FROM purge_doc)) "
            + "AND NOT EXISTS (SELECT 1 FROM customer_refund x WHERE x.cash_movement_uid = m.uid AND x.uid NOT IN (SELECT uid FROM purge_doc));");

        // Records how many sessions stay, counting every session not written to purge_doc.
        c.Note("kept.sessions", c.Scalar("SELECT count(*) FROM register_session WHERE uid NOT IN (SELECT uid FROM purge_doc);"));
    }

    /// <summary>Counts every way the chosen set could split a family of documents or a
    /// session. Any count above zero stops the purge while nothing has been deleted.</summary>
    private static void ProveFamiliesWhole(PurgeContext c) {
        (string check, string sql)[] found = [
            ("graph: a purged document linked to a kept one", "SELECT count(*) FROM purge_edge e WHERE e.a IN (SELECT uid FROM purge_doc) AND e.b IN (SELECT uid FROM purge_node) AND e.b NOT IN (SELECT uid FROM purge_doc);"),
            ("a return of a kept sale is purged", "SELECT count(*) FROM return_document r WHERE r.uid IN (SELECT uid FROM purge_doc WHERE kind = 'return') AND r.sale_uid IN (SELECT uid FROM sale) AND r.sale_uid NOT IN (SELECT uid FROM purge_doc WHERE kind = 'sale');"),
            ("a return of a purged sale is kept", "SELECT count(*) FROM return_document r WHERE r.uid NOT IN (SELECT uid FROM purge_doc) AND r.sale_uid IN (SELECT uid FROM purge_doc WHERE kind = 'sale');"),
            ("a void of a purged sale is kept", "SELECT count(*) FROM void_record v WHERE v.uid NOT IN (SELECT uid FROM purge_doc) AND v.sale_uid IN (SELECT uid FROM purge_doc WHERE kind = 'sale');"),
            ("a void of a kept sale is purged", "SELECT count(*) FROM void_record v WHERE v.uid IN (SELECT uid FROM purge_doc WHERE kind = 'void') AND v.sale_uid NOT IN (SELECT uid FROM purge_doc WHERE kind = 'sale');"),
            ("a return void is purged without its return", "SELECT count(*) FROM return_void v WHERE (v.uid IN (SELECT uid FROM purge_doc WHERE kind = 'return_void')) <> (v.return_uid IN (SELECT uid FROM purge_doc WHERE kind = 'return'));"),
            ("a correction links a purged sale to a kept one", "SELECT count(*) FROM sale_correction x WHERE (x.replacement_sale_uid IN (SELECT uid FROM purge_doc WHERE kind = 'sale')) <> (x.replaces_sale_uid IN (SELECT uid FROM purge_doc WHERE kind = 'sale'));"),
            ("a return correction links a purged return to a kept one", "SELECT count(*) FROM return_correction x WHERE (x.replacement_return_uid IN (SELECT uid FROM purge_doc WHERE kind = 'return')) <> (x.replaces_return_uid IN (SELECT uid FROM purge_doc WHERE kind = 'return'));"),
            ("an exchange links a purged return to a kept sale", "SELECT count(*) FROM exchange_link x WHERE (x.return_uid IN (SELECT uid FROM purge_doc WHERE kind = 'return')) <> (x.sale_uid IN (SELECT uid FROM purge_doc WHERE kind = 'sale'));"),
            ("a payment allocated to a bill is purged without it", "SELECT count(*) FROM supplier_payment_allocation a WHERE (a.payment_uid IN (SELECT uid FROM purge_doc WHERE kind = 'supplier_payment')) <> (a.bill_uid IN (SELECT uid FROM purge_doc WHERE kind = 'purchase_bill'));"),
            ("a bill return is purged without its bill", "SELECT count(*) FROM purchase_return r WHERE (r.uid IN (SELECT uid FROM purge_doc WHERE kind = 'purchase_return')) <> (r.bill_uid IN (SELECT uid FROM purge_doc WHERE kind = 'purchase_bill'));"),
            ("a bill void is purged without its bill", "SELECT count(*) FROM purchase_bill_void v WHERE (v.uid IN (SELECT uid FROM purge_doc WHERE kind = 'purchase_bill_void')) <> (v.bill_uid IN (SELECT uid FROM purge_doc WHERE kind = 'purchase_bill'));"),
            ("a bill and a receipt are not purged together", "SELECT count(*) FROM purchase_bill_receipt x WHERE (x.bill_uid IN (SELECT uid FROM purge_doc WHERE kind = 'purchase_bill')) <> (x.receipt_uid IN (SELECT uid FROM purge_doc WHERE kind = 'goods_receipt'));"),
            ("a receipt void is purged without its receipt", "SELECT count(*) FROM goods_receipt_void v WHERE (v.uid IN (SELECT uid FROM purge_doc WHERE kind = 'goods_receipt_void')) <> (v.receipt_uid IN (SELECT uid FROM purge_doc WHERE kind = 'goods_receipt'));"),
            ("a receipt and its order are not purged together", "SELECT count(*) FROM goods_receipt r WHERE r.order_uid IS NOT NULL AND (r.order_uid IN (SELECT uid FROM purge_doc WHERE kind = 'purchase_order')) <> (r.uid IN (SELECT uid FROM purge_doc WHERE kind = 'goods_receipt'));"),
            ("a reversing payment and its original are not purged together", "SELECT count(*) FROM supplier_payment r WHERE r.reverses_uid IS NOT NULL AND (r.uid IN (SELECT uid FROM purge_doc WHERE kind = 'supplier_payment')) <> (r.reverses_uid IN (SELECT uid FROM purge_doc WHERE kind = 'supplier_payment'));"),
            ("an expense void is purged without its expense", "SELECT count(*) FROM expense_void v WHERE (v.uid IN (SELECT uid FROM purge_doc WHERE kind = 'expense_void')) <> (v.expense_uid IN (SELECT uid FROM purge_doc WHERE kind = 'expense'));"),
            ("a reversing transfer and its original are not purged together", "SELECT count(*) FROM account_transfer r WHERE r.reverses_uid IS NOT NULL AND (r.uid IN (SELECT uid FROM purge_doc WHERE kind = 'account_transfer')) <> (r.reverses_uid IN (SELECT uid FROM purge_doc WHERE kind = 'account_transfer'));"),
            ("a reversing refund and its original are not purged together", "SELECT count(*) FROM customer_refund r WHERE r.reverses_uid IS NOT NULL AND (r.uid IN (SELECT uid FROM purge_doc WHERE kind = 'customer_refund')) <> (r.reverses_uid IN (SELECT uid FROM purge_doc WHERE kind = 'customer_refund'));"),
            ("a reversing khata entry and its original are not purged together", "SELECT count(*) FROM khata_document r WHERE r.reverses_uid IS NOT NULL AND (r.uid IN (SELECT uid FROM purge_doc WHERE kind = 'khata_document')) <> (r.reverses_uid IN (SELECT uid FROM purge_doc WHERE kind = 'khata_document'));"),
            ("a trade-in is purged without its sale or its bill", "SELECT count(*) FROM trade_in t WHERE (t.sale_uid IN (SELECT uid FROM purge_doc WHERE kind = 'sale')) <> (t.bill_uid IN (SELECT uid FROM purge_doc WHERE kind = 'purchase_bill'));"),
            ("a kept cash movement sits in a purged session", "SELECT count(*) FROM cash_movement m WHERE m.session_uid IN (SELECT uid FROM purge_doc WHERE kind = 'register_session') AND m.uid NOT IN (SELECT uid FROM purge_doc WHERE kind = 'cash_movement');"),
            ("a purged cash movement sits in a kept session", "SELECT count(*) FROM cash_movement m WHERE m.uid IN (SELECT uid FROM purge_doc WHERE kind = 'cash_movement') AND m.session_uid IN (SELECT uid FROM register_session) AND m.session_uid NOT IN (SELECT uid FROM purge_doc WHERE kind = 'register_session');"),
            ("a purged document sits in a session that stays", "SELECT (SELECT count(*) FROM sale x WHERE x.uid IN (SELECT uid FROM purge_doc WHERE kind = 'sale') AND x.session_uid IN (SELECT uid FROM register_session) AND x.session_uid NOT IN (SELECT uid FROM purge_doc WHERE kind = 'register_session')) + (SELECT count(*) FROM return_document x WHERE x.uid IN (SELECT uid FROM purge_doc WHERE kind = 'return') AND x.session_uid IN (SELECT uid FROM register_session) AND x.session_uid NOT IN (SELECT uid FROM purge_doc WHERE kind = 'register_session')) + (SELECT count(*) FROM void_record x WHERE x.uid IN (SELECT uid FROM purge_doc WHERE kind = 'void') AND x.session_uid IN (SELECT uid FROM register_session) AND x.session_uid NOT IN (SELECT uid FROM purge_doc WHERE kind = 'register_session')) + (SELECT count(*) FROM return_void x WHERE x.uid IN (SELECT uid FROM purge_doc WHERE kind = 'return_void') AND x.session_uid IN (SELECT uid FROM register_session) AND x.session_uid NOT IN (SELECT uid FROM purge_doc WHERE kind = 'register_session')) + (SELECT count(*) FROM customer_refund x WHERE x.uid IN (SELECT uid FROM purge_doc WHERE kind = 'customer_refund') AND x.session_uid IN (SELECT uid FROM register_session) AND x.session_uid NOT IN (SELECT uid FROM purge_doc WHERE kind = 'register_session'));"),
            ("an open session is purged", "SELECT count(*) FROM register_session s WHERE s.uid IN (SELECT uid FROM purge_doc WHERE kind = 'register_session') AND s.closed_at_utc IS NULL;"),
            ("a kept document sits in a purged session", "SELECT (SELECT count(*) FROM sale x WHERE x.session_uid IN (SELECT uid FROM purge_doc WHERE kind = 'register_session') AND x.uid NOT IN (SELECT uid FROM purge_doc WHERE kind = 'sale')) + (SELECT count(*) FROM return_document x WHERE x.session_uid IN (SELECT uid FROM purge_doc WHERE kind = 'register_session') AND x.uid NOT IN (SELECT uid FROM purge_doc WHERE kind = 'return')) + (SELECT count(*) FROM void_record x WHERE x.session_uid IN (SELECT uid FROM purge_doc WHERE kind = 'register_session') AND x.uid NOT IN (SELECT uid FROM purge_doc WHERE kind = 'void')) + (SELECT count(*) FROM return_void x WHERE x.session_uid IN (SELECT uid FROM purge_doc WHERE kind = 'register_session') AND x.uid NOT IN (SELECT uid FROM purge_doc WHERE kind = 'return_void')) + (SELECT count(*) FROM customer_refund x WHERE x.session_uid IN (SELECT uid FROM purge_doc WHERE kind = 'register_session') AND x.uid NOT IN (SELECT uid FROM purge_doc WHERE kind = 'customer_refund'));"),
            ("an unpaid bill is purged", "SELECT count(*) FROM purchase_bill b WHERE b.uid IN (SELECT uid FROM purge_doc WHERE kind = 'purchase_bill') AND NOT EXISTS (SELECT 1 FROM purchase_bill_void bv WHERE bv.bill_uid = b.uid) AND b.total_e4 > b.amount_paid_e4 + (" + BillFreed + ");"),
        ];
        // Each query counts rows that break one rule about the chosen set. The first count above
        // zero throws with that rule's text and the count, before any deletion step runs.
        foreach ((var where, var sql) in found) {
            var n = c.Scalar(sql);
            if (n > 0) {
                // The message names the failed check, so a maintainer can match it to the query
                // above.
                throw new PurgeFailedException(
                    $"The purge would have split a family of documents ({where}: {n}). Nothing was deleted.");
            }
        }
        // Reached only when every count is zero. purge_session_ok goes with the graph here, so
        // from now on purge_doc alone carries the choice.
        DropGraph(c);
    }

    /// <summary>How many rows each table must still hold once the deletions below have run,
    /// counted with the same conditions the deletions use.</summary>
    private static void CountExpected(PurgeContext c) {
        // Drops any leftover table so a rerun can create it again.
        c.Run("DROP TABLE IF EXISTS temp.purge_expect;");
        c.Run("CREATE TEMP TABLE purge_expect (t TEXT NOT NULL PRIMARY KEY, expected INTEGER NOT NULL) WITHOUT ROWID;");
        // Example: sale with 120 rows of which 45 match its condition gives an expected 75. The
        // first-pass conditions are narrower than their main conditions, so the main condition
        // alone counts everything both passes remove.
        foreach ((var table, var where, _) in Deletions) {
            // All counts are taken before any delete, while parents such as sale_line still exist
            // for the child subqueries.
            c.Run($"INSERT INTO purge_expect (t, expected) SELECT '{table}', "
                + $"(SELECT count(*) FROM {table}) - (SELECT count(*) FROM {table} WHERE {where});");
        }
    }

    /// <summary>Child tables before their parents. A table with a first pass has those
    /// rows deleted before the rest.</summary>
    private static void DeleteDocuments(PurgeContext c) {
        // Deletions is ordered child before parent. A condition like the one on sale_line_tax,
        // which looks through sale_line, still finds its parent rows when it runs.
        foreach ((var table, var where, var firstPass) in Deletions) {
            // For supplier payments and account transfers, the rows that reverse another row go
            // first, and then the rest. Both passes report under the same deleted name.
            if (firstPass != null) { c.Run($"DELETE FROM {table} WHERE {firstPass};", "deleted." + table); }
            c.Run($"DELETE FROM {table} WHERE {where};", "deleted." + table);
        }
    }

    /// <summary>`purge_expect` holds counts taken with the same conditions every deletion
    /// statement uses (<see cref="CountExpected"/>), and this proves that what survived is
    /// exactly what was expected.</summary>
    private static void ProveRemaining(PurgeContext c) {
        // Uses the same Deletions list as CountExpected, so every table counted is also checked.
        foreach ((var table, _, _) in Deletions) {
            // The expected count comes from purge_expect, keyed by table name.
            var expected = c.Scalar("SELECT expected FROM purge_expect WHERE t = '" + table + "';");
            var left = c.Scalar("SELECT count(*) FROM " + table + ";");
            // Any difference, more or fewer rows, throws with the table and both counts.
            if (expected != left) {
                throw new PurgeFailedException(
                    $"The purge of {table} left {left} row(s) where {expected} were expected. Nothing was deleted.");
            }
        }
        // Removed only after every table matched; after a throw it stays until the next
        // CountExpected drops it.
        c.Run("DROP TABLE IF EXISTS temp.purge_expect;");
    }

    // A document's session is free to go, or the document has no session.
    private static string SessionOk(string column) {
        // True when the session is free, or when the uid names no register_session row at all.
        // Such a document is judged by its date alone.
        return $"({column} IN (SELECT uid FROM purge_session_ok) OR {column} NOT IN (SELECT uid FROM register_session))";
    }

    /// <summary>
    /// Takes a SELECT yielding columns a and b and stores every pair it returns.
    /// </summary>
    private static void Edge(PurgeContext c, string pairs) {
        // The pair query appears twice so both directions are inserted. UNION removes duplicates
        // within one call, and OR IGNORE skips pairs already stored by an earlier call. Example:
        // (R, S) stores (R, S) and (S, R).
        c.Run($"INSERT OR IGNORE INTO purge_edge (a, b) SELECT p.a, p.b FROM ({pairs}) p UNION SELECT p.b, p.a FROM ({pairs}) p;");
    }

    /// <summary>
    /// Drops only the graph and session tables. purge_doc and purge_expect are left in place.
    /// </summary>
    private static void DropGraph(PurgeContext c) {
        c.Run("DROP TABLE IF EXISTS temp.purge_node;");
        c.Run("DROP TABLE IF EXISTS temp.purge_edge;");
        c.Run("DROP TABLE IF EXISTS temp.purge_session_late;");
        c.Run("DROP TABLE IF EXISTS temp.purge_session_ok;");
    }

    // Child tables before their parents.
    private static readonly Deletion[] Deletions = [
        new Deletion("sale_line_tax", $"sale_line_uid IN (SELECT l.uid FROM sale_line l WHERE l.sale_uid IN {Sales})"),
        new Deletion("sale_line", $"sale_uid IN {Sales}"),
        new Deletion("payment", $"sale_uid IN {Sales}"),
        new Deletion("credit_invoice", $"sale_uid IN {Sales}"),
        new Deletion("credit_approval", $"sale_uid IN {Sales}"),
        new Deletion("credit_term_revision", $"sale_uid IN {Sales}"),
        new Deletion("trade_in", $"sale_uid IN {Sales}"),
        new Deletion("exchange_link", $"return_uid IN {Returns} OR sale_uid IN {Sales}"),
        new Deletion("sale_correction", $"replacement_sale_uid IN {Sales} OR replaces_sale_uid IN {Sales}"),
        new Deletion("return_correction", $"replacement_return_uid IN {Returns} OR replaces_return_uid IN {Returns}"),
        new Deletion("return_void", $"uid IN {ReturnVoids}"),
        new Deletion("return_settlement", $"return_uid IN {Returns}"),
        new Deletion("return_line", $"return_uid IN {Returns}"),
        new Deletion("return_document", $"uid IN {Returns}"),
        new Deletion("void_record", $"uid IN {Voids}"),
        new Deletion("sale", $"uid IN {Sales}"),
        new Deletion("supplier_payment_allocation", $"payment_uid IN {Payments} OR bill_uid IN {Bills}"),
        new Deletion("purchase_return_line", $"return_uid IN {PurchaseReturns}"),
        new Deletion("purchase_return", $"uid IN {PurchaseReturns}"),
        new Deletion("purchase_bill_receipt", $"bill_uid IN {Bills} OR receipt_uid IN {Receipts}"),
        new Deletion("purchase_bill_void", $"uid IN {BillVoids}"),
        new Deletion("purchase_bill_line", $"bill_uid IN {Bills}"),
        new Deletion("trade_in_seller", $"bill_uid IN {Bills}"),
        new Deletion("purchase_bill", $"uid IN {Bills}"),
        new Deletion("goods_receipt_line_unit", $"line_uid IN (SELECT l.uid FROM goods_receipt_line l WHERE l.receipt_uid IN {Receipts})"),
        new Deletion("goods_receipt_line", $"receipt_uid IN {Receipts}"),
        new Deletion("goods_receipt_void", $"uid IN {ReceiptVoids}"),
        new Deletion("goods_receipt", $"uid IN {Receipts}"),
        new Deletion("purchase_order_line", $"order_uid IN {Orders}"),
        new Deletion("purchase_order", $"uid IN {Orders}"),
        new Deletion("supplier_payment", $"uid IN {Payments}", $"uid IN {Payments} AND reverses_uid IS NOT NULL"),
        new Deletion("expense_void", $"uid IN {ExpenseVoids}"),
        new Deletion("expense", $"uid IN {Expenses}"),
        new Deletion("card_settlement_item", $"settlement_uid IN {CardSettlements}"),
        new Deletion("card_settlement", $"uid IN {CardSettlements}"),
        new Deletion("customer_refund", $"uid IN {Refunds}"),
        new Deletion("khata_document", $"uid IN {Khata}"),
        new Deletion("account_transfer", $"uid IN {Transfers}", $"uid IN {Transfers} AND reverses_uid IS NOT NULL"),
        new Deletion("cash_movement", $"uid IN {CashMovements}"),
        new Deletion("register_session", $"uid IN {Sessions}"),
    ];

    // Open bills per supplier: not void, and more owed than paid or returned.
    private static readonly string OpenBills =
          "SELECT kk AS k, aa AS a, bb AS b FROM (\n"
        + "  SELECT hex(b.supplier_uid) || ':' || count(*) AS kk, sum(b.total_e4) AS aa, sum(b.amount_paid_e4 + (" + BillFreed + ")) AS bb\n"
        + "  FROM purchase_bill b\n"
        + "  WHERE b.total_e4 > b.amount_paid_e4 + (" + BillFreed + ")\n"
        + "    AND NOT EXISTS (SELECT 1 FROM purchase_bill_void bv WHERE bv.bill_uid = b.uid)\n"
        + "  GROUP BY b.supplier_uid);";

    /// <summary>One table's delete condition, with an optional first pass that runs before
    /// it.</summary>
    [EditionFeature(Feature.DataPurge)]
    private readonly record struct Deletion(string Table, string Where, string? FirstPass = null);

    /// <summary>
    /// Wraps a named delegate as an IPurgeStep, so Create can list plain static methods with their
    /// phase.
    /// </summary>
    [EditionFeature(Feature.DataPurge)]
    private sealed class DocumentStep(string name, PurgePhase phase, Action<PurgeContext> work) : IPurgeStep {
        public string Name => name;
        public PurgePhase Phase => phase;
        /// <summary>
        /// Hands the shared context straight to the wrapped method. Anything that method throws
        /// propagates unchanged.
        /// </summary>
        public void Execute(PurgeContext context) { work(context); }
    }
}
