/*
 * Lists, in the order the sending device inserted them, the four tables a device register document
 * carries: serial_event as the root, serial, serial_code and goods_receipt_line_unit. Each entry
 * names its table, replication class, key column and fixed column order, with a note on how a
 * receiver treats its rows. goods_receipt_line_unit also sets AlsoKeyedBy to serial_uid, so it is
 * identified by both line_uid and serial_uid. All hands out the whole list read-only in send
 * order, and Of finds one entry by its DocumentTable value. The static constructor validates the
 * array under the name "DeviceRegister" before any caller can read it.
 */
using System.Collections.ObjectModel;

using TalroVia.Core.Editions;

namespace TalroVia.Application.Sync;

/// <summary>
/// Where a device and its non-stock event ride the register operation's document -- both
/// the send side (<see cref="DeviceRegisterDocumentSource"/>) and the receive side
/// (<see cref="DeviceRegisterDocumentReader"/>) take their columns from here, so a change
/// cannot be made on one side only (DocumentTableContractTests).
/// </summary>
[EditionFeature(Feature.MultiDeviceSync)]
public static class DeviceRegisterDocumentTables
{
    // A list in the order the sending device's ledger inserted them, because
    // DocumentWire.Write refuses to guess that order (DocumentTableContractTests).
    private static readonly SaleDocumentTable[] Entries =
    [
        new SaleDocumentTable(
            DocumentTable.SerialEvent,
            "serial_event",
            ReplicationClass.A,
            "uid",
            [
                "uid",
                "serial_uid",
                "kind",
                "at_utc",
                "business_day",
                "actor",
                "note",
                "facts_json",
                "document_uid",
                "operation_uid"
            ],
            "A device's non-stock event, append-only (trg_serial_event_no_update). The " +
                "root of a DeviceUpdate; inside any other document it is read by " +
                "document_uid. operation_uid is last because migration 0481 appended it. " +
                "Never the unit's cost (INV-VAL-008): facts_json holds only what a person " +
                "who may not hold product.view_cost can read."),
        new SaleDocumentTable(
            DocumentTable.Serial,
            "serial",
            ReplicationClass.A,
            "uid",
            [
                "uid",
                "product_uid",
                "serial_no",
                "state",
                "location_uid",
                "sold_sale_line_uid",
                "received_cost_e4",
                "supplier_uid",
                "receipt_uid",
                "created_at_utc",
                "selling_price_e4",
                "battery_health_percent",
                "battery_cycle_count",
                "condition_note",
                "cost_e4",
                "cost_carried_over",
                "condition",
                "min_price_e4",
                "facts_json"
            ],
            "A device as the carrying document left it. A unit this computer does not hold " +
                "is inserted; one it holds is brought to the carried state only when the " +
                "carrying document is the latest event this computer knows for that unit " +
                "(DeviceRegisterEffects.Apply), so arrival order cannot undo a later " +
                "change. The carrying cost (cost_e4) travels with the unit and is never " +
                "recomputed by a receiver (ADR-0162)."),
        new SaleDocumentTable(
            DocumentTable.SerialCode,
            "serial_code",
            ReplicationClass.A,
            "code",
            [
                "serial_uid",
                "code",
                "kind",
                "position"
            ],
            "One code of a device (serial number, IMEI, MAC address), inserted with its " +
                "unit and never updated. Keyed by the code because ux_serial_code makes a " +
                "code belong to one device for ever (ADR-0163 D1)."),
        new SaleDocumentTable(
            DocumentTable.GoodsReceiptLineUnit,
            "goods_receipt_line_unit",
            ReplicationClass.A,
            "line_uid",
            [
                "line_uid",
                "serial_uid",
                "unit_facts_json"
            ],
            "The link from one receipt line to a device it brought in, with the facts as " +
                "they were when it came in (X-INT-02). Append-only " +
                "(trg_goods_receipt_line_unit_no_update). Unique by the line AND the " +
                "device.")
        {
            AlsoKeyedBy = ["serial_uid"]
        }
    ];

    /// <summary>
    /// The wrapper reads Entries directly without reordering, so its order is the send order above,
    /// starting with serial_event at index 0. Callers cannot add to it, remove from it or replace
    /// its entries.
    /// </summary>
    public static IReadOnlyList<SaleDocumentTable> All { get; } = new ReadOnlyCollection<SaleDocumentTable>(Entries);

    /// <summary>
    /// Walks Entries in send order and returns the first entry whose Table matches. For example,
    /// DocumentTable.SerialCode yields the third entry, keyed by "code" with columns serial_uid,
    /// code, kind, position. Enumerable.First throws InvalidOperationException for a table this
    /// document does not list, such as DocumentTable.FinancialLedger. Callers must pass only the
    /// four tables declared here.
    /// </summary>
    public static SaleDocumentTable Of(DocumentTable table)
        => Entries.First(entry => entry.Table == table);

    /// <summary>
    /// Runs once per process, before All or Of can return anything. If Validate throws, every later
    /// access to this class raises TypeInitializationException, so a mis-described column list
    /// cannot reach the send or the receive side.
    /// </summary>
    static DeviceRegisterDocumentTables() => DocumentTableRegistration.Validate("DeviceRegister", Entries);
}
