using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;
using System;

/// <remarks>
/// The one definition of "this pack already witnesses something", shared by
/// IsPackUsed (renaming) and IsUnitCodeUsed (unit deletion) so the two answers
/// can never drift apart. The origin unit pseudo-pack counts exactly like a
/// real pack would: it is what lets SaleLineStore show code 0, and what blocks
/// rebasing the product under an existing sale.
/// </remarks>
internal static class PackUsage
{
    /// <summary>
    /// SQL text only: for EXPLAIN QUERY PLAN verification by the caller; normal
    /// callers use IsUsedOn.
    /// </summary>
    internal const string UsedSql =
        "SELECT EXISTS (SELECT 1 FROM sale_line WHERE product_uid = ?1 AND unit_name = ?2 AND unit_factor = ?3)"
        + "\n    OR EXISTS (SELECT 1 FROM return_line WHERE product_uid = ?1 AND unit_name = ?2 AND unit_factor = ?3)"
        + "\n    OR EXISTS (SELECT 1 FROM cart_state_line WHERE product_uid = ?1 AND unit_code = ?2 AND unit_factor_to_base = ?3)"
        + "\n    OR EXISTS (SELECT 1 FROM held_order_line WHERE product_uid = ?1 AND unit_code = ?2 AND unit_factor_to_base = ?3)"
        + "\n    OR EXISTS (SELECT 1 FROM goods_receipt_line WHERE product_uid = ?1 AND unit_code = ?2 AND unit_factor = ?3)"
        + "\n    OR EXISTS (SELECT 1 FROM purchase_order_line WHERE product_uid = ?1 AND unit_code = ?2 AND unit_factor = ?3)"
        + "\n    OR EXISTS (SELECT 1 FROM purchase_bill_line WHERE product_uid = ?1 AND unit_code = ?2 AND unit_factor = ?3);";

    /// <summary>
    /// True when any detail row of any of the seven line tables witnesses a pack
    /// with this (unitCode, rootFactor) for this product.
    /// </summary>
    internal static bool IsUsedOn(DatastoreConnection connection, Guid productUid, string unitCode, long rootFactor)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(unitCode);

        sqlite3_stmt select = SqliteCall.PrepareForRead(connection.Handle, UsedSql);

        try
        {
            // The product uid is bound through SecurityRowStamp.BindUid, so it must match however
            // the line tables store product_uid.
            SecurityRowStamp.BindUid(select, 1, productUid);
            raw.sqlite3_bind_text(select, 2, unitCode);
            raw.sqlite3_bind_int64(select, 3, rootFactor);

            // EXISTS always yields a row holding 0 or 1; the comparison with 1 also makes a
            // missing row read as false.
            return SqliteCall.Step(select, connection.Handle)
                && raw.sqlite3_column_int(select, 0) == 1;
        }
        finally
        {
            raw.sqlite3_finalize(select);
        }
    }
}
