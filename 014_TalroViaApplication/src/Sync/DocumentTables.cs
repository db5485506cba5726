/*
 * Maps each OplogEntityKind to the ordered table specs its document carries, and maps each
 * DocumentTable to exactly one spec. ByTable is built first from every per-kind list (only the run
 * table from the cost-fold list), and ByKind assembles each kind's list with the Operation spec at
 * its head. RootByKind names the table each kind's document hangs from. Static field initializers
 * run in textual order before the static constructor body, so the constructor can check the
 * finished maps: every enum value must have a spec, and every kind must have a root whose name
 * matches ReplicationWireKinds. The public lookups throw ArgumentOutOfRangeException for unknown
 * values, except Carries, which returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Core.Editions;
using TalroVia.Core.Sync;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sync;

/// <summary>
/// Which tables a document of each kind carries, head first, and the native table every
/// <see cref="DocumentTable"/> names. Both are checked when the type loads. The load fails
/// if a table belongs to no kind's spec list or to more than one. It also fails if a kind
/// has no root table, or if a kind's root disagrees with <c>ReplicationWireKinds</c>.
/// In each of these cases a row could otherwise be built that can never be encoded.
/// </summary>
[EditionFeature(Feature.DataReplication)]
public static class DocumentTables
{
    /// <summary>
    /// This must stay the first initializer, because the constructor indexes it. A duplicate found
    /// by Build surfaces to callers wrapped in TypeInitializationException.
    /// </summary>
    private static readonly Dictionary<DocumentTable, SaleDocumentTable> ByTable = Build();

    /// <summary>
    /// Each list is Operation, then the kind's own tables, then shared ones, in argument order. For
    /// example, PurchaseBill becomes: Operation, the purchase-bill tables, the first goods-receipt
    /// table, Lot, the remaining goods-receipt tables, the bill-receipt tables, SerialEvent,
    /// GoodsReceiptLineUnit, Serial and SerialCode, and finally the stock, party and financial
    /// ledgers. The same spec object can appear under several kinds; only ByTable has to be unique.
    /// </summary>
    private static readonly Dictionary<OplogEntityKind, IReadOnlyList<SaleDocumentTable>> ByKind = new()
    {
        [OplogEntityKind.Sale] = SaleDocumentTables.All,
        [OplogEntityKind.PurchaseBill] = Compose(
            PurchaseBillDocumentTables.All,
            GoodsReceiptDocumentTables.All.Take(1),
            Lots(),
            GoodsReceiptDocumentTables.All.Skip(1),
            PurchaseBillReceiptDocumentTables.All,
            Register(true),
            Legs(DocumentTable.StockLedger, DocumentTable.PartyLedger, DocumentTable.FinancialLedger)),
        [OplogEntityKind.PurchaseBillVoid] = Compose(
            PurchaseBillVoidDocumentTables.All,
            GoodsReceiptVoidDocumentTables.All,
            Register(false),
            Legs(DocumentTable.StockLedger, DocumentTable.PartyLedger, DocumentTable.FinancialLedger)),
        [OplogEntityKind.PurchaseReturn] = Compose(
            PurchaseReturnDocumentTables.All,
            Register(false),
            Legs(DocumentTable.StockLedger, DocumentTable.PartyLedger, DocumentTable.FinancialLedger)),
        [OplogEntityKind.SupplierPayment] = Compose(
            SupplierPaymentDocumentTables.All,
            CashMovementDocumentTables.All,
            Legs(DocumentTable.PartyLedger, DocumentTable.FinancialLedger)),
        [OplogEntityKind.Expense] = Compose(
            ExpenseDocumentTables.All,
            Legs(DocumentTable.FinancialLedger)),
        [OplogEntityKind.CostFold] = Prepend(CostFoldDocumentTables.All),
        [OplogEntityKind.StoreCredit] = Prepend(StoreCreditDocumentTables.All),
        [OplogEntityKind.SaleVoid] = Prepend(
        [
            .. SaleVoidDocumentTables.All,
            SaleDocumentTables.Of(DocumentTable.StoreCreditMovement),
            SaleDocumentTables.Of(DocumentTable.SalesCommissionEntry),
            .. SharedLedgers(),
        ]),
        [OplogEntityKind.SaleReturn] = Prepend(
        [
            .. SaleReturnDocumentTables.All,
            SaleDocumentTables.Of(DocumentTable.SalesCommissionEntry),
            .. SharedLedgers(),
        ]),
        [OplogEntityKind.ReturnVoid] = Prepend(
        [
            .. ReturnVoidDocumentTables.All,
            SaleDocumentTables.Of(DocumentTable.StoreCreditMovement),
            SaleDocumentTables.Of(DocumentTable.SalesCommissionEntry),
            .. SharedLedgers(),
        ]),
        [OplogEntityKind.KhataEntry] = Prepend(
        [
            .. KhataEntryDocumentTables.All,
            SaleDocumentTables.Of(DocumentTable.PartyLedger),
            SaleDocumentTables.Of(DocumentTable.FinancialLedger),
        ]),
        [OplogEntityKind.GoodsReceipt] = Compose(
            GoodsReceiptDocumentTables.All.Take(1),
            Lots(),
            GoodsReceiptDocumentTables.All.Skip(1),
            Register(true),
            Legs(DocumentTable.StockLedger)),
        [OplogEntityKind.GoodsReceiptVoid] = Compose(
            GoodsReceiptVoidDocumentTables.All,
            Register(false),
            Legs(DocumentTable.StockLedger)),
        [OplogEntityKind.StockAdjustment] = Compose(
            StockAdjustmentDocumentTables.All,
            Register(false),
            Legs(DocumentTable.StockLedger, DocumentTable.FinancialLedger)),
        [OplogEntityKind.StockTransfer] = Compose(
            StockTransferDocumentTables.All,
            Register(false),
            Legs(DocumentTable.StockLedger)),
        [OplogEntityKind.AccountTransfer] = Compose(
            AccountTransferDocumentTables.All,
            Legs(DocumentTable.FinancialLedger)),
        [OplogEntityKind.ExpenseVoid] = Compose(
            ExpenseVoidDocumentTables.All,
            Legs(DocumentTable.FinancialLedger)),
        [OplogEntityKind.CustomerRefund] = Compose(
            CustomerRefundDocumentTables.All,
            CashMovementDocumentTables.All,
            Legs(DocumentTable.PartyLedger, DocumentTable.FinancialLedger)),
        [OplogEntityKind.DeviceRegister] = Compose(
            Members(DocumentTable.SerialEvent, DocumentTable.Serial, DocumentTable.SerialCode)),
        [OplogEntityKind.BatchUpdate] = Compose(
            BatchUpdateDocumentTables.All,
            Lots()),
    };

    /// <summary>
    /// The root value must be a key of ByTable. The constructor resolves it there to compare names.
    /// </summary>
    private static readonly Dictionary<OplogEntityKind, DocumentTable> RootByKind = new()
    {
        [OplogEntityKind.Sale] = DocumentTable.Sale,
        [OplogEntityKind.PurchaseBill] = DocumentTable.PurchaseBill,
        [OplogEntityKind.PurchaseBillVoid] = DocumentTable.PurchaseBillVoid,
        [OplogEntityKind.PurchaseReturn] = DocumentTable.PurchaseReturn,
        [OplogEntityKind.SupplierPayment] = DocumentTable.SupplierPayment,
        [OplogEntityKind.Expense] = DocumentTable.Expense,
        [OplogEntityKind.CostFold] = DocumentTable.CostFoldRun,
        [OplogEntityKind.StoreCredit] = DocumentTable.StoreCreditEntry,
        [OplogEntityKind.SaleVoid] = DocumentTable.VoidRecord,
        [OplogEntityKind.SaleReturn] = DocumentTable.ReturnDocument,
        [OplogEntityKind.KhataEntry] = DocumentTable.KhataDocument,
        [OplogEntityKind.GoodsReceipt] = DocumentTable.GoodsReceipt,
        [OplogEntityKind.GoodsReceiptVoid] = DocumentTable.GoodsReceiptVoid,
        [OplogEntityKind.StockAdjustment] = DocumentTable.AdjustmentDocument,
        [OplogEntityKind.StockTransfer] = DocumentTable.TransferEvent,
        [OplogEntityKind.AccountTransfer] = DocumentTable.AccountTransfer,
        [OplogEntityKind.ExpenseVoid] = DocumentTable.ExpenseVoid,
        [OplogEntityKind.CustomerRefund] = DocumentTable.CustomerRefund,
        [OplogEntityKind.DeviceRegister] = DocumentTable.SerialEvent,
        [OplogEntityKind.BatchUpdate] = DocumentTable.BatchEvent,
        [OplogEntityKind.ReturnVoid] = DocumentTable.ReturnVoid,
    };

    /// <summary>
    /// This runs once, after all three dictionaries exist. Any throw here makes every later use of
    /// the type fail.
    /// </summary>
    static DocumentTables()
    {
        // Every enum value, including any added later, must come from some declared list in Build.
        // Otherwise this throws.
        foreach (var table in Enum.GetValues<DocumentTable>())
        {
            if (!ByTable.ContainsKey(table))
            {
                throw new InvalidOperationException(
                    $"DocumentTable.{table} belongs to no kind's spec list, so a row naming it can be built but never encoded.");
            }
        }

        // Every kind has a root, exactly as every kind's spec list is registered: per
        // kind rather than a switch with a throwing default, because that default is an
        // extra place this has to stay true and a forgetful assertion protects nothing.
        foreach (var kind in Enum.GetValues<OplogEntityKind>())
        {
            // A kind missing from RootByKind fails here. This check does not look at ByKind.
            if (!RootByKind.TryGetValue(kind, out var root))
            {
                throw new InvalidOperationException(
                    $"OplogEntityKind.{kind} has no declared root DocumentTable.");
            }

            // The wire side names the root by string, so the match is made on the native spec's
            // Name.
            var wire = ReplicationWireKinds.RootTableFor(kind);
            // This index cannot miss, because the loop above has already proved that every
            // DocumentTable is a key of ByTable.
            var native = ByTable[root];
            // The comparison is ordinal, so names that differ only in case count as a mismatch.
            if (!string.Equals(wire, native.Name, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"OplogEntityKind.{kind} is rooted at '{native.Name}' here and at '{wire}' in ReplicationWireKinds. " +
                    "Two answers to what a coordinate of this kind names is how a receiver reattributes a document.");
            }
        }
    }

    /// <summary>The native sale-side table that <paramref name="table"/> names.</summary>
    public static SaleDocumentTable Of(DocumentTable table)
    {
        // This is reachable only with a value outside the declared enum members, such as an
        // integer cast.
        if (!ByTable.TryGetValue(table, out var entry))
        {
            throw new ArgumentOutOfRangeException(nameof(table), table, "No document table has that value.");
        }

        return entry;
    }

    /// <summary>What apply may write for <paramref name="kind"/>, head first.</summary>
    public static IReadOnlyList<SaleDocumentTable> For(OplogEntityKind kind)
    {
        // This throws for any kind that is not a key of ByKind.
        if (!ByKind.TryGetValue(kind, out var entries))
        {
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "No document spec list is registered for that kind.");
        }

        return entries;
    }

    /// <summary>The table whose row a document of <paramref name="kind"/> is a child of.</summary>
    public static DocumentTable RootTableFor(OplogEntityKind kind)
    {
        // This throws for any kind that is not a key of RootByKind.
        if (!RootByKind.TryGetValue(kind, out var root))
        {
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "No root table is registered for that kind.");
        }

        return root;
    }

    /// <summary>Whether <paramref name="kind"/>'s document carries the table the wire names by number.</summary>
    public static bool Carries(OplogEntityKind kind, byte table)
        => ByKind.TryGetValue(kind, out var entries) && entries.Any(entry => (byte)entry.Table == table);

    /// <summary>
    /// Used where the kind's list is already assembled as one collection. It resolves Operation
    /// through SaleDocumentTables, which is also how Compose resolves it.
    /// </summary>
    private static IReadOnlyList<SaleDocumentTable> Prepend(IReadOnlyList<SaleDocumentTable> own)
        => [SaleDocumentTables.Of(DocumentTable.Operation), .. own];

    /// <summary>
    /// A new array is returned on each call. It resolves the three ledgers through
    /// SaleDocumentTables, the same as Legs does.
    /// </summary>
    private static SaleDocumentTable[] SharedLedgers() =>
    [
        SaleDocumentTables.Of(DocumentTable.StockLedger),
        SaleDocumentTables.Of(DocumentTable.PartyLedger),
        SaleDocumentTables.Of(DocumentTable.FinancialLedger),
    ];

    /// <summary>
    /// The parts are flattened in argument order after Operation. A part built from Take or Skip
    /// keeps the order of its source list.
    /// </summary>
    private static IReadOnlyList<SaleDocumentTable> Compose(params IEnumerable<SaleDocumentTable>[] parts)
        => [SaleDocumentTables.Of(DocumentTable.Operation), .. parts.SelectMany(part => part)];

    /// <summary>
    /// With links true this yields SerialEvent, GoodsReceiptLineUnit, Serial and SerialCode; with
    /// links false the second entry is left out. Only the GoodsReceipt and PurchaseBill lists pass
    /// true.
    /// </summary>
    private static IEnumerable<SaleDocumentTable> Register(bool links)
        => Members(
        [
            DocumentTable.SerialEvent,
            .. links ? (DocumentTable[]) [DocumentTable.GoodsReceiptLineUnit] : [],
            DocumentTable.Serial,
            DocumentTable.SerialCode,
        ]);

    /// <summary>
    /// The Lot spec comes from the stock-adjustment list. It is shared by the GoodsReceipt,
    /// PurchaseBill and BatchUpdate lists.
    /// </summary>
    private static IEnumerable<SaleDocumentTable> Lots() => [StockAdjustmentDocumentTables.Lot];

    /// <summary>
    /// Members resolve through DeviceRegisterDocumentTables, while Legs resolve through
    /// SaleDocumentTables. So the same DocumentTable value may map to a different spec depending on
    /// the helper used.
    /// </summary>
    private static IEnumerable<SaleDocumentTable> Members(params DocumentTable[] tables)
        => tables.Select(DeviceRegisterDocumentTables.Of);

    private static IEnumerable<SaleDocumentTable> Legs(params DocumentTable[] legs)
        => legs.Select(SaleDocumentTables.Of);

    /// <summary>
    /// Each declared spec is keyed by its Table value. This map is what Of returns and what the
    /// constructor checks for completeness.
    /// </summary>
    private static Dictionary<DocumentTable, SaleDocumentTable> Build()
    {
        var byTable = new Dictionary<DocumentTable, SaleDocumentTable>();
        // From the cost-fold list, only the CostFoldRun entry is taken. Its other entries are not
        // registered by this concatenation.
        IEnumerable<SaleDocumentTable> declared =
        [
            .. SaleDocumentTables.All,
            .. PurchaseBillDocumentTables.All,
            .. PurchaseBillVoidDocumentTables.All,
            .. PurchaseReturnDocumentTables.All,
            .. SupplierPaymentDocumentTables.All,
            .. ExpenseDocumentTables.All,
            .. StoreCreditDocumentTables.All,
            .. SaleVoidDocumentTables.All,
            .. SaleReturnDocumentTables.All,
            .. ReturnVoidDocumentTables.All,
            .. KhataEntryDocumentTables.All,
            .. GoodsReceiptDocumentTables.All,
            .. PurchaseBillReceiptDocumentTables.All,
            .. GoodsReceiptVoidDocumentTables.All,
            .. StockAdjustmentDocumentTables.All,
            .. StockTransferDocumentTables.All,
            .. AccountTransferDocumentTables.All,
            .. ExpenseVoidDocumentTables.All,
            .. CashMovementDocumentTables.All,
            .. CustomerRefundDocumentTables.All,
            .. BatchUpdateDocumentTables.All,
            .. DeviceRegisterDocumentTables.All,
            .. CostFoldDocumentTables.All.Where(table => table.Table == DocumentTable.CostFoldRun),
        ];

        foreach (var entry in declared)
        {
            // TryAdd returns false when a table value is already present, so the second list to
            // declare it triggers the throw.
            if (!byTable.TryAdd(entry.Table, entry))
            {
                throw new InvalidOperationException(
                    $"DocumentTable.{entry.Table} is declared by more than one kind's spec list, and a shared value would make an incoming row's kind ambiguous.");
            }
        }

        return byTable;
    }
}
