using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Procurement;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Procurement;

/// <summary>
/// The facts <see cref="RoutedGoodsReceipts"/> reads to route a receipt: an
/// order's supplier, lifecycle status, lines and the amount already received
/// against each line.
/// </summary>
internal sealed record OrderSnapshot(
    Guid OrderUid,
    Guid SupplierUid,
    PurchaseOrderStatus Status,
    IReadOnlyList<OrderLineSnapshot> Lines)
{
    /// <summary>Reads an order header plus its received rollups, or null.</summary>
    internal static OrderSnapshot? Read(DatastoreConnection connection, Guid orderUid)
    {
        // Received quantity per line: the sum over its receipt lines whose
        // receipt has not been voided, as one correlated subquery per line.
        const string validReceiptsFor =
            """
            (SELECT COALESCE(SUM(gl.quantity_e6), 0)
               FROM goods_receipt_line gl
              WHERE gl.order_line_uid = l.uid
                AND NOT EXISTS (SELECT 1 FROM goods_receipt_void v WHERE v.receipt_uid = gl.receipt_uid))
            """;

        // Stays null only when no order row exists. A NULL supplier column reads as Guid.Empty
        // rather than failing.
        ValueTuple<Guid, PurchaseOrderStatus>? header = null;
        SqlitePurchaseOrderReads.Read(
            connection,
            "SELECT supplier_uid, status FROM purchase_order WHERE uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, orderUid),
            row => header = (ProcurementRead.OptionalUid(row, 0) ?? Guid.Empty,
                             (PurchaseOrderStatus)SQLitePCL.raw.sqlite3_column_int(row, 1)));

        if (!header.HasValue)
            return null;

        List<OrderLineSnapshot> lines = [];
        // Lines come back in line_no order. A line with no receipts, or only voided ones, gets a
        // received quantity of 0 through the COALESCE.
        SqlitePurchaseOrderReads.Read(
            connection,
            FormattableString.Invariant(
                $"""
                SELECT l.uid, l.product_uid, l.quantity_e6, {validReceiptsFor}
                FROM purchase_order_line l
                WHERE l.order_uid = ?1
                ORDER BY l.line_no;
                """),
            statement => SecurityRowStamp.BindUid(statement, 1, orderUid),
            row => lines.Add(new OrderLineSnapshot(
                LineUid: ProcurementRead.Uid(row, 0),
                ProductUid: ProcurementRead.Uid(row, 1),
                OrderedE6: SQLitePCL.raw.sqlite3_column_int64(row, 2),
                ReceivedE6: SQLitePCL.raw.sqlite3_column_int64(row, 3))));

        // An order without lines still yields a snapshot, with an empty Lines list.
        return new OrderSnapshot(orderUid, header.Value.Item1, header.Value.Item2, lines);
    }
}

/// <summary>An order line's ordered quantity and what receipts already delivered.</summary>
internal readonly record struct OrderLineSnapshot(Guid LineUid, Guid ProductUid, long OrderedE6, long ReceivedE6);

/// <summary>
/// The facts <see cref="RoutedGoodsReceipts"/> reads to route a void: a
/// receipt's supplier, parked order, total, live bill number and whether it is
/// already voided.
/// </summary>
internal sealed record ReceiptFacts(
    Guid ReceiptUid,
    string DocumentNumber,
    Guid SupplierUid,
    Guid? OrderUid,
    Money Total,
    bool IsVoided,
    string BillNumber)
{
    /// <summary>Reads a receipt header plus its void state and live bill number, or null.</summary>
    internal static ReceiptFacts? Read(DatastoreConnection connection, Guid receiptUid,
        IGoodsReceiptBillLinks bills, Currency currency)
    {
        // Remains null when no receipt row matches the uid.
        ReceiptFacts? found = null;
        SqlitePurchaseOrderReads.Read(
            connection,
            FormattableString.Invariant(
                $"""
                SELECT r.uid, r.document_number, r.supplier_uid, r.order_uid, r.total_e4,
                       EXISTS (SELECT 1 FROM goods_receipt_void v WHERE v.receipt_uid = r.uid),
                       {bills.LiveBillNumberSql("r.uid")}
                FROM goods_receipt r
                WHERE r.uid = ?1;
                """),
            statement => SecurityRowStamp.BindUid(statement, 1, receiptUid),
            row => found = new ReceiptFacts(
                ReceiptUid: ProcurementRead.Uid(row, 0),
                DocumentNumber: ProcurementRead.Text(row, 1),
                SupplierUid: ProcurementRead.Uid(row, 2),
                OrderUid: ProcurementRead.OptionalUid(row, 3),
                Total: Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(row, 4), currency),
                IsVoided: SQLitePCL.raw.sqlite3_column_int(row, 5) != 0,
                BillNumber: ProcurementRead.Text(row, 6)));

        // IsVoided is true as soon as any void row exists for the receipt.
        return found;
    }
}

internal static class PackedLineGuard
{
    /// <summary>
    /// What a saved packed line needs from a product a read has in hand:
    /// whether it is consistent, and whether its unit resolves to an active
    /// bought pack of this product with the same root factor.
    /// </summary>
    internal static PackedLineFinding Check(DatastoreWriter writer, Guid productUid,
        Application.Inventory.StockedProduct product,
        string unitCode, long factor, decimal? count, Quantity quantity)
    {
        // Every fault other than Fine collapses to Inconsistent, and the pack table is not read at
        // all in that case.
        switch (Domain.Procurement.PackedLines.Check(unitCode, factor, count, quantity))
        {
            case Domain.Procurement.PackFault.None:
                break;
            default:
                return PackedLineFinding.Inconsistent;
        }

        // A line in the product's own unit needs no pack row, so it passes once it is consistent.
        if (Domain.Procurement.PackedLines.IsOwnUnit(unitCode))
            return PackedLineFinding.Fine;

        // Unarchived bought packs only.
        var rows = writer.Read(connection =>
        {
            List<long> found = [];
            SqlitePurchaseOrderReads.Read(
                connection,
                """
                SELECT factor
                FROM product_pack
                WHERE product_uid = ?1 AND unit_code = ?2 AND is_bought = 1 AND is_archived = 0;
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, productUid);
                    SQLitePCL.raw.sqlite3_bind_text(statement, 2, unitCode);
                },
                row => found.Add(SQLitePCL.raw.sqlite3_column_int64(row, 0)));
            return found;
        });

        // Root factors are measured against the product unit when one is set, otherwise against
        // the base unit. The line's factor must equal that root factor exactly.
        var rooted = product.ProductUnit ?? product.BaseUnit;
        foreach (var held in rows)
        {
            // Any one matching row is enough, so duplicate pack rows do no harm. A unit whose root
            // factor cannot be resolved against the rooted unit is skipped rather than failing.
            if (PackLevel.TryGetRootFactor(held, rooted, out var defined) && defined == factor)
                return PackedLineFinding.Fine;
        }

        // Reached when no unarchived bought pack has this unit code, or none of them resolves to
        // the line's factor.
        return PackedLineFinding.NotAvailable;
    }
}

/// <summary>
/// The packed-line columns a purchase insert writes, their read-back, and the
/// WrittenPack a saved packed line carries back.
/// </summary>
/// <remarks>
/// For a line in the product's own unit the unit code and count go out as
/// NULL and the factor as 1.
/// </remarks>
internal static class PackedLineColumns
{
    internal static void Bind(SQLitePCL.sqlite3_stmt statement, int first, string unitCode, long factor,
        decimal? count)
    {
        // The own-unit form writes the unit code as NULL, the factor as 1 and the count as NULL,
        // whatever factor and count were passed in.
        if (Domain.Procurement.PackedLines.IsOwnUnit(unitCode))
        {
            SQLitePCL.raw.sqlite3_bind_null(statement, first);
            SQLitePCL.raw.sqlite3_bind_int64(statement, first + 1, 1);
            SQLitePCL.raw.sqlite3_bind_null(statement, first + 2);
            return;
        }

        // The unit code is stored trimmed.
        SQLitePCL.raw.sqlite3_bind_text(statement, first, unitCode.Trim());
        SQLitePCL.raw.sqlite3_bind_int64(statement, first + 1, factor);
        var counted = Domain.Procurement.PackedLines.CountE6(count);
        // A count that CountE6 cannot express as a scaled value is written as NULL.
        if (counted is { } e6)
            SQLitePCL.raw.sqlite3_bind_int64(statement, first + 2, e6);
        else
            SQLitePCL.raw.sqlite3_bind_null(statement, first + 2);
    }

    /// <summary>
    /// What a saved purchase line holds: None for a line in the product's own
    /// unit (carrying that unit when it is a kilogram or a dozen, so the line reads in it) or
    /// without a count, otherwise its pack unit, factor and count.
    /// </summary>
    internal static Application.Procurement.WrittenPack Written(string unitCode, long factor, decimal? count,
        Application.Inventory.StockedProduct? product)
    {
        if (Domain.Procurement.PackedLines.IsOwnUnit(unitCode))
            return Application.Procurement.WrittenPack.None with { OwnUnit = product?.ProductUnit is { FactorToBase: > 1 } own ? own : null };
        // A pack unit with no count also carries back None, so the count is what makes a
        // WrittenPack.
        if (count is null)
            return Application.Procurement.WrittenPack.None;

        // The product unit is null when no product was supplied.
        return new Application.Procurement.WrittenPack(unitCode, factor, count, product?.ProductUnit);
    }

    /// <summary>
    /// A NULL column maps to null, which keeps an own-unit line apart from a stored text value.
    /// </summary>
    internal static string? Code(SQLitePCL.sqlite3_stmt statement, int index)
        => SQLitePCL.raw.sqlite3_column_type(statement, index) == SQLitePCL.raw.SQLITE_NULL
            ? null : SQLitePCL.raw.sqlite3_column_text(statement, index).utf8_to_string();

    /// <summary>
    /// A NULL factor column reads as 0 through sqlite3_column_int64, not as 1.
    /// </summary>
    internal static long Factor(SQLitePCL.sqlite3_stmt statement, int index)
        => SQLitePCL.raw.sqlite3_column_int64(statement, index);

    /// <summary>
    /// A NULL count stays null instead of reading as zero.
    /// </summary>
    internal static decimal? Count(SQLitePCL.sqlite3_stmt statement, int index)
        => SQLitePCL.raw.sqlite3_column_type(statement, index) == SQLitePCL.raw.SQLITE_NULL
            ? null : Domain.Procurement.PackedLines.CountOf(SQLitePCL.raw.sqlite3_column_int64(statement, index));
}
