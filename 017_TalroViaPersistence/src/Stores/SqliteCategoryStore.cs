/*
 * Reads and writes rows of the category table through a DatastoreWriter: reads go through
 * writer.Read and map each row with ReadRow, while Add and Update share Write. Write binds the
 * same thirteen category values plus a device-and-time stamp, then waits for the queued write to
 * finish. Add and Update differ only in their SQL and in whether a write that touches no row is an
 * error. The order of Columns ties the two paths together: bind index n carries Columns entry n,
 * and ReadRow reads that entry at index n-1.
 */
using TalroVia.Application.Catalog;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Persistence.Engine;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The category tree in <c>category</c>, with each category's expiry and batch defaults; a category
/// no longer used is archived, never deleted.
/// </summary>
[EditionFeature(Feature.Products)]
public sealed class SqliteCategoryStore : ICategoryStore
{
    /// <summary>
    /// Adding or moving a column here shifts both the bind numbers in Write and the read indices in
    /// ReadRow. The Update SQL lists its columns by hand, so it must be kept in step as well.
    /// </summary>
    private const string Columns =
        "uid, name, name_urdu, parent_uid, colour, display_order, default_tax_group_uid, is_archived, " +
        "expiry_tracked_default, batch_tracked_default, expiry_return_days, expiry_discount_days, on_expiry_action";

    private readonly DatastoreWriter writer;
    /// <summary>
    /// One stamp serves the whole store. Each write takes a fresh set of timestamps from it and
    /// binds them after the thirteen category values.
    /// </summary>
    private readonly SecurityRowStamp stamp;

    public SqliteCategoryStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <inheritdoc />
    public IReadOnlyList<Category> List() => writer.Read(connection => CatalogRead.Many(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM category ORDER BY display_order, name COLLATE NOCASE, uid;"), null, ReadRow));

    /// <inheritdoc />
    public Category? Find(Guid categoryUid) => writer.Read(connection => CatalogRead.One(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM category WHERE uid = ?1;"),
        statement => SecurityRowStamp.BindUid(statement, 1, categoryUid), ReadRow));

    /// <inheritdoc />
    public int CountProductsIn(Guid categoryUid) => writer.Read(connection => CatalogRead.Count(connection,
        "SELECT count(*) FROM product WHERE category_uid = ?1;",
        statement => SecurityRowStamp.BindUid(statement, 1, categoryUid)));

    /// <inheritdoc />
    public void Add(Category category) => Write(category, FormattableString.Invariant($"""
        INSERT INTO category ({Columns}, device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
        VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18, ?19);
        """), mustChange: false);

    /// <inheritdoc />
    /// <exception cref="InvalidOperationException">No category has the uid.</exception>
    public void Update(Category category) => Write(category, """
        UPDATE category SET name = ?2, name_urdu = ?3, parent_uid = ?4, colour = ?5, display_order = ?6,
          default_tax_group_uid = ?7, is_archived = ?8, expiry_tracked_default = ?9, batch_tracked_default = ?10,
          expiry_return_days = ?11, expiry_discount_days = ?12, on_expiry_action = ?13,
          device_ordinal = ?14, occurred_at_utc = ?15, sys_clock_utc = ?16, boot_session_id = ?17, mono_ticks = ?18,
          time_confidence = ?19
        WHERE uid = ?1;
        """, mustChange: true);

    /// <summary>
    /// Shared by Add and Update. mustChange is true only for Update, so an UPDATE that matches no
    /// uid throws, while Add skips the check.
    /// </summary>
    private void Write(Category category, string sql, bool mustChange)
    {
        ArgumentNullException.ThrowIfNull(category);
        // The timestamps are taken on the calling thread before the work is queued. They record
        // when the write was asked for, not when the writer ran it.
        var timestamps = stamp.Take();
        // GetAwaiter().GetResult() blocks the caller until the writer has run the work. An
        // exception thrown inside, such as the missing-row error, surfaces here.
        writer.Submit(connection =>
        {
            SecurityRowStamp.Execute(connection, sql, statement =>
            {
                var expiry = category.Expiry;
                SecurityRowStamp.BindUid(statement, 1, category.Uid);
                // A null name, Urdu name or colour is stored as an empty string. ReadRow also
                // turns a NULL text column into an empty string, so null does not round-trip.
                sqlite3_bind_text(statement, 2, category.Name ?? string.Empty);
                sqlite3_bind_text(statement, 3, category.NameUrdu ?? string.Empty);
                CatalogRead.BindNullableUid(statement, 4, category.ParentUid);
                sqlite3_bind_text(statement, 5, category.Colour ?? string.Empty);
                sqlite3_bind_int(statement, 6, category.DisplayOrder);
                CatalogRead.BindNullableUid(statement, 7, category.DefaultTaxGroupUid);
                sqlite3_bind_int(statement, 8, category.IsArchived ? 1 : 0);
                // With no expiry defaults, both flags are stored as 0 and the three numbers as
                // NULL. Reading that row back gives defaults with both flags false, not an absent
                // value.
                sqlite3_bind_int(statement, 9, expiry?.ExpiryTracked == true ? 1 : 0);
                sqlite3_bind_int(statement, 10, expiry?.BatchTracked == true ? 1 : 0);
                BindNumber(statement, 11, expiry?.ReturnDays);
                BindNumber(statement, 12, expiry?.DiscountDays);
                // The action is stored as its enum's integer value, so renumbering that enum
                // changes the meaning of stored rows.
                BindNumber(statement, 13, expiry?.OnExpiry is { } action ? (int)action : null);
                // Fills ?14 onward with the device ordinal and time evidence, matching the six
                // stamp columns in both the INSERT and the UPDATE.
                stamp.BindDeviceAndTime(statement, 14, timestamps);
            });
            // sqlite3_changes reports the rows changed by the statement just run on this
            // connection. Zero means no category row had this uid.
            if (mustChange && sqlite3_changes(connection.Handle) == 0)
            {
                throw new InvalidOperationException(FormattableString.Invariant($"No category {category.Uid} to update."));
            }

            // The value only gives Submit a result type; nothing reads it.
            return 0;
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Writes SQL NULL for a missing number rather than 0, so an unset day count stays distinct
    /// from zero days.
    /// </summary>
    private static void BindNumber(sqlite3_stmt statement, int index, int? value)
    {
        if (value is { } number) sqlite3_bind_int(statement, index, number);
        else sqlite3_bind_null(statement, index);
    }

    private static Category ReadRow(sqlite3_stmt statement)
    {
        // A NULL text column becomes an empty string rather than null.
        string Text(int index) => sqlite3_column_type(statement, index) == SQLITE_NULL
            ? string.Empty : sqlite3_column_text(statement, index).utf8_to_string();
        // Columns 8 to 12 hold the expiry defaults. A NULL action column gives a null action; the
        // two flags read NULL as 0, which is false.
        var expiry = new CategoryExpiryDefaults(
            sqlite3_column_int(statement, 8) != 0,
            sqlite3_column_int(statement, 9) != 0,
            SecurityRowStamp.ReadNullableInt(statement, 10),
            SecurityRowStamp.ReadNullableInt(statement, 11),
            SecurityRowStamp.ReadNullableInt(statement, 12) is { } action ? (ExpiryAction)action : null);
        // Arguments follow the Columns order, positions 0 to 7.
        return new Category(
            Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
            Text(1),
            Text(2),
            CatalogRead.NullableUid(statement, 3),
            Text(4),
            sqlite3_column_int(statement, 5),
            CatalogRead.NullableUid(statement, 6),
            sqlite3_column_int(statement, 7) != 0,
            expiry);
    }
}
