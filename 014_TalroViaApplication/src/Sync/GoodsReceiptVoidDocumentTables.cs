using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Sync;

/// <summary>
/// The goods-receipt VOID's own declaration -- its own document, never an edit of the
/// receipt's amounts.
/// </summary>
/// <remarks>
/// <para>
/// The void's stock movements travel as ordinary <c>stock_ledger</c> rows.
/// </para>
/// </remarks>
[EditionFeature(Feature.MultiTerminal)]
public static class GoodsReceiptVoidDocumentTables
{
    /// <summary>All of goods receipt void's own tables, in the order the passes apply them.</summary>
    public static IReadOnlyList<SaleDocumentTable> All { get; }

    /// <summary>
    /// There is only a root table. The stock it takes back arrives as stock_ledger rows, not as
    /// lines of this document.
    /// </summary>
    private static readonly SaleDocumentTable[] Entries =
    [
        new(
            Table: DocumentTable.GoodsReceiptVoid,
            Name: "goods_receipt_void",
            Class: ReplicationClass.A,
            KeyColumn: "uid",
            Columns:
            [
                "uid",
                "receipt_uid",
                "receipt_number",
                "supplier_uid",
                "branch_uid",
                "reason",
                "total_e4",
                "user_uid",
                "occurred_at_utc",
                "business_day",
                "sys_clock_utc",
                "time_confidence",
                "device_ordinal",
                "operation_uid",
            ],
            Remark: "The document root: a void is its own document, never an edit of the " +
                "receipt (X-INT-01). The stock it took back travels with it as stock_ledger rows."),
    ];

    static GoodsReceiptVoidDocumentTables()
    {
        // A failed Validate here makes every later access to this class throw.
        All = Array.AsReadOnly(Entries);
        DocumentTableRegistration.Validate("GoodsReceiptVoid", Entries);
    }
}
