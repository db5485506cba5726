using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Sync;

/// <summary>
/// The link table between a supplier's bill and the goods receipts it prices.
/// </summary>
/// <remarks>
/// <para>
/// A link names its bill and its receipt; a bill may hold several links, one per receipt it prices.
/// </para>
/// </remarks>
[EditionFeature(Feature.MultiTerminal)]
public static class PurchaseBillReceiptDocumentTables
{
    /// <summary>All of bill/receipt link's own tables, in the order the passes apply them.</summary>
    public static IReadOnlyList<SaleDocumentTable> All { get; }

    /// <summary>
    /// Only three columns. A link carries no data of its own beyond the two uids it joins.
    /// </summary>
    private static readonly SaleDocumentTable[] Entries =
    [
        new(
            Table: DocumentTable.PurchaseBillReceipt,
            Name: "purchase_bill_receipt",
            Class: ReplicationClass.A,
            KeyColumn: "uid",
            Columns: ["uid", "bill_uid", "receipt_uid"],
            Remark: "Which receipts a bill prices. Written after the bill and the receipt it " +
                "names; a bill raised against receipts written elsewhere names receipts that arrive in " +
                "their own documents.")
        {
            // The receipt must exist before a link naming it is applied. The link's keyDescription
            // notes that the receipt may arrive in its own document.
            RequiredReferences =
            [
                new SoftReference("receipt_uid", "goods_receipt", "uid"),
            ],
        },
    ];

    static PurchaseBillReceiptDocumentTables()
    {
        All = Array.AsReadOnly(Entries);
        DocumentTableRegistration.Validate("PurchaseBillReceipt", Entries);
    }
}
