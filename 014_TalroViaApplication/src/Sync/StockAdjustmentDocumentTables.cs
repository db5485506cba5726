using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Sync;

/// <summary>
/// The stock-adjustment subsystem's own declaration -- the document, its lot
/// catalogue and its line.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Lot"/> is named separately so a reading that needs the lot catalogue finds it by name
/// rather than by searching the whole list.
/// </para>
/// </remarks>
[EditionFeature(Feature.MultiTerminal)]
public static class StockAdjustmentDocumentTables
{
    /// <summary>All of this subsystem's tables, in the order the passes apply them.</summary>
    public static IReadOnlyList<SaleDocumentTable> All { get; }

    /// <summary>
    /// The lot catalogue entry.
    /// </summary>
    public static SaleDocumentTable Lot { get; }

    /// <summary>
    /// The order is document, then lot, then line. The lot must be known before the lines that name
    /// it are applied.
    /// </summary>
    private static readonly SaleDocumentTable[] Entries =
    [
        new(
            Table: DocumentTable.AdjustmentDocument,
            Name: "adjustment_document",
            Class: ReplicationClass.A,
            KeyColumn: "uid",
            Columns:
            [
                "uid",
                "document_number",
                "series_uid",
                "business_number",
                "branch_uid",
                "location_uid",
                "reason",
                "note",
                "user_uid",
                "approver_uid",
                "reverses_uid",
                // The instant the act happened, its business day, and the three fields the stock
                // ledger already carries.
                "occurred_at_utc",
                "business_day",
                "sys_clock_utc",
                "time_confidence",
                "device_ordinal",
                // The document's own identity.
                "client_key",
                "operation_uid",
            ],
            Remark: "The document root. A void is a row of this table naming the adjustment it " +
                "reverses in reverses_uid (X-INT-01). operation_uid is last because migration 0453 " +
                "appended it."),

        new(
            Table: DocumentTable.Batch,
            Name: "batch",
            Class: ReplicationClass.A,
            KeyColumn: "uid",
            Columns:
            [
                "uid",
                "product_uid",
                "batch_no",
                "manufactured_on",
                "expires_on",
                "received_cost_e4",
                "mrp_e4",
                "supplier_uid",
                "receipt_uid",
                "state",
                "created_at_utc",
            ],
            Remark: "A lot the document's lines name, placed before them so the lot is known " +
                "when its movements arrive (CAT-VAR-028). Inserted when this computer does not hold the " +
                "uid; never updated by a document."),

        new(
            Table: DocumentTable.AdjustmentLine,
            Name: "adjustment_line",
            Class: ReplicationClass.A,
            KeyColumn: "uid",
            Columns:
            [
                "uid",
                "document_uid",
                "line_no",
                "product_uid",
                "batch_uid",
                "serial_uid",
                "quantity_delta_e6",
                "unit_cost_e4",
            ],
            Remark: "Child, REFERENCES adjustment_document(uid): what was adjusted and by how " +
                "much -- quantity_delta_e6 is signed."),
    ];

    static StockAdjustmentDocumentTables()
    {
        All = Array.AsReadOnly(Entries);
        // Single throws unless exactly one Batch entry exists, so removing or duplicating the lot
        // entry fails when the type is first used.
        Lot = Entries.Single(entry => entry.Table == DocumentTable.Batch);
        DocumentTableRegistration.Validate("StockAdjustment", Entries);
    }
}
