/*
 * Serves the replicating device's outgoing documents: for one stream's oplog run it re-reads each
 * entry's document from SQLite and returns them encoded for the wire. Read takes the run's entries
 * in seq order and skips kinds the wire does not carry. It rebuilds each remaining document by
 * reading every table its kind lists. Each table's WHERE clause comes first from the
 * serial-register rules, then from the kind-specific maps, then from the generic per-table map. A
 * document whose root row is not found is sent as its stored refusal body for that seq, or dropped
 * when none is stored. Every document predicate is written over the single bound parameter ?1, the
 * root uid.
 */
using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Sync;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// The sending device's eyes on the documents it committed.
///
/// A document is re-read whole, under the predicates of its kind's own graph,
/// at the moment it is asked for. The stock graph of a sale is the voidless one:
/// rows with the void-reversal reason belong to the void's own document.
/// </summary>
[EditionFeature(Feature.Replication)]
public sealed class SqliteDocumentSource : IDocumentSource
{
    /// <summary>A return and the return it replaces, when it is a correction.</summary>
    private const string ReturnFamily = "(?1, (SELECT replaces_return_uid FROM return_correction WHERE replacement_return_uid = ?1))";

    /// <summary>
    /// The operation a purchase bill, or its void, was posted under.
    /// </summary>
    private const string BillOperation = "(SELECT operation_uid FROM purchase_bill WHERE uid = ?1)";
    /// <summary>
    /// Like BillOperation, this is spliced into other predicates as a scalar subquery over ?1. When
    /// no bill void row matches, the subquery yields NULL and the enclosing comparison selects no
    /// rows.
    /// </summary>
    private const string BillVoidOperation = "(SELECT operation_uid FROM purchase_bill_void WHERE uid = ?1)";

    /// <summary>Rows whose source, or whose document, is the root uid.</summary>
    private const string SourceIsRoot = "source_uid = ?1 ORDER BY uid";
    /// <summary>
    /// Used for the serial-event table by every kind except the serial movement, which reaches its
    /// events through their operation instead.
    /// </summary>
    private const string DocumentIsRoot = "document_uid = ?1 ORDER BY uid";

    /// <summary>
    /// One stream's oplog entries within a run, in seq order.
    /// </summary>
    private const string RunSql = "SELECT o.seq, o.entity_kind, o.entity_uid\nFROM oplog AS o\nWHERE o.device_ordinal = ?1 AND o.install_epoch = ?2\n  AND o.seq >= ?3 AND o.seq <= ?4\nORDER BY o.seq;";

    /// <summary>
    /// The one connection shared by the run query, the refusal lookup and every table read; each
    /// prepared statement is disposed as soon as its reader returns.
    /// </summary>
    private readonly DatastoreConnection connection;

    /// <summary>The stock ledger reason of a void's reversal rows.</summary>
    private static readonly int VoidReversalReason = 4;

    /// <summary>The stock ledger source type of a return.</summary>
    private static readonly int SaleReturnStockSource = 3;

    /// <summary>The liquidity source types of a sale, a return, a return void
    /// and a customer payment.</summary>
    private static readonly int SalesInvoiceFinancialSource = 1;
    /// <summary>
    /// These integers, like the reasons above, are formatted with the invariant culture when
    /// spliced into the predicates, so the SQL text does not depend on the current culture.
    /// </summary>
    private static readonly int SalesReturnFinancialSource = 3;
    private static readonly int ReturnVoidFinancialSource = 100;
    private static readonly int CustomerPaymentFinancialSource = 15;

    /// <summary>The voidless stock graph of a sale: its stock rows except
    /// the void-reversal ones.</summary>
    private static readonly string VoidlessStock = FormattableString.Invariant($"source_type = 2 AND source_uid = ?1 AND reason <> {VoidReversalReason} ORDER BY uid");

    /// <summary>The sales kinds whose rows of a shared table are not read
    /// by the table's generic predicate.</summary>
    private static readonly Dictionary<(OplogEntityKind Kind, DocumentTable Table), string> SalesKindPredicates = new()
    {
        [(OplogEntityKind.SaleVoid, DocumentTable.StockLedger)] = FormattableString.Invariant($"source_type = 2 AND reason = {VoidReversalReason} AND source_uid = (SELECT sale_uid FROM void_record WHERE uid = ?1) ORDER BY uid"),
        [(OplogEntityKind.SaleVoid, DocumentTable.PartyLedger)] = "document_uid = ?1 ORDER BY uid",
        [(OplogEntityKind.SaleVoid, DocumentTable.FinancialLedger)] = FormattableString.Invariant($"source_type = {SalesInvoiceFinancialSource} AND source_uid = ?1 ORDER BY uid"),
        [(OplogEntityKind.SaleReturn, DocumentTable.StockLedger)] = FormattableString.Invariant($"source_type = {SaleReturnStockSource} AND source_uid IN {ReturnFamily} AND NOT (reason = {VoidReversalReason} AND source_uid IN (SELECT return_uid FROM return_void)) ORDER BY uid"),
        [(OplogEntityKind.SaleReturn, DocumentTable.PartyLedger)] = $"document_uid IN (?1, (SELECT replaces_return_uid FROM return_correction WHERE replacement_return_uid = ?1)) ORDER BY uid",
        [(OplogEntityKind.SaleReturn, DocumentTable.FinancialLedger)] = FormattableString.Invariant($"source_type = {SalesReturnFinancialSource} AND source_uid IN {ReturnFamily} ORDER BY uid"),
        [(OplogEntityKind.ReturnVoid, DocumentTable.StockLedger)] = FormattableString.Invariant($"source_type = {SaleReturnStockSource} AND reason = {VoidReversalReason} AND source_uid = (SELECT return_uid FROM return_void WHERE uid = ?1) ORDER BY uid"),
        [(OplogEntityKind.ReturnVoid, DocumentTable.PartyLedger)] = "document_uid = ?1 ORDER BY uid",
        [(OplogEntityKind.ReturnVoid, DocumentTable.FinancialLedger)] = FormattableString.Invariant($"source_type = {ReturnVoidFinancialSource} AND source_uid = ?1 ORDER BY uid"),
        [(OplogEntityKind.CustomerPayment, DocumentTable.PartyLedger)] = "uid = ?1",
        [(OplogEntityKind.CustomerPayment, DocumentTable.FinancialLedger)] = FormattableString.Invariant($"source_type = {CustomerPaymentFinancialSource} AND source_uid = ?1 ORDER BY uid")
    };

    /// <summary>The one predicate per table, over the kind's root uid.</summary>
    private static readonly Dictionary<DocumentTable, string> Predicates = new()
    {
        [DocumentTable.Sale] = "uid = ?1",
        [DocumentTable.SaleLine] = "sale_uid = ?1 ORDER BY line_no",
        [DocumentTable.SaleLineTax] = "sale_line_uid IN (SELECT uid FROM sale_line WHERE sale_uid = ?1) ORDER BY sale_line_uid, uid",
        [DocumentTable.Payment] = "sale_uid = ?1 ORDER BY line_no",
        [DocumentTable.CreditApproval] = "sale_uid = ?1",
        [DocumentTable.CreditInvoice] = "sale_uid = ?1",
        [DocumentTable.TradeIn] = "sale_uid = ?1 ORDER BY position",
        [DocumentTable.SalesCommissionEntry] = "source_uid = ?1 ORDER BY uid",
        [DocumentTable.SalesCommissionCarry] = "sale_uid = ?1 ORDER BY uid",
        [DocumentTable.StockLedger] = VoidlessStock,
        [DocumentTable.PartyLedger] = "document_uid = ?1 ORDER BY uid",
        [DocumentTable.FinancialLedger] = "source_type = 2 AND source_uid = ?1 ORDER BY uid",
        [DocumentTable.VoidRecord] = "uid = ?1",
        [DocumentTable.PurchaseBillLine] = "bill_uid = ?1 ORDER BY line_no",
        [DocumentTable.TradeInSeller] = "bill_uid = ?1 ORDER BY uid",
        [DocumentTable.PurchaseBill] = "uid = ?1",
        [DocumentTable.PurchaseReturn] = "uid = ?1",
        [DocumentTable.PurchaseReturnLine] = "return_uid = ?1 ORDER BY line_no",
        [DocumentTable.SupplierPayment] = "uid = ?1",
        [DocumentTable.Expense] = "uid = ?1",
        [DocumentTable.CostFoldRun] = "uid = ?1",
        [DocumentTable.StoreCreditEntry] = "uid = ?1",
        [DocumentTable.ReturnSettlement] = "return_uid = ?1 ORDER BY line_no",
        [DocumentTable.KhataDocument] = "uid = ?1",
        [DocumentTable.SupplierPaymentAllocation] = "payment_uid = ?1 ORDER BY uid",
        [DocumentTable.AccountTransfer] = "uid = ?1",
        [DocumentTable.ExpenseVoid] = "uid = ?1",
        [DocumentTable.CustomerRefund] = "uid = ?1",
        [DocumentTable.StoreCreditMovement] = "(document_uid = ?1 OR document_uid IN (SELECT return_uid FROM exchange_link WHERE sale_uid = ?1)) ORDER BY uid",
        [DocumentTable.ReturnDocument] = "uid = ?1",
        [DocumentTable.ExchangeLink] = "return_uid = ?1",
        [DocumentTable.SaleCorrection] = "void_uid = ?1",
        [DocumentTable.ReturnVoid] = "uid = ?1",
        [DocumentTable.ReturnLine] = "return_uid = ?1 ORDER BY line_no",
        [DocumentTable.ReturnCorrection] = "replacement_return_uid = ?1",
        [DocumentTable.GoodsReceipt] = "uid = ?1",
        [DocumentTable.GoodsReceiptLine] = "receipt_uid = ?1 ORDER BY line_no",
        [DocumentTable.PurchaseBillReceipt] = "bill_uid = ?1 ORDER BY uid",
        [DocumentTable.GoodsReceiptVoid] = "uid = ?1",
        [DocumentTable.PurchaseBillVoid] = "uid = ?1",
        [DocumentTable.AdjustmentLine] = "document_uid = ?1 ORDER BY line_no",
        [DocumentTable.Batch] = "uid IN (SELECT batch_uid FROM adjustment_line WHERE document_uid = ?1 AND batch_uid IS NOT NULL) ORDER BY uid",
        [DocumentTable.BatchEvent] = "uid = ?1",
        [DocumentTable.AdjustmentDocument] = "uid = ?1",
        [DocumentTable.TransferEvent] = "uid = ?1",
        [DocumentTable.CashMovement] = "uid IN (SELECT cash_movement_uid FROM supplier_payment WHERE uid = ?1) ORDER BY uid"
    };

    /// <summary>The predicates a kind reads a table with in place of the
    /// table's generic one. Keyed by kind AND table.</summary>
    private static readonly Dictionary<(OplogEntityKind Kind, DocumentTable Table), string> KindPredicates = new()
    {
        [(OplogEntityKind.CashPayout, DocumentTable.FinancialLedger)] = "source_uid = ?1 ORDER BY uid",
        [(OplogEntityKind.CashDrop, DocumentTable.FinancialLedger)] = "source_uid = ?1 ORDER BY uid",
        [(OplogEntityKind.ExpenseVoid, DocumentTable.FinancialLedger)] = "source_uid = ?1 ORDER BY uid",
        [(OplogEntityKind.Expense, DocumentTable.FinancialLedger)] = "source_uid = ?1 ORDER BY uid",
        [(OplogEntityKind.BillConfirm, DocumentTable.GoodsReceipt)] = $"operation_uid = {BillOperation}",
        [(OplogEntityKind.BillConfirm, DocumentTable.GoodsReceiptLine)] =
            $"receipt_uid IN (SELECT uid FROM goods_receipt WHERE operation_uid = {BillOperation}) ORDER BY receipt_uid, line_no",
        [(OplogEntityKind.BillConfirm, DocumentTable.StockLedger)] = $"(source_uid = ?1 OR source_uid IN (SELECT uid FROM goods_receipt WHERE operation_uid = {BillOperation})) ORDER BY uid",
        [(OplogEntityKind.BillConfirm, DocumentTable.PartyLedger)] = "document_uid = ?1 ORDER BY uid",
        [(OplogEntityKind.BillConfirm, DocumentTable.FinancialLedger)] = "source_uid = ?1 ORDER BY uid",
        [(OplogEntityKind.BillVoid, DocumentTable.GoodsReceiptVoid)] = $"operation_uid = {BillVoidOperation}",
        [(OplogEntityKind.BillVoid, DocumentTable.StockLedger)] = $"(source_uid = ?1 OR source_uid IN (SELECT uid FROM goods_receipt_void WHERE operation_uid = {BillVoidOperation})) ORDER BY uid",
        [(OplogEntityKind.BillVoid, DocumentTable.PartyLedger)] = $"uid = (SELECT ledger_entry_uid FROM purchase_bill_void WHERE uid = ?1)",
        [(OplogEntityKind.BillVoid, DocumentTable.FinancialLedger)] = "source_uid = ?1 ORDER BY uid",
        [(OplogEntityKind.ProcurementStock, DocumentTable.StockLedger)] = "source_uid = ?1 ORDER BY uid",
        [(OplogEntityKind.ProcurementStock, DocumentTable.PartyLedger)] = "document_uid = ?1 ORDER BY uid",
        [(OplogEntityKind.ProcurementStock, DocumentTable.FinancialLedger)] = "source_uid = ?1 ORDER BY uid",
        [(OplogEntityKind.SupplierPayment, DocumentTable.PartyLedger)] = "document_uid = ?1 ORDER BY uid",
        [(OplogEntityKind.SupplierPayment, DocumentTable.FinancialLedger)] = "source_uid = ?1 ORDER BY uid",
        [(OplogEntityKind.CustomerRefund, DocumentTable.PartyLedger)] = $"uid = (SELECT ledger_entry_uid FROM customer_refund WHERE uid = ?1)",
        [(OplogEntityKind.CustomerRefund, DocumentTable.FinancialLedger)] = "source_uid = ?1 ORDER BY uid",
        [(OplogEntityKind.CustomerRefund, DocumentTable.CashMovement)] = $"uid IN (SELECT cash_movement_uid FROM customer_refund WHERE uid = ?1) ORDER BY uid",
        [(OplogEntityKind.SaleVoid, DocumentTable.StoreCreditMovement)] = "document_uid = ?1 ORDER BY uid",
        [(OplogEntityKind.ReturnVoid, DocumentTable.StoreCreditMovement)] = "document_uid = ?1 ORDER BY uid",
        [(OplogEntityKind.GoodsReceipt, DocumentTable.StockLedger)] = "source_uid = ?1 ORDER BY uid",
        [(OplogEntityKind.StockCount, DocumentTable.StockLedger)] = "source_uid = ?1 ORDER BY uid",
        [(OplogEntityKind.GoodsReceipt, DocumentTable.Batch)] = "receipt_uid = ?1 ORDER BY uid",
        [(OplogEntityKind.BillConfirm, DocumentTable.Batch)] =
            $"(receipt_uid = ?1 OR receipt_uid IN (SELECT uid FROM goods_receipt WHERE operation_uid = {BillOperation}))" +
            $" ORDER BY uid",
        [(OplogEntityKind.BatchCorrection, DocumentTable.Batch)] =
            "uid = (SELECT batch_uid FROM batch_event WHERE uid = ?1)",
        [(OplogEntityKind.StockAdjustment, DocumentTable.StockLedger)] = "source_uid = ?1 ORDER BY uid",
        [(OplogEntityKind.StockAdjustment, DocumentTable.FinancialLedger)] = "source_uid = ?1 ORDER BY uid",
        [(OplogEntityKind.TransferConfirm, DocumentTable.StockLedger)] = "source_uid = (SELECT transfer_uid FROM transfer_event WHERE uid = ?1) ORDER BY uid"
    };

    /// <summary>
    /// True when a kind reads the table with a predicate of its own rather than
    /// the table's generic one.
    /// </summary>
    public static bool ReadsLegByKind(OplogEntityKind kind, DocumentTable table) =>
        KindPredicate(kind, table) is not null;

    /// <summary>
    /// The serial-tracking tables, whose rows are reached through the document's
    /// serials or its operation rather than through the root uid alone; null for
    /// every other table.
    /// </summary>
    private static string? RegisterPredicate(OplogEntityKind kind, DocumentTable table)
    {
        // ReadRows consults this before either predicate map, so these four tables are always read
        // here and never by a generic predicate.
        return table switch
        {
            DocumentTable.SerialEvent => kind != OplogEntityKind.SerialMovement
                ? DocumentIsRoot
                : "operation_uid = (SELECT operation_uid FROM serial_event WHERE uid = ?1) ORDER BY uid",

            // A bill reads the serials of every receipt posted under its operation.
            DocumentTable.GoodsReceiptLineUnit => kind != OplogEntityKind.BillConfirm
                ? "line_uid IN (SELECT uid FROM goods_receipt_line WHERE receipt_uid = ?1) ORDER BY line_uid, serial_uid"
                : "line_uid IN (SELECT uid FROM goods_receipt_line WHERE receipt_uid IN (SELECT uid FROM goods_receipt WHERE operation_uid = (SELECT operation_uid FROM purchase_bill WHERE uid = ?1))) ORDER BY line_uid, serial_uid",

            DocumentTable.Serial =>
                "uid IN " + DocumentUnits(kind) + " ORDER BY uid",
            DocumentTable.SerialCode =>
                "serial_uid IN " + DocumentUnits(kind) + " ORDER BY serial_uid, position",
            _ => null
        };
    }

    /// <summary>The serials a document touches: those of its stock rows and of
    /// its serial events.</summary>
    private static string DocumentUnits(OplogEntityKind kind)
    {
        // A serial movement's serials are those of every serial event posted under the same
        // operation as the event at ?1; no stock rows are consulted.
        if (kind == OplogEntityKind.SerialMovement)
            return "(SELECT serial_uid FROM serial_event WHERE operation_uid = (SELECT operation_uid FROM serial_event WHERE uid = ?1))";

        // Other kinds reuse the exact stock predicate they read the stock ledger with,
        // kind-specific or else the voidless sale one, so the serials follow the same stock rows
        // the document carries.
        var stock = KindPredicate(kind, DocumentTable.StockLedger) ?? Predicates[DocumentTable.StockLedger];
        // Only the last " ORDER BY" is cut, because the filter is placed inside a subquery joined
        // by UNION, where a trailing ORDER BY would sit in the wrong place.
        var orderAt = stock.LastIndexOf(" ORDER BY", StringComparison.Ordinal);
        // For example, the voidless stock predicate "source_type = 2 AND source_uid = ?1 AND
        // reason <> 4 ORDER BY uid" becomes its text before " ORDER BY". A predicate with no ORDER
        // BY, such as "uid = ?1", is kept whole.
        var filter = orderAt < 0 ? stock : stock.Substring(0, orderAt);
        // UNION drops duplicates, so a serial reached both by a stock row and by a serial event of
        // the document appears once. The NOT NULL test keeps stock rows without a serial out of
        // the set.
        return "(SELECT serial_uid FROM stock_ledger WHERE serial_uid IS NOT NULL AND " + filter + " UNION SELECT serial_uid FROM serial_event WHERE document_uid = ?1)";
    }

    /// <summary>
    /// The general kind map is searched before the sales map; null means the kind has no predicate
    /// of its own for the table.
    /// </summary>
    private static string? KindPredicate(OplogEntityKind kind, DocumentTable table) =>
        KindPredicates.TryGetValue((kind, table), out var predicate) ? predicate
        : SalesKindPredicates.TryGetValue((kind, table), out var sales) ? sales : null;

    public SqliteDocumentSource(DatastoreConnection connection)
    {
        // A null connection is refused at construction, so later reads never reach it unchecked.
        ArgumentNullException.ThrowIfNull(connection);
        this.connection = connection;
    }

    /// <inheritdoc />
    public IReadOnlyList<ReplicationDocument> Read(DocumentRequest request)
    {
        // The request is checked before any query runs; a malformed run throws and reads nothing.
        if (!request.IsWellFormed)
            throw new ArgumentOutOfRangeException(nameof(request), request, "A document run must name a real stream and a run that does not end before it begins.");
        // Documents collect here in seq order and are fragmented only after the whole run has been
        // read.
        var printed = new List<ReplicationDocument>();
        // Run materializes the entire run into a list before any document is read, so its
        // statement is finished before the per-table statements start.
        foreach (var (seq, kind, uid) in Run(request))
        {
            // Entries of kinds that never go on the wire are skipped.
            if (!ReplicationWireKinds.Carries(kind)) continue;
            // The document is read at the moment of the request, so it reflects the current rows
            // rather than their state when the entry was logged.
            var document = ReadDocument(kind, uid);
            // Null means no row of the kind's root table matched the root uid.
            if (document is null)
            {
                // A document whose root row is gone rides as its stored refusal,
                // when there is one.
                if (ReadRefused(request, seq) is { } refused)
                    printed.Add(new ReplicationDocument(new OplogCoordinate(request.DeviceOrdinal, request.InstallEpoch, seq), kind, refused));

                // With no refusal stored, the entry is left out, and the sequence numbers in the
                // result then have a gap.
                continue;
            }

            // An encoding failure throws out of the whole call, so nothing from the run is
            // returned and entries already read are discarded.
            if (!SaleDocumentCodec.TryEncode(uid, kind, document, out var body, out var refusal))
                throw new InvalidOperationException(FormattableString.Invariant($"The document for {kind} {uid} at seq {seq} cannot be put on the wire: {refusal}."));

            // The coordinate pairs the request's device ordinal and install epoch with the entry's
            // own seq.
            printed.Add(new ReplicationDocument(new OplogCoordinate(request.DeviceOrdinal, request.InstallEpoch, seq), kind, body));
        }

        // The full printed list and the request's FromPart go to DocumentWire.Fragment, and its
        // result is what the caller receives.
        return DocumentWire.Fragment(printed, request.FromPart);
    }

    /// <inheritdoc />
    public SaleDocument? ReadSale(Guid saleUid)
    {
        // A sale is read with the Sale kind's tables and predicates, the same path Read uses for
        // sale entries; null when the sale's root row is absent.
        var document = ReadDocument(OplogEntityKind.Sale, saleUid);
        return document is not null ? new SaleDocument(saleUid, document) : null;
    }

    /// <summary>
    /// One stream document, re-read whole under its kind's predicates — null when
    /// its root row is not among the rows read.
    /// </summary>
    private List<DocumentRow>? ReadDocument(OplogEntityKind kind, Guid rootUid)
    {
        // The root table decides whether the document exists and names the table the operation row
        // is found through.
        var rootTable = DocumentTables.RootTableFor(kind);
        var rootTableName = DocumentTables.Of(rootTable).Name;
        // Rows are appended table by table in the order DocumentTables.For lists them, and within
        // a table in the predicate's ORDER BY order.
        var document = new List<DocumentRow>();
        foreach (var table in DocumentTables.For(kind))
            document.AddRange(ReadRows(kind, table, rootTableName, rootUid));

        // Rows read from other tables do not make a document; if the root row is missing, all of
        // them are thrown away.
        return document.Any(row => row.Table == rootTable) ? document : null;
    }

    private byte[]? ReadRefused(DocumentRequest request, long seq)
    {
        // At most one refusal is read for the device ordinal, install epoch and seq triple; Step
        // is called once and only the first row is used.
        using var statement = SqliteCall.PrepareForRead(connection.Handle, "SELECT body FROM refused_document WHERE device_ordinal = ?1 AND install_epoch = ?2 AND seq = ?3;");
        // The device ordinal is bound as a 32-bit integer and the epoch and seq as 64-bit
        // integers, matching the types on DocumentRequest.
        SQLitePCL.raw.sqlite3_bind_int(statement, 1, request.DeviceOrdinal);
        SQLitePCL.raw.sqlite3_bind_int64(statement, 2, request.InstallEpoch);
        SQLitePCL.raw.sqlite3_bind_int64(statement, 3, seq);
        // The blob span is copied with ToArray while the statement is still alive, because the
        // span points into SQLite's memory and is invalid once the statement is reset or disposed.
        return SqliteCall.Step(statement, connection.Handle) ? SQLitePCL.raw.sqlite3_column_blob(statement, 0).ToArray() : null;
    }

    /// <summary>The run's document entries, seq ascending.</summary>
    private List<(long Seq, OplogEntityKind Kind, Guid Uid)> Run(DocumentRequest request)
    {
        // Entries come back as they are stored, including kinds the wire does not carry; Read
        // filters those out afterwards.
        var entries = new List<(long Seq, OplogEntityKind Kind, Guid Uid)>();
        using var statement = SqliteCall.PrepareForRead(connection.Handle, RunSql);
        // Both seq bounds are inclusive, so FromSeq 5 through ThroughSeq 7 returns seq 5, 6 and 7
        // when all three exist.
        SQLitePCL.raw.sqlite3_bind_int(statement, 1, request.DeviceOrdinal);
        SQLitePCL.raw.sqlite3_bind_int64(statement, 2, request.InstallEpoch);
        SQLitePCL.raw.sqlite3_bind_int64(statement, 3, request.FromSeq);
        SQLitePCL.raw.sqlite3_bind_int64(statement, 4, request.ThroughSeq);
        // The stored kind integer is cast to OplogEntityKind without checking that it names a
        // defined member.
        while (SqliteCall.Step(statement, connection.Handle))
            entries.Add((
                SQLitePCL.raw.sqlite3_column_int64(statement, 0),
                (OplogEntityKind)SQLitePCL.raw.sqlite3_column_int(statement, 1),
                Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 2))));

        return entries;
    }

    /// <summary>
    /// rootTable is a table name taken from DocumentTables, not from the request, because it is
    /// interpolated into the SQL text instead of being bound.
    /// </summary>
    private List<DocumentRow> ReadRows(OplogEntityKind kind, SaleDocumentTable table, string rootTable, Guid rootUid)
    {
        string predicate;
        // The operation table has no per-kind or generic predicate; its single row is found
        // through the operation_uid column of the root row.
        if (table.Table == DocumentTable.Operation)
        {
            // The operation row is the one the root row was posted under.
            predicate = FormattableString.Invariant($"uid = (SELECT operation_uid FROM {rootTable} WHERE uid = ?1)");
        }
        else
        {
            // Precedence is register rules, then the kind's own predicate, then the generic one. A
            // table with none of the three makes the dictionary indexer throw
            // KeyNotFoundException, so every table a kind lists needs a predicate somewhere.
            predicate = RegisterPredicate(kind, table.Table) ?? KindPredicate(kind, table.Table) ?? Predicates[table.Table];
        }

        var rows = new List<DocumentRow>();

        // Columns are selected in the table descriptor's order, so cell i of every row matches
        // Columns[i].
        var columns = string.Join(", ", table.Columns);
        // The predicate carries its own ORDER BY where it needs one, so it must stay the last
        // clause of the statement.
        var read = FormattableString.Invariant($"SELECT {columns} FROM {table.Name} WHERE {predicate};");
        using var statement = SqliteCall.PrepareForRead(connection.Handle, read);
        // The root uid is stored as a 16-byte blob in Uuid7Storage's layout, so it is bound in
        // that same form for the comparisons to match.
        var rootBytes = new byte[16];
        Uuid7Storage.WriteBytes(rootUid, rootBytes);
        // Only parameter 1 is bound. Predicates that mention ?1 several times, as the
        // return-family and operation subqueries do, reuse this one binding.
        SQLitePCL.raw.sqlite3_bind_blob(statement, 1, rootBytes);
        while (SqliteCall.Step(statement, connection.Handle))
        {
            // Every column gets a cell, and a SQL NULL becomes DocumentValue.Null rather than a
            // missing cell, so the row width always equals the column count.
            var cells = new DocumentValue?[table.Columns.Count];
            for (var column = 0; column < table.Columns.Count; column++)
                cells[column] = Value(statement, column, table, column);

            // Each row is tagged with its DocumentTable, which ReadDocument uses to find the root
            // row.
            rows.Add(new DocumentRow(table.Table, cells));
        }

        // An empty list means the predicate matched nothing in this table; an empty list is not an
        // error here.
        return rows;
    }

    /// <summary>One typed value off a result column, as SQLite stores it; a REAL
    /// is refused.</summary>
    private static DocumentValue Value(SQLitePCL.sqlite3_stmt statement, int column, SaleDocumentTable table, int at) =>
        SQLitePCL.raw.sqlite3_column_type(statement, column) switch
        {
            SQLitePCL.raw.SQLITE_NULL => DocumentValue.Null,
            SQLitePCL.raw.SQLITE_INTEGER => DocumentValue.Of(SQLitePCL.raw.sqlite3_column_int64(statement, column)),
            SQLitePCL.raw.SQLITE_TEXT => DocumentValue.Of(SQLitePCL.raw.sqlite3_column_text(statement, column).utf8_to_string()),
            SQLitePCL.raw.SQLITE_BLOB => DocumentValue.Of(SQLitePCL.raw.sqlite3_column_blob(statement, column).ToArray()),
            _ => throw new InvalidOperationException(
                $"{table.Name}.{table.Columns[at]} holds a REAL, which STRICT forbids and which no monetary column in this product may carry (ADR-0006 §2).")
        };
}
