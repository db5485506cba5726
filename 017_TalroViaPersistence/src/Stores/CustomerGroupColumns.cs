using TalroVia.Core.Identity;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

using TalroVia.Domain.Sales;

/// <summary>
/// A customer's group assignment as the coordinate plus two snapshot columns recorded on the sales
/// that snapshot it, so the three customer stores bind and read it in one way.
///
/// The NULL pair is the default group, the schema's own rule for a sale: "NULL means today's standard
/// rate", which the empty name and zero percentage describe too, so the migration that adds the columns
/// backfills nothing and bumps nothing.
/// </summary>
internal static class CustomerGroupColumns
{
    /// <summary>
    /// Binds four consecutive parameters from firstIndex: customer uid, group uid, group name,
    /// scaled percentage.
    /// </summary>
    internal static void Bind(sqlite3_stmt statement, int firstIndex, Guid customerUid,
        CustomerGroupDiscount group)
    {
        // An empty customer uid binds NULL and forces the group to None, so a group is never
        // stored without a customer.
        if (customerUid == Guid.Empty)
        {
            // A customer's own column is NOT NULL, so there is nothing to assign it, and the free text
            // the projection used to admit here is the shape that produced an unrunnable list.
            sqlite3_bind_null(statement, firstIndex);
            group = CustomerGroupDiscount.None;
        }
        else
        {
            BindUid(statement, firstIndex, customerUid);
        }

        // The default group binds NULL uid, empty name and zero percentage, matching what Read
        // maps back to None.
        if (group.IsNone)
        {
            sqlite3_bind_null(statement, firstIndex + 1);
            sqlite3_bind_text(statement, firstIndex + 2, string.Empty);
            sqlite3_bind_int64(statement, firstIndex + 3, 0);
            return;
        }

        BindUid(statement, firstIndex + 1, group.GroupUid);
        sqlite3_bind_text(statement, firstIndex + 2, group.GroupName);
        sqlite3_bind_int64(statement, firstIndex + 3, group.ScaledPercentage);
    }

    /// <summary>
    /// Reads the four columns Bind wrote. A NULL customer yields Guid.Empty, and the group is then
    /// ignored even if its column holds a value.
    /// </summary>
    internal static (Guid CustomerUid, CustomerGroupDiscount Group) Read(sqlite3_stmt statement, int firstColumn)
    {
        var customerUid = OptionalUid(statement, firstColumn) ?? Guid.Empty;
        var groupUid = customerUid == Guid.Empty ? null : OptionalUid(statement, firstColumn + 1);

        // A NULL group uid reads as None regardless of the stored name and percentage.
        if (groupUid is null)
            return (customerUid, CustomerGroupDiscount.None);

        return (customerUid, CustomerGroupDiscount.Of(
            groupUid.Value,
            sqlite3_column_text(statement, firstColumn + 2).utf8_to_string() ?? string.Empty,
            sqlite3_column_int64(statement, firstColumn + 3)));
    }

    private static void BindUid(sqlite3_stmt statement, int index, Guid uid)
    {
        var bytes = new byte[16];
        Uuid7Storage.WriteBytes(uid, bytes);
        sqlite3_bind_blob(statement, index, bytes);
    }

    private static Guid? OptionalUid(sqlite3_stmt statement, int index) =>
        sqlite3_column_type(statement, index) == SQLITE_NULL
            ? null
            : Uuid7Storage.FromBytes(sqlite3_column_blob(statement, index));
}
