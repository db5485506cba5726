using TalroVia.Core.Sync;

namespace TalroVia.Persistence.Recovery;

/// <summary>
/// One registered operation kind and the table that records its business outcome.
/// </summary>
/// <remarks>
/// <para>
/// The log has no column holding a document uid, and it must not gain one: the design earned a
/// generic log by refusing per-kind columns, a new operation kind renews the ServiceState case,
/// and one reference is as structural as a column. The back-link therefore runs the other way,
/// from the document back to the operation, which is also the direction
/// <c>FieldSaleServices.FindReturnByOperation</c> already searches.
/// </para>
/// <para>
/// Where an operation produces several committed rows, recovery classifies on the
/// <c>sale</c> row rather than only the <c>sale_line</c> rows. A document can commit fewer
/// rows than the payload held, when the amount-bearing lines committed and the inert ones were
/// outnumbered and aggregated, so classifying on a subset would misread
/// such an operation as the engine's signature. The document row is also the one a
/// business-number allocation orphans, which makes it the row whose presence the completed
/// row's absence contradicts.
/// </para>
/// <para>
/// Some kinds have no such table. Their durable witness is the operation row itself, because
/// their accounting is recorded inside it: a
/// <c>CostFoldRun</c>'s split rows and its fold columns are produced by one statement, a failed
/// backward translation writes its <c>StoreCreditEntry</c> inside the fold transaction, and
/// the three inventory provenance tables are populated synchronously with the adjusting
/// ledger row inside its ExecuteSqlRaw.
/// </para>
/// </remarks>
/// <param name="Kind">The registered operation kind.</param>
/// <param name="Table">The table holding its business document, or its documents.</param>
/// <param name="DocumentUidColumn">The column in that table which names the operation that made it.</param>
/// <param name="BusinessNumberColumn">The human-readable number whose allocation it consumed, or <see langword="null"/> when none is allocated.</param>
public sealed record OperationDocumentRoot(
    OplogEntityKind Kind,
    string Table,
    string DocumentUidColumn,
    string? BusinessNumberColumn);

/// <summary>
/// The classification register, one <see cref="OperationDocumentRoot"/> per
/// <see cref="OplogEntityKind"/>.
/// </summary>
/// <remarks>
/// The tables and columns are literal rather than assembled, so a rename in the database
/// breaks this class loudly at the query rather than silently matching nothing. Each was
/// checked against the migration that creates it and against the write path that fills it.
/// </remarks>
public static class OperationDocumentRoots
{
    /// <summary>
    /// Kept as a private array so the static constructor can walk it before anything reads All or
    /// For; every OplogEntityKind must appear exactly once, or type initialisation throws and every
    /// later use of this class fails with TypeInitializationException.
    /// </summary>
    private static readonly OperationDocumentRoot[] Entries =
    [
        new(OplogEntityKind.Sale, "sale", "uid", "business_number"),
        new(OplogEntityKind.Purchase, "purchase_bill", "uid", "document_number"),
        new(OplogEntityKind.PurchaseVoid, "purchase_bill_void", "uid", "bill_number"),
        new(OplogEntityKind.PurchaseReturn, "purchase_return", "uid", "document_number"),
        new(OplogEntityKind.SupplierPayment, "supplier_payment", "uid", "document_number"),
        new(OplogEntityKind.Expense, "expense", "uid", "document_number"),
        // The split rows and the fold columns are produced by one statement, so the run
        // row is the witness for both of them.
        new(OplogEntityKind.CostFoldRun, "cost_fold_run", "uid", null),
        // A failed backward translation writes this row inside the fold transaction,
        // so the credit and the run commit or abandon together and the run
        // row is the witness.
        new(OplogEntityKind.StoreCredit, "store_credit_entry", "uid", "document_number"),
        new(OplogEntityKind.SaleVoid, "void_record", "uid", "sale_number"),
        new(OplogEntityKind.SaleReturn, "return_document", "uid", "business_number"),
        new(OplogEntityKind.KhataDocument, "khata_document", "uid", "document_number"),
        new(OplogEntityKind.GoodsReceipt, "goods_receipt", "uid", "document_number"),
        new(OplogEntityKind.GoodsReceiptVoid, "goods_receipt_void", "uid", "receipt_number"),
        new(OplogEntityKind.StockAdjustment, "adjustment_document", "uid", "document_number"),
        new(OplogEntityKind.StockTransfer, "transfer_event", "uid", "document_number"),
        new(OplogEntityKind.AccountTransfer, "account_transfer", "uid", "document_number"),
        new(OplogEntityKind.ExpenseVoid, "expense_void", "uid", "expense_number"),
        new(OplogEntityKind.CustomerRefund, "customer_refund", "uid", "document_number"),
        // A serial movement is recorded once per serial, inside the same
        // ExecuteSqlRaw as its inventory rows. serial_event.uid is the operation uid
        // itself, so the column back-links to the registered operation rather than to
        // a document uid the engine allocated separately. business_number is null
        // because no movement carries one: correlation is by the operation key.
        // The accounting those serials carry is the operation's, so a proof
        // that does not reach recovery's full gate also reaches the reintegration
        // from serial_event's own columns.
        new(OplogEntityKind.SerialEvent, "serial_event", "uid", null),
        // A batch movement is recorded once per movement group, inside the same
        // ExecuteSqlRaw as its inventory rows: batch_event.uid is the operation uid
        // itself, so the column back-links to the registered operation rather than to
        // a document uid the engine allocated separately. business_number is null
        // because no movement carries one: correlation is by the operation key.
        // The accounting those batches carry is the operation's, so a
        // proof that does not reach recovery's full gate also reaches the
        // reintegration from batch_event's own columns.
        new(OplogEntityKind.BatchEvent, "batch_event", "uid", null),
        new(OplogEntityKind.SaleReturnVoid, "return_void", "uid", "return_number"),
    ];

    /// <summary>
    /// Every registered root, in the order the per-kind tests assert.
    /// </summary>
    public static IReadOnlyList<OperationDocumentRoot> All { get; } =
        new System.Collections.ObjectModel.ReadOnlyCollection<OperationDocumentRoot>(Entries);

    /// <summary>
    /// Runs once, on first touch of the class, so a missing or duplicated kind surfaces at the
    /// first recovery or repair rather than at the first operation of that kind.
    /// </summary>
    static OperationDocumentRoots()
    {
        // Checked at the register rather than by a test alone, because a test reads the
        // assertion and a startup read does not.
        var seen = new HashSet<OplogEntityKind>();
        // Duplicates are checked before coverage, so a register that both repeats one kind and
        // omits another reports the repeat first.
        foreach (var entry in Entries)
        {
            // HashSet.Add returns false on the second sighting, which is the duplicate signal; the
            // set then doubles as the coverage record for the next loop.
            if (!seen.Add(entry.Kind))
            {
                throw new System.InvalidOperationException(
                    $"The operation-document register holds {entry.Kind} twice. Two roots for one " +
                    "kind and the classifier would search whichever was written first.");
            }
        }

        // Enum.GetValues yields every declared member, so adding a kind to OplogEntityKind without
        // a row here fails at startup rather than at the first operation of that kind.
        foreach (var kind in System.Enum.GetValues<OplogEntityKind>())
        {
            // Only declared members are checked; an integer cast to OplogEntityKind that names no
            // member is never required to have a root.
            if (!seen.Contains(kind))
            {
                throw new System.InvalidOperationException(
                    $"OplogEntityKind.{kind} has no operation-document root. A kind recovery " +
                    "cannot locate reaches OperationClassifier's stored-contradiction path on " +
                    "every operation of it, which ADR-0099 requires be a deliberate registration, " +
                    "not a default.");
            }
        }
    }

    /// <summary>
    /// Returns the root for a kind.
    /// </summary>
    public static OperationDocumentRoot For(OplogEntityKind kind)
        => Entries.FirstOrDefault(entry => entry.Kind == kind);
}
