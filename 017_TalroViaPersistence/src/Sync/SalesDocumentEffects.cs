using System;
using System.Collections.Generic;
using System.Linq;

using TalroVia.Application.Sales;
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Sync;
using TalroVia.Domain.Sales;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// The side effects the generic document pipe owes each entity it carries, kept here so the pipe itself stays temporal rather than commercial.
///
/// A sale line that names a serial marks it sold; a void, a return and a return's void move it
/// back, each guarded in SQL so the order in which the documents arrive does not matter.
/// </summary>
[EditionFeature(Feature.MultiDevice)]
internal static class SalesDocumentEffects
{
    internal static bool Admits(DatastoreConnection connection, OplogEntityKind kind, IReadOnlyList<DocumentRow> rows)
    {
        // Own system row: admitted by the row shape alone, and never
        // two rows under one device UID, whatever the producer put.
        if (!DeviceRegisterEffects.Admits(connection, rows))
        {
            return false;
        }

        switch (kind)
        {
            case OplogEntityKind.Void:
                // Each query binds ?1 to the row's otherKey and ?2 to its ownKey. A different row
                // already pointing at the same target is a conflict, while the row itself, with
                // the same uid, is not.
                return NoConflict(connection, rows, DocumentTable.VoidRecord,
                    "uid", "sale_uid", "SELECT 1 FROM void_record WHERE sale_uid = ?1 AND uid <> ?2;");

            // A return is voided at most once, and a return that has been corrected cannot be
            // voided.
            case OplogEntityKind.ReturnVoid:
                // The second query has no second condition: "?2 = ?2" exists only to use the bound
                // second parameter. Any correction of the return refuses the void, whatever its
                // uid.
                return NoConflict(connection, rows, DocumentTable.ReturnVoid,
                    "uid", "return_uid", "SELECT 1 FROM return_void WHERE return_uid = ?1 AND uid <> ?2;")
                    && NoConflict(connection, rows, DocumentTable.ReturnVoid,
                    "uid", "return_uid", "SELECT 1 FROM return_correction WHERE replaces_return_uid = ?1 AND ?2 = ?2;");

            // A return, its correction and its exchange each address a UNIQUE backstop: a return
            // is corrected at most once, and a sale is exchanged at most once.
            case OplogEntityKind.Return:
                return NoConflict(connection, rows, DocumentTable.ReturnCorrection,
                    "replacement_return_uid", "replaces_return_uid",
                    "SELECT 1 FROM return_correction WHERE replaces_return_uid = ?1 AND replacement_return_uid <> ?2;")
                    && NoConflict(connection, rows, DocumentTable.ReturnCorrection,
                    "replacement_return_uid", "replaces_return_uid",
                    // And a voided return cannot be corrected: the pipe would otherwise
                    // file a conflict whose real face is a rule.
                    "SELECT 1 FROM return_void WHERE return_uid = ?1 AND ?2 = ?2;")
                    && NoConflict(connection, rows, DocumentTable.ExchangeLink,
                    "return_uid", "sale_uid",
                    "SELECT 1 FROM exchange_link WHERE sale_uid = ?1 AND return_uid <> ?2;");

            case OplogEntityKind.KhataDocument:
                return NoConflict(connection, rows, DocumentTable.KhataDocument,
                    "uid", "reverses_uid",
                    "SELECT 1 FROM khata_document WHERE reverses_uid = ?1 AND uid <> ?2;");

            case OplogEntityKind.CustomerRefund:
                return NoConflict(connection, rows, DocumentTable.CustomerRefund,
                    "uid", "reverses_uid",
                    "SELECT 1 FROM customer_refund WHERE reverses_uid = ?1 AND uid <> ?2;");

            case OplogEntityKind.ExpenseVoid:
                return NoConflict(connection, rows, DocumentTable.ExpenseVoid,
                    "uid", "expense_uid",
                    "SELECT 1 FROM expense_void WHERE expense_uid = ?1 AND uid <> ?2;");

            case OplogEntityKind.AccountTransfer:
                return NoConflict(connection, rows, DocumentTable.AccountTransfer,
                    "uid", "reverses_uid",
                    "SELECT 1 FROM account_transfer WHERE reverses_uid = ?1 AND uid <> ?2;");

            case OplogEntityKind.SupplierPayment:
                return NoConflict(connection, rows, DocumentTable.SupplierPayment,
                    "uid", "reverses_uid",
                    "SELECT 1 FROM supplier_payment WHERE reverses_uid = ?1 AND uid <> ?2;");

            case OplogEntityKind.PurchaseVoid:
                return NoConflict(connection, rows, DocumentTable.PurchaseBillVoid,
                    "uid", "bill_uid",
                    "SELECT 1 FROM purchase_bill_void WHERE bill_uid = ?1 AND uid <> ?2;");

            case OplogEntityKind.ReceiptVoid:
                return NoConflict(connection, rows, DocumentTable.GoodsReceiptVoid,
                    "uid", "receipt_uid",
                    "SELECT 1 FROM goods_receipt_void WHERE receipt_uid = ?1 AND uid <> ?2;");

            default:
                // Kinds that are not listed carry no uniqueness rule beyond the device register.
                return true;
        }
    }

    /// <summary>
    /// Records a document refused for a missing reference, once per reason, peer and root:
    /// asking again later is the same incident and is not recorded twice.
    /// </summary>
    internal static void Refused(
        DatastoreConnection connection,
        IIdGenerator? ids,
        long detectedAtUtc,
        int peerDeviceOrdinal,
        Guid rootUid)
    {
        if (ids == null)
        {
            // Without an id generator no incident can be created, so the refusal goes unlogged.
            return;
        }

        var log = new SqliteSyncIncidentLog(connection, ids);
        if (log.AlreadyRecorded(SyncIncidentReason.CoordinateWithoutDocument, peerDeviceOrdinal, rootUid))
        {
            return;
        }

        log.Record(new SyncIncident(
            SyncIncidentKind.MalformedRejected,
            SyncIncidentReason.CoordinateWithoutDocument,
            peerDeviceOrdinal,
            rootUid,
            detectedAtUtc));
    }

    /// <summary>
    /// Runs before a document writes: a purchase is handed to <see cref="TradeInSellerArrival"/>
    /// so a trade-in seller's arrival is handled ahead of the rows that depend on it.
    /// </summary>
    internal static void Prepare(
        DatastoreConnection connection,
        IIdGenerator ids,
        long detectedAtUtc,
        int peerDeviceOrdinal,
        OplogEntityKind kind,
        IReadOnlyList<DocumentRow> rows)
    {
        if (kind == OplogEntityKind.Purchase)
        {
            TradeInSellerArrival.Apply(connection, ids, detectedAtUtc, peerDeviceOrdinal, rows);
        }
    }

    /// <summary>
    /// The serial transitions a written document implies, followed by the device register's own.
    /// </summary>
    internal static void Apply(DatastoreConnection connection, OplogEntityKind kind, IReadOnlyList<DocumentRow> rows)
    {
        switch (kind)
        {
            case OplogEntityKind.Sale:
                foreach (var line in rows.Where(row => row.Table == DocumentTable.SaleLine))
                {
                    var serial = Blob(line, "serial_uid");
                    // Only lines that have a serial, a line uid and a sale uid, each exactly 16
                    // bytes, move a serial. Anything else is skipped without an error.
                    if (serial == null)
                    {
                        continue;
                    }

                    var lineUid = Blob(line, "uid");
                    if (lineUid == null)
                    {
                        continue;
                    }

                    var sale = Blob(line, "sale_uid");
                    if (sale != null)
                    {
                        Run(connection, SoldSerial, serial, lineUid, sale);
                    }
                }
                break;

            case OplogEntityKind.Void:
                foreach (var voided in rows.Where(row => row.Table == DocumentTable.VoidRecord))
                {
                    var sale = Blob(voided, "sale_uid");
                    if (sale != null)
                    {
                        Run(connection, VoidedSerial, sale);
                    }
                }
                break;

            case OplogEntityKind.ReturnVoid:
                foreach (var voided in rows.Where(row => row.Table == DocumentTable.ReturnVoid))
                {
                    var returnUid = Blob(voided, "return_uid");
                    if (returnUid != null)
                    {
                        Run(connection, ReturnVoidedSerial, returnUid);
                    }
                }
                break;

            case OplogEntityKind.Return:
                foreach (var line in rows.Where(row => row.Table == DocumentTable.ReturnLine))
                {
                    var saleLine = Blob(line, "sale_line_uid");
                    if (saleLine == null)
                    {
                        continue;
                    }

                    // Absent or non-integer fields read as 0, so restocked defaults to false and
                    // disposition defaults to the enum's zero value.
                    var restocked = Number(line, "restocked") == 1L;
                    var destination = Blob(line, "destination_location_uid");

                    // An all-zero destination names no location, so the serial keeps its own.
                    ExecuteReturned(
                        connection,
                        saleLine,
                        destination != null && !destination.All(part => part == 0) ? destination : null,
                        ReturnedUnitState.For(restocked, (ReturnDisposition)(int)Number(line, "disposition")),
                        Blob(line, "return_uid") ?? new byte[16]);
                }
                break;

            case OplogEntityKind.BatchEdit:
                BatchEditEffects.Apply(connection, rows);
                break;
        }

        // Runs for every kind, after the serial transitions.
        DeviceRegisterEffects.Apply(connection, rows);
    }

    private static bool NoConflict(
        DatastoreConnection connection,
        IReadOnlyList<DocumentRow> rows,
        DocumentTable table,
        string ownKey,
        string otherKey,
        string conflictSql)
    {
        foreach (var row in rows.Where(row => row.Table == table))
        {
            // Blob returns null unless the value is exactly 16 bytes, so a row with a missing or
            // wrong-sized key cannot raise a conflict.
            var other = Blob(row, otherKey);
            if (other == null)
            {
                continue;
            }

            var own = Blob(row, ownKey);
            if (own != null && Exists(connection, conflictSql, other, own))
            {
                return false;
            }
        }

        return true;
    }

    private static byte[]? Blob(DocumentRow row, string column)
    {
        var value = row.Field(column);

        // Only 16-byte blobs count as UIDs. Any other length reads as absent.
        return value is { Kind: DocumentValueKind.Blob } && value.Value.Bytes.Length == 16
            ? value.Value.Bytes.ToArray()
            : null;
    }

    private static long Number(DocumentRow row, string column)
    {
        var value = row.Field(column);

        // Absent or non-integer values read as 0.
        return value is { Kind: DocumentValueKind.Number } ? value.Value.Number : 0;
    }

    private static bool Exists(DatastoreConnection connection, string sql, params byte[][] blobs)
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle, sql);

        try
        {
            for (var at = 0; at < blobs.Length; at++)
            {
                SQLitePCL.raw.sqlite3_bind_blob(statement, at + 1, blobs[at]);
            }

            return SqliteCall.Step(statement, connection.Handle);
        }
        finally
        {
            SQLitePCL.raw.sqlite3_finalize(statement);
        }
    }

    private static void Run(DatastoreConnection connection, string sql, params byte[][] blobs)
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle, sql);

        try
        {
            for (var at = 0; at < blobs.Length; at++)
            {
                SQLitePCL.raw.sqlite3_bind_blob(statement, at + 1, blobs[at]);
            }

            // The result of Step is ignored. An UPDATE that matches no row is the expected outcome
            // when the guard is not met.
            SqliteCall.Step(statement, connection.Handle);
        }
        finally
        {
            SQLitePCL.raw.sqlite3_finalize(statement);
        }
    }

    private static void ExecuteReturned(
        DatastoreConnection connection,
        byte[] saleLine,
        byte[]? destination,
        TalroVia.Domain.Inventory.SerialState state,
        byte[] returnUid)
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle, ReturnedSerial);

        try
        {
            SQLitePCL.raw.sqlite3_bind_blob(statement, 1, saleLine);
            if (destination == null)
            {
                // A NULL destination makes coalesce keep the serial's current location_uid.
                SQLitePCL.raw.sqlite3_bind_null(statement, 2);
            }
            else
            {
                SQLitePCL.raw.sqlite3_bind_blob(statement, 2, destination);
            }
            SQLitePCL.raw.sqlite3_bind_int(statement, 3, (int)state);
            SQLitePCL.raw.sqlite3_bind_blob(statement, 4, returnUid);

            SqliteCall.Step(statement, connection.Handle);
        }
        finally
        {
            SQLitePCL.raw.sqlite3_finalize(statement);
        }
    }

    // The guarded transition to Sold. The WHERE restates whole-event
    // ordering in SQL against our own table rather than against the cache, so a serial whose
    // sale already has its void or return never becomes Sold behind either of them: stable
    // under any application order.
    private static readonly string SoldSerial = FormattableString.Invariant(
        $@"UPDATE serial
   SET state = {TalroVia.Domain.Inventory.SerialState.Sold:D}, sold_sale_line_uid = ?2
 WHERE uid = ?1 AND state = {TalroVia.Domain.Inventory.SerialState.InStock:D}
   AND NOT EXISTS (SELECT 1 FROM void_record WHERE sale_uid = ?3)
   AND NOT EXISTS (SELECT 1 FROM return_line WHERE sale_line_uid = ?2);");

    /// <summary>
    /// ?1 is the sale uid. Every serial still sold by any line of that sale returns to InStock.
    /// Serials the sale has already released are not touched.
    /// </summary>
    private static readonly string VoidedSerial = FormattableString.Invariant(
        $@"UPDATE serial
   SET state = {TalroVia.Domain.Inventory.SerialState.InStock:D}, sold_sale_line_uid = NULL
 WHERE state = {TalroVia.Domain.Inventory.SerialState.Sold:D}
   AND sold_sale_line_uid IN (SELECT uid FROM sale_line WHERE sale_uid = ?1);");

    // A return is exact or it is nothing. Only rows still sold by this sale line
    // move, so a re-applied return leaves every serial exactly as it is. The WHERE restates the
    // return-void ordering rule itself, against our own table rather than the cache: a return
    // whose void is already here never moves the serial.
    private static readonly string ReturnedSerial = FormattableString.Invariant(
        $@"UPDATE serial
   SET state = ?3, sold_sale_line_uid = NULL, location_uid = coalesce(?2, location_uid)
 WHERE sold_sale_line_uid = ?1 AND state = {TalroVia.Domain.Inventory.SerialState.Sold:D}
   AND NOT EXISTS (SELECT 1 FROM return_void WHERE return_uid = ?4);");

    // Compensating for a return, restoring exactly and only what it released.
    // The target is the return's own lines rather than any line still sold, so whichever of the
    // return and its void runs first, the serial ends sold again by the line the return named.
    // The WHERE excludes a serial that is sold by another line already, since a transition never
    // overwrites one that has happened.
    // The unit goes back to the place its sale took it from; the till's own return void runs the same update.
    internal static readonly string ReturnVoidedSerial = FormattableString.Invariant(
        $@"UPDATE serial
   SET state = {TalroVia.Domain.Inventory.SerialState.Sold:D},
       sold_sale_line_uid = (SELECT rl.sale_line_uid
                               FROM return_line rl JOIN sale_line sl ON sl.uid = rl.sale_line_uid
                              WHERE rl.return_uid = ?1 AND sl.serial_uid = serial.uid
                              LIMIT 1),
       location_uid = coalesce((SELECT m.location_uid
                                  FROM return_line rl JOIN sale_line sl ON sl.uid = rl.sale_line_uid
                                  JOIN stock_ledger m ON m.source_uid = sl.sale_uid AND m.serial_uid = sl.serial_uid
                                 WHERE rl.return_uid = ?1 AND sl.serial_uid = serial.uid AND m.reason = {TalroVia.Domain.Inventory.MovementReason.Sale:D}
                                 LIMIT 1), location_uid)
 WHERE uid IN (SELECT sl.serial_uid
                 FROM return_line rl JOIN sale_line sl ON sl.uid = rl.sale_line_uid
                WHERE rl.return_uid = ?1 AND sl.serial_uid IS NOT NULL)
   AND state IN ({TalroVia.Domain.Inventory.SerialState.InStock:D}, {TalroVia.Domain.Inventory.SerialState.ToCheck:D}, {TalroVia.Domain.Inventory.SerialState.InRepair:D})
   AND sold_sale_line_uid IS NULL;");
}
