#nullable enable
using TalroVia.Core.Editions;
using TalroVia.Core.Sync;

namespace TalroVia.Application.Sync;

/// <summary>Which SyncOperationCodec wire kind carries each entity_uid space, which tables a body of that kind carries, and every table it may carry.</summary>
/// <remarks>Editions.Enterprise, First: this file is the whole account of what one computer tells another: whose operation each row is carried under, and which tables travel together.</remarks>
[EditionFeature(Feature.Sync)]
public static class ReplicationWireKinds
{
  /// <summary>The carried spaces, one entry each.</summary>
  /// <remarks>The constructor checks these rules rather than trusting the reader. Every entry's root is carried by it. No kind is named twice, so a value that could arrive twice cannot say two things. One entry exists for each OplogEntityKind value. And what travels inside a document is an origin-owned document (A) or a signed-delta ledger (B), registered as travelling somewhere.</remarks>
  private static readonly ReplicationWireKind[] Entries =
  [
    // Editions.Enterprise, First: the sale_document wave. A kind carries one root table, so every table the finalisation path writes that may travel is named under the sale header's coordinate.
    new ReplicationWireKind(OplogEntityKind.Sale, "sale", SaleDocumentTables.Names, "The finalised Sale. Its coordinate's entity_uid is sale.uid, and beneath it travel the ten tables the finalisation path writes that are neither a cache (Class Dv), device-local (Class G) nor an allocator (Class F)."),

    // The purchase_bill document, with the receipt a Quick purchase wrote with it, the lots and serial rows that receipt created, and the stock, party and financial legs the bill posted.
    new ReplicationWireKind(OplogEntityKind.PurchaseBill, "purchase_bill", ["operation", "purchase_bill", "purchase_bill_line", "trade_in_seller", "goods_receipt", "batch", "goods_receipt_line", "purchase_bill_receipt", "serial_event", "goods_receipt_line_unit", "serial", "serial_code", "stock_ledger", "party_ledger", "financial_ledger"],
      "A booked purchase bill. Beneath it travels the cost basis every later sale of that stock is valued from (FEAT-SYN-013 §3.1), and -- since runbook O1331 -- the legs the bill posted: the receipt a Quick purchase wrote with it, the lots that receipt created (FEAT-SYN-019), the stock that receipt moved, the supplier's payable and the books' journal. A bill raised against receipts names receipts that travel as their own documents."),
    // A void is its own document, never an edit of the bill it voids; it carries the receipt it voided, the serial rows that moved back, the payable the void reduced and the reversing journal.
    new ReplicationWireKind(OplogEntityKind.PurchaseBillVoid, "purchase_bill_void", ["operation", "purchase_bill_void", "goods_receipt_void", "serial_event", "serial", "serial_code", "stock_ledger", "party_ledger", "financial_ledger"],
      "A purchase bill void -- its own document, never an edit of the bill it voids (X-INT-01, FEAT-SYN-013 §3.1) -- with the receipt void, the stock it took back, the payable's reduction and the reversing journal it posted (runbook O1331)."),
    // A purchase return is a return to the supplier -- what went back, at the cost it went back at, the serial rows and stock that left, the debit note on the supplier's account and the reversing journal.
    new ReplicationWireKind(OplogEntityKind.PurchaseReturn, "purchase_return", ["operation", "purchase_return", "purchase_return_line", "serial_event", "serial", "serial_code", "stock_ledger", "party_ledger", "financial_ledger"],
      "A purchase return. Beneath it travels what went back to the supplier, with the cost it went back at (FEAT-SYN-013 §3.1), the stock that left, the debit note on the supplier's account and the journal (runbook O1331)."),
    // A supplier payment settling bills -- supplier_payment_allocation carries which bills it settled, with its cash_movement, the party_ledger entry and the journal the payment posted.
    new ReplicationWireKind(OplogEntityKind.SupplierPayment, "supplier_payment", ["operation", "supplier_payment", "supplier_payment_allocation", "cash_movement", "party_ledger", "financial_ledger"],
      "A supplier payment. Commits with which bills it settled and its cash_movement in one transaction (FEAT-SYN-013 §3.1). cash_movement has been a table of its own on the wire since runbook O340 closed, and the payment's party_ledger entry and its journal travel with it, so the supplier's balance and the account the money left are the same on every computer (runbook O1331). A payment's void is a supplier_payment row naming the payment it reverses and travels the same way."),
    // The expense and the two financial-ledger legs it posted move the account the money left.
    new ReplicationWireKind(OplogEntityKind.Expense, "expense", ["operation", "expense", "financial_ledger"],
      "A recorded expense (FEAT-SYN-013 §3.1) and the two financial_ledger legs it posted, which are what move the account the money left (runbook O1331)."),
    // The cost_fold_run document, whose financial_ledger travels with it.
    new ReplicationWireKind(OplogEntityKind.CostFoldRun, "cost_fold_run", ["operation", "cost_fold_run", "financial_ledger"],
      "A cost fold generation: one business day's folded cost of goods, posted by the coordinator (ADR-0078 decision 3). Without it travelling, a client's post-anchor P&L loses its cost-of-sales line entirely -- materially wrong rather than disclosed, which is why wave 5 sits after fan-out. ⚠\uFE0F A REFUSAL travels too: a peer that saw only the postings would find days with no cost and nothing saying why (FIN-MDL-014). ⚠\uFE0F cost_fold_line is deliberately NOT carried -- decision 4 keeps the COMPUTATION local and universal, and any till re-runs it from stock_ledger."),
    // The store_credit_entry document, migration 0441.
    new ReplicationWireKind(OplogEntityKind.StoreCreditEntry, "store_credit_entry", ["operation", "store_credit_entry"],
      "A store credit's issue -- the voucher a refund hands over (migration 0441)."),
    // A sale's void, with the sale_correction a corrective void links, the store credit it released, the sales_commission_entry it reverses and the stock, party and financial legs it posted.
    new ReplicationWireKind(OplogEntityKind.VoidRecord, "void_record", ["operation", "void_record", "sale_correction", "store_credit_entry", "sales_commission_entry", "stock_ledger", "party_ledger", "financial_ledger"],
      "A sale's void: the record, the stock it put back, the khata credit and the mirrored postings, the store credit it gave back to a customer whose sale had spent some (O1335), and the sale_correction link where the void was made inside a correction (POS-281, POS-395)."),
    // A sale return, with its lines, its settlement, the return_correction and exchange_link rows, the sales_commission_entry and the stock, party and financial legs it posted.
    new ReplicationWireKind(OplogEntityKind.ReturnDocument, "return_document", ["operation", "return_document", "return_line", "return_settlement", "return_correction", "exchange_link", "sales_commission_entry", "stock_ledger", "party_ledger", "financial_ledger"],
      "A sale return: the document, its lines and settlement, the goods back on the shelf, the khata credit and the postings; and, for a correction's replacement, the reversal of the return it replaces (POS-249, POS-399, POS-273)."),
    // A customer's standalone khata entry -- a payment received, the void of one, an opening balance, a manual adjustment -- with the journal it posted.
    new ReplicationWireKind(OplogEntityKind.KhataDocument, "khata_document", ["operation", "khata_document", "party_ledger", "financial_ledger"],
      "A customer's standalone account entry -- a payment received, the void of one, an opening balance, a manual adjustment -- with the postings it made (CUS-PAY-002, CUS-PAY-006, CUS-LDG-007)."),

    // Editions.Enterprise, First: the goods receipt. The body that creates a goods receipt carries the resulting receipt state, the stock it moved, its serial rows and every lot the receipt created.
    new ReplicationWireKind(OplogEntityKind.GoodsReceipt, "goods_receipt", ["operation", "goods_receipt", "batch", "goods_receipt_line", "serial_event", "goods_receipt_line_unit", "serial", "serial_code", "stock_ledger"],
      "A goods receipt written on the Goods received page, with the lots it created and the stock it moved in (PUR-RCV-001, runbook O633, FEAT-SYN-019)."),
    // A goods-receipt void writes no lot row, so it carries its own body kind with no lot in it, only the serial rows that moved back and the stock.
    new ReplicationWireKind(OplogEntityKind.GoodsReceiptVoid, "goods_receipt_void", ["operation", "goods_receipt_void", "serial_event", "serial", "serial_code", "stock_ledger"],
      "A goods receipt's void, with the stock it took back (PUR-RCV-013, X-INT-01)."),
    // Editions.Enterprise, First: the adjustment_document wave -- adjustments, opening balance and catalog-opening, stock counts which land additively, serial intake, adjustment void, and the stock handoff to variants. The body carries the lots its lines move and the stock that moved, plus the adjustment's own journal write and its lines' serial events.
    new ReplicationWireKind(OplogEntityKind.AdjustmentDocument, "adjustment_document", ["operation", "adjustment_document", "batch", "adjustment_line", "serial_event", "serial", "serial_code", "stock_ledger", "financial_ledger"],
      "A stock adjustment -- or an opening balance, the adjustment a count applied, a serial intake, an adjustment's void, or the stock a main product gave its variants -- with the lots its lines name, the stock it moved and the journal it posted (INV-ADJ-*, INV-CNT-010, O184, CAT-VAR-028)."),
    // Class B. One dispatch or one receipt, with the serial rows and the stock it moved.
    new ReplicationWireKind(OplogEntityKind.TransferEvent, "transfer_event", ["operation", "transfer_event", "serial_event", "serial", "serial_code", "stock_ledger"],
      "One dispatch or one receipt of a stock transfer, with the stock it moved into or out of transit (INV-TRF-*)."),
    // A move between two accounts, in or out of the books: it moves two money accounts, so it is carried whole rather than as the two legs a receiving peer could never recognise as one move -- and a balance sheet built on a tablet that saw only the till's half would not foot.
    new ReplicationWireKind(OplogEntityKind.AccountTransfer, "account_transfer", ["operation", "account_transfer", "financial_ledger"],
      "Money moved between two of the shop's accounts -- or the void of such a move -- with the legs it posted (FIN-TRF-004, FIN-TRF-006)."),
    // An expense taken back, with the two reversing legs that put the money back.
    new ReplicationWireKind(OplogEntityKind.ExpenseVoid, "expense_void", ["operation", "expense_void", "financial_ledger"],
      "An expense taken back, with the two reversing legs that put the money back (FIN-EXP-008, runbook O744)."),
    // A customer refund carries its cash_movement, so the document lands with its own cash legs, plus the khata entry and the financial legs.
    new ReplicationWireKind(OplogEntityKind.CustomerRefund, "customer_refund", ["operation", "customer_refund", "cash_movement", "party_ledger", "financial_ledger"],
      "A refund of a customer's credit, or its void, with the cash it took out of (or put back into) the drawer, the khata entry and the financial legs (CUS-PAY-005, CUS-PAY-006, PAY-RFD-005)."),

    // An individual device's history (SerialHistory); a device update is not a stock movement, so no ledger leg travels with it.
    new ReplicationWireKind(OplogEntityKind.SerialEvent, "serial_event", ["operation", "serial_event", "serial", "serial_code"],
      "A change to a device: the event(s) it wrote, the unit as the change left it, and its codes. A device update is not a stock movement (INV-VAL-013), so no ledger leg travels with it (INV-SER-016)."),
    // Editions.Enterprise, First: one edit of a lot, carried whole as the lot row the edit left. The lot edits emit the adjustment movement only when quantity or cost actually changes, and the adjustment row holds the stock_ledger rows it posts -- which is why this kind carries no stock_ledger and the adjustment_document kind carries one.
    new ReplicationWireKind(OplogEntityKind.BatchEvent, "batch_event", ["operation", "batch_event", "batch"],
      "One edit of a lot (EditBatchOperation): the event holding the lot as the edit left it, and the lot row for a computer that has none. A lot edit is not a stock movement, so no ledger leg travels with it (FEAT-SYN-019, SYN-LAN-019)."),
    // ---- Sale return.
    new ReplicationWireKind(OplogEntityKind.ReturnVoid, "return_void", ["operation", "return_void", "store_credit_entry", "sales_commission_entry", "stock_ledger", "party_ledger", "financial_ledger"],
      "A return's void: the record, the goods it took back off the shelf, the khata debit note and the mirrored postings, the store credit voucher it closed and the commission it restored (POS-280, POS-287, FEAT-POS-039)."),
  ];

  /// <summary>Every carried kind, in declaration order.</summary>
  public static IReadOnlyList<ReplicationWireKind> All { get; } = new System.Collections.ObjectModel.ReadOnlyCollection<ReplicationWireKind>(Entries);

  /// <summary>
  /// Runs once, before the first use of any member. A throw here surfaces as a
  /// TypeInitializationException and leaves the type unusable for the rest of the process, so a bad
  /// list stops start-up rather than a later sync.
  /// </summary>
  static ReplicationWireKinds()
  {
    // This set is filled by the duplicate check and then reused by the completeness check below.
    // The duplicate loop must therefore run first and must visit every entry.
    var seen = new HashSet<OplogEntityKind>();
    foreach (var entry in Entries)
    {
      // A kind named twice invalidates everything downstream, because a value that arrives twice cannot say two things. Checked here so it fails at start-up rather than the first time a body of that kind does.
      if (!seen.Add(entry.Kind))
        throw new InvalidOperationException($"The wire-kind list holds {entry.Kind} twice. Two entries can name two root tables for one kind, and the decoder would take whichever was written first.");
    }

    // Entries are already known to be distinct here, so each kind has exactly one root to test.
    // The comparison is ordinal, so a root spelled with different case counts as not carried.
    foreach (var entry in Entries)
    {
      // "A body naming an entity_uid for a table that body does not root is rejected". A root the kind does not carry is a registration error, because no body of this kind could ever hold the row the coordinate names.
      if (!entry.CarriedTables.Contains(entry.RootTable, StringComparer.Ordinal))
        throw new InvalidOperationException($"{entry.Kind} is rooted at '{entry.RootTable}' and does not carry it, so its coordinate names a row no body of that kind contains.");
    }

    // Completeness runs over the enum's defined values, not over the list. A new OplogEntityKind
    // member with no entry fails here even if nothing yet sends it.
    foreach (var kind in Enum.GetValues<OplogEntityKind>())
    {
      // Together with the duplicate check, this means every defined kind has exactly one entry.
      // That is what lets RootTableFor and CarriedBy find an entry for any defined kind.
      if (!seen.Contains(kind))
        throw new InvalidOperationException($"OplogEntityKind.{kind} is not in the wire-kind list. A kind the wire can carry with nothing saying which table it is about reaches a default arm downstream, carrying real money (ADR-0075, SYN-LAN-019).");
    }

    // Every carried table is checked, the root included, so a root must also be classified,
    // carriable and travelling.
    foreach (var entry in Entries)
    {
      foreach (var table in entry.CarriedTables)
      {
        // Table names are passed exactly as written in Entries. A table that several kinds share,
        // such as financial_ledger, is looked up once per kind that names it.
        var classified = ReplicationCatalog.For(table);
        if (classified is null)
          throw new InvalidOperationException($"{entry.Kind} carries '{table}', which no ReplicationCatalog entry classifies (ADR-0075, SYN-LAN-019).");

        // Class B is an append-only ledger, which is what lets one more leg be carried here at all: its rows are signed deltas and are never rewritten.
        var carriable = classified.Class is ReplicationClass.A or ReplicationClass.B;
        // Class A and Class B are the only classes accepted. Any other class fails here even when
        // the table is also registered as travelling.
        if (!carriable)
          throw new InvalidOperationException($"{entry.Kind} carries '{table}', classified {classified.Class}. Only an origin-owned document (A) or a signed-delta ledger (B) may travel inside a document (ADR-0075).");

        // A table registered as travelling nowhere cannot ride inside any document either.
        if (classified.Travel is TravelDirection.None)
          throw new InvalidOperationException($"{entry.Kind} carries '{table}', which is registered as travelling nowhere.");
      }
    }
  }

  /// <summary>Whether this computer's codec can decode a body of this kind.</summary>
  public static bool Carries(OplogEntityKind kind) => Enum.IsDefined(kind);

  /// <summary>Whether this computer's codec can decode a body carried under a kind value that may not exist here.</summary>
  public static bool Carries(byte kind) => Enum.IsDefined((OplogEntityKind)kind);

  /// <summary>The table a body of this kind is rooted at.</summary>
  public static string? RootTableFor(OplogEntityKind kind) => Entries.FirstOrDefault(entry => entry.Kind == kind)?.RootTable;

  /// <summary>The tables a body of this kind carries.</summary>
  public static IReadOnlyList<string> CarriedBy(OplogEntityKind kind) => Entries.FirstOrDefault(entry => entry.Kind == kind)?.CarriedTables ?? [];

  /// <summary>Every table any body of any kind carries, each once, in the order first named. A superset of every root table.</summary>
  public static IReadOnlyList<string> CarriedTables()
  {
    // Distinct keeps the first occurrence, so a table's position follows the first kind that names
    // it. For example, the first four names are operation, sale's tables in
    // SaleDocumentTables.Names order, and then purchase_bill. The result is a new array on every
    // call.
    return [.. Entries.SelectMany(entry => entry.CarriedTables).Distinct(StringComparer.Ordinal)];
  }
}
