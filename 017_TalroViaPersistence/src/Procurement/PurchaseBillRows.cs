/*
 * Builds the rows a supplier bill is saved as, each a FinalisationRow that pairs SQL text with a
 * callback binding its numbered parameters. A writer runs these rows in its own transaction. Bill,
 * Link, Line and Payable only describe rows and touch no connection. Complete is the one member
 * that writes directly, on the connection it is given. Uids are bound through
 * SecurityRowStamp.BindUid, nullable uids through CatalogRead.BindNullableUid, and money as each
 * Money's ScaledUnits. Complete appends the oplog entry before the upstream outbox item, because
 * that item carries the entry's coordinate.
 */
using SQLitePCL;
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Sync;
using TalroVia.Domain.Customers;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Procurement;

/// <summary>
/// The rows a supplier bill is written as, for a writer running them inside its own transaction: the
/// <c>purchase_bill</c>, its lines, its links to the receipts it bills, the payable on the supplier's account,
/// and the bill's oplog entry with its operation completed.
/// </summary>
internal static class PurchaseBillRows
{
    /// <summary>
    /// Binds all 28 parameters in column order. The header supplies identity, amounts and the
    /// received, due and bill dates. The instant supplies when the bill happened and how sure that
    /// time is, and the caller supplies branch and device. Optional text columns are stored as an
    /// empty string rather than NULL; the client key is the one column left NULL when absent.
    /// </summary>
    internal static FinalisationRow Bill(BillHeader header, StockMovementInstant instant, Guid branchUid, int deviceOrdinal) => new(
        """
        INSERT INTO purchase_bill (
          uid, document_number, series_uid, business_number, supplier_bill_number, supplier_uid, branch_uid, location_uid,
          delivery_reference, subtotal_e4, discount_e4, charges_e4, tax_e4, total_e4, amount_paid_e4, note, user_uid,
          occurred_at_utc, business_day, received_at_utc, sys_clock_utc, time_confidence, device_ordinal, due_at_utc,
          operation_uid, stock_moved_by, bill_day, client_key)
        VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18, ?19, ?20, ?21, ?22, ?23, ?24,
          ?25, ?26, ?27, ?28);
        """,
        statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, header.Uid);
            raw.sqlite3_bind_text(statement, 2, header.DocumentNumber);
            SecurityRowStamp.BindUid(statement, 3, header.SeriesUid);
            raw.sqlite3_bind_int64(statement, 4, header.BusinessNumber);
            raw.sqlite3_bind_text(statement, 5, header.SupplierBillNumber ?? string.Empty);
            SecurityRowStamp.BindUid(statement, 6, header.SupplierUid);
            SecurityRowStamp.BindUid(statement, 7, branchUid);
            SecurityRowStamp.BindUid(statement, 8, header.LocationUid);
            raw.sqlite3_bind_text(statement, 9, header.DeliveryReference ?? string.Empty);
            // Each amount goes into its _e4 column as the Money's ScaledUnits, so no decimal ever
            // reaches the row.
            raw.sqlite3_bind_int64(statement, 10, header.Totals.Subtotal.ScaledUnits);
            raw.sqlite3_bind_int64(statement, 11, header.Totals.Discount.ScaledUnits);
            raw.sqlite3_bind_int64(statement, 12, header.Totals.Charges.ScaledUnits);
            raw.sqlite3_bind_int64(statement, 13, header.Totals.Tax.ScaledUnits);
            raw.sqlite3_bind_int64(statement, 14, header.Totals.Total.ScaledUnits);
            raw.sqlite3_bind_int64(statement, 15, header.PaidE4.ScaledUnits);
            raw.sqlite3_bind_text(statement, 16, header.Note ?? string.Empty);
            SecurityRowStamp.BindUid(statement, 17, header.UserUid);
            // The bill's own times are kept in seconds, as the bill reads take them.
            raw.sqlite3_bind_int64(statement, 18, instant.OccurredAtUtc.ToUnixTimeSeconds());
            // The business day comes from the instant. The separate bill day bound at ?27 comes
            // from the header, so the two can differ.
            raw.sqlite3_bind_int(statement, 19, instant.BusinessDay.DayNumber);
            raw.sqlite3_bind_int64(statement, 20, header.ReceivedAtUtc.ToUnixTimeSeconds());
            // Unlike the second-precision times around it, the system clock reading is stored in
            // microseconds through SecurityRowStamp.ToMicroseconds.
            raw.sqlite3_bind_int64(statement, 21, SecurityRowStamp.ToMicroseconds(instant.Timestamps.SystemClockUtc));
            // Time confidence and, below, the stock source are stored as their enum integer
            // values, so reordering those enums would change what stored rows mean.
            raw.sqlite3_bind_int(statement, 22, (int)instant.Timestamps.Confidence);
            raw.sqlite3_bind_int(statement, 23, deviceOrdinal);
            // DueAtUtc is bound as the long it already is, with no conversion here, unlike the
            // DateTimeOffset times above.
            raw.sqlite3_bind_int64(statement, 24, header.DueAtUtc);
            SecurityRowStamp.BindUid(statement, 25, header.OperationUid);
            raw.sqlite3_bind_int(statement, 26, (int)header.StockMovedBy);
            raw.sqlite3_bind_int(statement, 27, header.BillDate.DayNumber);
            // A client key counts only when present and not Guid.Empty; both kinds of absence
            // store NULL.
            if (header.ClientKey is { } key && key != Guid.Empty)
            {
                // Format "N" writes the key as 32 hex digits with no hyphens or braces.
                raw.sqlite3_bind_text(statement, 28, key.ToString("N"));
            }
            else
            {
                raw.sqlite3_bind_null(statement, 28);
            }
        });

    /// <summary>
    /// One row per receipt the bill covers, joining the bill to the goods receipt by uid; the
    /// caller supplies the link's own uid.
    /// </summary>
    internal static FinalisationRow Link(Guid linkUid, Guid billUid, Guid receiptUid) => new(
        "INSERT INTO purchase_bill_receipt (uid, bill_uid, receipt_uid) VALUES (?1, ?2, ?3);",
        statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, linkUid);
            SecurityRowStamp.BindUid(statement, 2, billUid);
            SecurityRowStamp.BindUid(statement, 3, receiptUid);
        });

    /// <summary>
    /// Quantity arrives already scaled (quantityE6) and money as Money. Batch, serial and receipt
    /// line may be null and then store NULL. serialUid defaults to null, so lines without a serial
    /// can omit it.
    /// </summary>
    internal static FinalisationRow Line(
        Guid uid, Guid billUid, int lineNo, Guid productUid, Guid? batchUid, long quantityE6, Money unitCostE4, Money discount,
        Money lineTotal, Guid? receiptLineUid, string? packUnitCode, long packFactor, decimal? packQuantity, Guid? serialUid = null) => new(
        """
        INSERT INTO purchase_bill_line (
          uid, bill_uid, line_no, product_uid, batch_uid, serial_uid, quantity_e6, unit_cost_e4, discount_e4, line_total_e4,
          receipt_line_uid, unit_code, unit_factor, unit_quantity_e6)
        VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14);
        """,
        statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, uid);
            SecurityRowStamp.BindUid(statement, 2, billUid);
            raw.sqlite3_bind_int(statement, 3, lineNo);
            SecurityRowStamp.BindUid(statement, 4, productUid);
            CatalogRead.BindNullableUid(statement, 5, batchUid);
            CatalogRead.BindNullableUid(statement, 6, serialUid);
            raw.sqlite3_bind_int64(statement, 7, quantityE6);
            raw.sqlite3_bind_int64(statement, 8, unitCostE4.ScaledUnits);
            raw.sqlite3_bind_int64(statement, 9, discount.ScaledUnits);
            raw.sqlite3_bind_int64(statement, 10, lineTotal.ScaledUnits);
            CatalogRead.BindNullableUid(statement, 11, receiptLineUid);
            // Fills the pack columns from ?12 onwards, which the statement names unit_code,
            // unit_factor and unit_quantity_e6. A missing pack unit code goes in as an empty
            // string.
            PackedLineColumns.Bind(statement, 12, packUnitCode ?? string.Empty, packFactor, packQuantity);
        });

    /// <summary>What the bill puts on the supplier's account: its whole total, owed to the supplier.</summary>
    internal static FinalisationRow Payable(
        Guid uid, Guid supplierUid, string documentNumber, Guid billUid, Money total, Guid actorUid, StockMovementInstant instant,
        Guid branchUid, int deviceOrdinal) => new(
        """
        INSERT INTO party_ledger (
          uid, party_kind, party_uid, entry_type, document_type, document_uid, document_number,
          description, debit_e4, credit_e4, branch_uid, user_uid, device_ordinal, occurred_at_utc,
          sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
        VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, 0, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17);
        """,
        statement =>
        {
            // The SQL fixes the debit at 0, so this entry credits the supplier with the bill
            // total. The void service later posts a debit of the bill total on a DebitNote entry.
            SecurityRowStamp.BindUid(statement, 1, uid);
            raw.sqlite3_bind_int(statement, 2, (int)PartyKind.Supplier);
            SecurityRowStamp.BindUid(statement, 3, supplierUid);
            // The entry type bound here is LedgerEntryType.CreditSale, and the document type is
            // the purchase bill.
            raw.sqlite3_bind_int(statement, 4, (int)LedgerEntryType.CreditSale);
            raw.sqlite3_bind_int(statement, 5, (int)NumberedDocumentType.PurchaseBill);
            SecurityRowStamp.BindUid(statement, 6, billUid);
            raw.sqlite3_bind_text(statement, 7, documentNumber);
            // The document number is bound twice, once as document_number and once as description.
            raw.sqlite3_bind_text(statement, 8, documentNumber);
            raw.sqlite3_bind_int64(statement, 9, total.ScaledUnits);
            SecurityRowStamp.BindUid(statement, 10, branchUid);
            SecurityRowStamp.BindUid(statement, 11, actorUid);
            // Fills the parameters from ?12 onwards, which the statement names device_ordinal
            // through time_confidence, from the device ordinal and the instant's timestamps.
            SaleDocumentRows.BindDeviceAndTime(statement, 12, deviceOrdinal, instant.Timestamps);
        });

    /// <summary>
    /// The bill's oplog entry and upstream item, written on the bill's own connection, and its operation
    /// marked complete with the bill.
    /// </summary>
    internal static void Complete(
        DatastoreConnection connection, OplogWriter oplog, IIdGenerator ids, Guid billUid, OpenOperation operation,
        StockMovementInstant instant, int deviceOrdinal)
    {
        // The entry is keyed by the operation's key and stamped with the bill's occurrence time.
        // It is appended first so its coordinate can go into the upstream item.
        var appended = oplog.Append(connection, OplogEntityKind.PurchaseBill, billUid, operation.Key, instant.OccurredAtUtc);
        // Queues the bill for LAN upstream sync under a fresh id. The last argument is the
        // occurrence time in microseconds, built from milliseconds, so 1,500 ms becomes 1,500,000
        // and the last three digits are always zero.
        new OutboxRepository(connection).Enqueue(
            ids.NewId(), OutboxKind.LanUpstream,
            LanUpstreamItem.Encode(new LanUpstreamItem(appended.Coordinate, OplogEntityKind.PurchaseBill, billUid)),
            deviceOrdinal, instant.OccurredAtUtc.ToUnixTimeMilliseconds() * 1000);
        // Marks the operation complete with the bill's uid as its result, on the same connection
        // as the oplog and outbox writes above.
        new SqliteOperationStore(connection).RecordResolution(operation.Complete(billUid, instant.OccurredAtUtc));
    }
}
