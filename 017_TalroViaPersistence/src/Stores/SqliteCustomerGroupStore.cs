/*
 * Maps CustomerGroup records to customer_group rows and back. Reads go through the
 * DatastoreWriter's Read callback, and writes are submitted to it and then waited on
 * synchronously. Add and Update bind the same group fields and the nullable credit limit. Only Add
 * takes a SecurityRowStamp value and fills the device and time columns. ReadGroup decodes rows in
 * the order of the shared Columns list.
 */
using System;
using System.Collections.Generic;
using TalroVia.Application.Customers;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Domain.Customers;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Stores;

// SqliteCustomerGroupStore keeps customer_group rows. A row is device- and time-stamped when it is
// added; an update rewrites the group's fields and leaves that stamp alone.
public sealed class SqliteCustomerGroupStore : ICustomerGroupStore
{
    /// <summary>
    /// ReadGroup reads these by position, so 0 is uid and 7 is credit_limit_e4; adding or moving a
    /// column here means changing the indices there too.
    /// </summary>
    private const string Columns =
        "uid, name, name_urdu, default_price_list_uid, is_archived, discount_pct_e4, colour, credit_limit_e4";

    private readonly DatastoreWriter writer;
    /// <summary>
    /// Built once from the constructor's clock, confidence source and device ordinal, and used only
    /// by Add.
    /// </summary>
    private readonly SecurityRowStamp stamp;

    public SqliteCustomerGroupStore(DatastoreWriter writer, IClock clock,
        Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    public CustomerGroup Find(Guid uid) => writer.Read(connection => CatalogRead.One(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM customer_group WHERE uid = ?1;"),
        statement => SecurityRowStamp.BindUid(statement, 1, uid), ReadGroup));

    // List: every group, archived ones included, ordered by name.
    public IReadOnlyList<CustomerGroup> List() => writer.Read(connection => CatalogRead.Many(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM customer_group ORDER BY name;"), null, ReadGroup));

    public void Add(CustomerGroup group)
    {
        ArgumentNullException.ThrowIfNull(group);
        // The stamp is taken before the write is queued, so it records when Add was called rather
        // than when the writer runs the statement.
        var timestamps = stamp.Take();
        writer.Submit(connection => SecurityRowStamp.Execute(connection, """
INSERT INTO customer_group (
  uid, name, name_urdu, default_price_list_uid, is_archived, discount_pct_e4, colour, credit_limit_e4,
  device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?14, ?8, ?9, ?10, ?11, ?12, ?13);
""", statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, group.Uid);
            SQLitePCL.raw.sqlite3_bind_text(statement, 2, group.Name);
            SQLitePCL.raw.sqlite3_bind_text(statement, 3, group.NameUrdu);
            CatalogRead.BindNullableUid(statement, 4, group.DefaultPriceListUid);
            SQLitePCL.raw.sqlite3_bind_int(statement, 5, group.IsArchived ? 1 : 0);
            SQLitePCL.raw.sqlite3_bind_int64(statement, 6, group.DiscountScaledPercentage);
            SQLitePCL.raw.sqlite3_bind_text(statement, 7, group.Colour);
            // The VALUES list puts ?14 in the credit_limit_e4 slot and ?8 to ?13 in the six device
            // and time columns, so the stamp binds from index 8 upward while the credit limit goes
            // to 14.
            BindCreditLimit(statement, 14, group);
            stamp.BindDeviceAndTime(statement, 8, timestamps);
        })).GetAwaiter().GetResult();
    }

    public void Update(CustomerGroup group)
    {
        ArgumentNullException.ThrowIfNull(group);
        // Only the group's own fields are rewritten and the stamp columns keep what Add stored; an
        // unknown uid makes the WHERE clause match no row.
        writer.Submit(connection => SecurityRowStamp.Execute(connection, """
UPDATE customer_group
SET name = ?2, name_urdu = ?3, default_price_list_uid = ?4, is_archived = ?5, discount_pct_e4 = ?6, colour = ?7,
    credit_limit_e4 = ?8
WHERE uid = ?1;
""", statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, group.Uid);
            SQLitePCL.raw.sqlite3_bind_text(statement, 2, group.Name);
            SQLitePCL.raw.sqlite3_bind_text(statement, 3, group.NameUrdu);
            CatalogRead.BindNullableUid(statement, 4, group.DefaultPriceListUid);
            SQLitePCL.raw.sqlite3_bind_int(statement, 5, group.IsArchived ? 1 : 0);
            SQLitePCL.raw.sqlite3_bind_int64(statement, 6, group.DiscountScaledPercentage);
            SQLitePCL.raw.sqlite3_bind_text(statement, 7, group.Colour);
            // Here the credit limit is parameter 8, because this statement has no stamp
            // parameters.
            BindCreditLimit(statement, 8, group);
        })).GetAwaiter().GetResult();
    }

    /// <summary>
    /// A null CreditLimitScaledUnits is stored as SQL NULL, which ReadGroup turns back into null;
    /// any number, zero included, is stored as a value.
    /// </summary>
    private static void BindCreditLimit(SQLitePCL.sqlite3_stmt statement, int index, CustomerGroup group)
    {
        if (group.CreditLimitScaledUnits is { } limit) SQLitePCL.raw.sqlite3_bind_int64(statement, index, limit);
        else SQLitePCL.raw.sqlite3_bind_null(statement, index);
    }

    // How many customers currently belong to a given group.
    public int CountCustomersIn(Guid uid) => writer.Read(connection => CatalogRead.Count(connection,
        "SELECT count(*) FROM customer WHERE group_uid = ?1;",
        statement => SecurityRowStamp.BindUid(statement, 1, uid)));

    /// <summary>
    /// Column 4 reads as true for any nonzero value, which matches the 1 or 0 that Add and Update
    /// bind.
    /// </summary>
    private static CustomerGroup ReadGroup(SQLitePCL.sqlite3_stmt statement) => new(
        Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0)),
        SQLitePCL.raw.sqlite3_column_text(statement, 1).utf8_to_string(),
        SQLitePCL.raw.sqlite3_column_text(statement, 2).utf8_to_string(),
        CatalogRead.NullableUid(statement, 3),
        SQLitePCL.raw.sqlite3_column_int(statement, 4) != 0,
        SQLitePCL.raw.sqlite3_column_int64(statement, 5),
        SQLitePCL.raw.sqlite3_column_text(statement, 6).utf8_to_string(),
        SQLitePCL.raw.sqlite3_column_type(statement, 7) == SQLitePCL.raw.SQLITE_NULL
            ? null : SQLitePCL.raw.sqlite3_column_int64(statement, 7));
}
