using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Sync;

/// <summary>
/// Goods receipt's own field-by-field declaration.
/// </summary>
/// <remarks>
/// <para>
/// Its columns are listed here beside their registration, so a review can compare both at once.
/// </para>
/// </remarks>
[EditionFeature(Feature.MultiTerminal)]
public static class GoodsReceiptDocumentTables
{
    /// <summary>All of goods receipt's own tables, in the order the passes apply them.</summary>
    public static IReadOnlyList<SaleDocumentTable> All { get; }

    /// <summary>
    /// The column order is the order the row codec writes and reads values, since names are not in
    /// the bytes. Inserting a column in the middle would shift every later value.
    /// </summary>
    private static readonly SaleDocumentTable[] Entries =
    [
        // ---- goods receipt ----
        new(
            Table: DocumentTable.GoodsReceipt,
            Name: "goods_receipt",
            Class: ReplicationClass.A,
            KeyColumn: "uid",
            Columns:
            [
                "uid",
                "document_number",
                "series_uid",
                "business_number",
                "client_key",
                "supplier_uid",
                "order_uid",
                "branch_uid",
                "location_uid",
                "delivery_reference",
                "note",
                "total_e4",
                "no_bill_expected",
                "user_uid",
                "occurred_at_utc",
                "business_day",
                "received_at_utc",
                "sys_clock_utc",
                "time_confidence",
                "device_ordinal",
                // A Quick purchase's bill finds its receipt by this.
                "operation_uid",
            ],
            Remark: "The document root: a delivery that moved stock in (PUR-RCV-001). " +
                "operation_uid is last because migration 0453 appended it. " +
                "A receipt written inside a Quick purchase carries that bill's operation, which is " +
                "how the bill's document finds it.")
        {
            // The order may name a purchase order that this computer does not hold. It is listed
            // as a soft reference and not as a required one.
            SoftReferences =
            [
                new SoftReference("order_uid", "purchase_order", "uid"),
            ],
        },

        // ---- goods receipt line ----
        new(
            Table: DocumentTable.GoodsReceiptLine,
            Name: "goods_receipt_line",
            Class: ReplicationClass.A,
            KeyColumn: "uid",
            Columns:
            [
                "uid",
                "receipt_uid",
                "line_no",
                "product_uid",
                // Which order line the receipt satisfies, when it came against a purchase order.
                "order_line_uid",
                "batch_uid",
                "quantity_e6",
                "unit_cost_e4",
                "line_total_e4",
                "expires_on",
                "batch_no",
                "unit_code",
                "unit_factor",
                "unit_quantity_e6",
            ],
            Remark: "Child, REFERENCES goods_receipt(uid): what arrived and at what cost -- the " +
                "cost basis every later sale of that stock is valued from.")
        {
            SoftReferences =
            [
                new SoftReference("order_line_uid", "purchase_order_line", "uid"),
            ],
        },
    ];

    static GoodsReceiptDocumentTables()
    {
        // All is assigned before Validate, so if validation throws, the type initializer fails and
        // every later use of the class throws.
        All = Array.AsReadOnly(Entries);
        DocumentTableRegistration.Validate("GoodsReceipt", Entries);
    }
}
