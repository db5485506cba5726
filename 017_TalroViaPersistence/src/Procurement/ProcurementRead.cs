/*
 * Loads one purchase order's key facts with a single SQLite query and copies the row into an
 * OrderFacts record, so callers hold nothing tied to the prepared statement. ProcurementRead
 * supplies the column readers that query uses. Each reader maps SQL NULL to null or an empty
 * string. Read prepares, binds, steps once and finalizes the statement within one call.
 */
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;
namespace TalroVia.Persistence.Procurement;

/// <summary>The facts about one purchase order that the pipeline works from, read back as plain values after the
/// statement is gone.</summary>
internal sealed record OrderFacts(
    Guid OrderUid, string DocumentNumber, PurchaseOrderStatus Status,
    Guid SupplierUid, Money Total, Guid CreatedBy, Guid? ApprovedBy,
    int LiveReceipts, int UnpricedLines = 0)
{
    /// <summary>
    /// Returns null when no order has the given uid. The total is rebuilt in the currency the
    /// caller passes, because the query reads only the scaled amount.
    /// </summary>
    internal static OrderFacts? Read(DatastoreConnection connection, Guid orderUid, TalroVia.Core.Monetary.Currency currency)
    {
        // The first subquery counts the order's receipts that have no row in goods_receipt_void,
        // so voided receipts drop out. The second counts lines flagged cost_unknown. Column
        // positions 0 to 8 must stay in step with the indexes read below.
        sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, @"SELECT o.uid, o.document_number, o.status, o.supplier_uid, o.total_e4, o.created_by, o.approved_by,
       (SELECT count(*) FROM goods_receipt r
         WHERE r.order_uid = o.uid
           AND NOT EXISTS (SELECT 1 FROM goods_receipt_void v WHERE v.receipt_uid = r.uid)),
       (SELECT count(*) FROM purchase_order_line pl WHERE pl.order_uid = o.uid AND pl.cost_unknown = 1)
FROM purchase_order o
WHERE o.uid = ?1;");
        try
        {
            SecurityRowStamp.BindUid(statement, 1, orderUid);
            // A missing supplier becomes Guid.Empty, while a missing approver stays null.
            return SqliteCall.Step(statement, connection.Handle)
                ? new OrderFacts(
                    ProcurementRead.Uid(statement, 0),
                    ProcurementRead.Text(statement, 1),
                    (PurchaseOrderStatus)raw.sqlite3_column_int(statement, 2),
                    ProcurementRead.OptionalUid(statement, 3) ?? Guid.Empty,
                    Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 4), currency),
                    ProcurementRead.Uid(statement, 5),
                    ProcurementRead.OptionalUid(statement, 6),
                    raw.sqlite3_column_int(statement, 7),
                    raw.sqlite3_column_int(statement, 8))
                : null;
        }
        finally { raw.sqlite3_finalize(statement); }
    }
}

internal static class ProcurementRead
{
    internal static Guid Uid(sqlite3_stmt statement, int index)
        => Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, index));

    internal static Guid? OptionalUid(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL ? null : Uid(statement, index);

    internal static string Text(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL ? "" : raw.sqlite3_column_text(statement, index).utf8_to_string();

    internal static long? OptionalInteger(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL ? null : raw.sqlite3_column_int64(statement, index);

    /// <summary>
    /// The stored integer is taken as a DateOnly day number, so writers must store that same count.
    /// </summary>
    internal static DateOnly? OptionalDay(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL
            ? null
            : DateOnly.FromDayNumber((int)raw.sqlite3_column_int64(statement, index));
}
