/*
 * Keeps product brands, each with a name, an Urdu name and an archived flag: listing, lookup by
 * uid, insert and update. Add and Update pass their own SQL to one Write, which takes a
 * SecurityRowStamp, binds the same four fields plus the stamp columns, and waits on the
 * DatastoreWriter. For an update, Write throws when no row changed.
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

/// <summary>The brands in <c>brand</c>; a brand no longer used is archived, never deleted.</summary>
[EditionFeature(Feature.Products)]
public sealed class SqliteBrandStore : IBrandStore
{
    private readonly DatastoreWriter writer;
    private readonly SecurityRowStamp stamp;

    public SqliteBrandStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        // The stamp builds each write's device and time values from the clock, time confidence and
        // device ordinal.
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <inheritdoc />
    public IReadOnlyList<Brand> List() => writer.Read(connection => CatalogRead.Many(connection,
        "SELECT uid, name, name_urdu, is_archived FROM brand ORDER BY is_archived, name COLLATE NOCASE, uid;", null, ReadRow));

    /// <inheritdoc />
    public Brand? Find(Guid brandUid) => writer.Read(connection => CatalogRead.One(connection,
        "SELECT uid, name, name_urdu, is_archived FROM brand WHERE uid = ?1;",
        statement => SecurityRowStamp.BindUid(statement, 1, brandUid), ReadRow));

    /// <inheritdoc />
    public void Add(Brand brand) => Write(brand, """
        INSERT INTO brand (uid, name, name_urdu, is_archived, device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
        VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10);
        """, mustChange: false);

    /// <inheritdoc />
    /// <exception cref="InvalidOperationException">No brand has the uid.</exception>
    public void Update(Brand brand) => Write(brand, """
        UPDATE brand SET name = ?2, name_urdu = ?3, is_archived = ?4, device_ordinal = ?5, occurred_at_utc = ?6,
          sys_clock_utc = ?7, boot_session_id = ?8, mono_ticks = ?9, time_confidence = ?10
        WHERE uid = ?1;
        """, mustChange: true);

    /// <summary>
    /// Add and Update number their placeholders the same way, ?1 for the uid through ?10 for time
    /// confidence, which lets this single binding block serve both statements.
    /// </summary>
    private void Write(Brand brand, string sql, bool mustChange)
    {
        ArgumentNullException.ThrowIfNull(brand);
        // Taken before the write is queued, so it records when the call was made.
        var timestamps = stamp.Take();
        writer.Submit(connection =>
        {
            SecurityRowStamp.Execute(connection, sql, statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, brand.Uid);
                sqlite3_bind_text(statement, 2, brand.Name ?? string.Empty);
                sqlite3_bind_text(statement, 3, brand.NameUrdu ?? string.Empty);
                sqlite3_bind_int(statement, 4, brand.IsArchived ? 1 : 0);
                // Fills ?5 to ?10 with the device ordinal and the time columns.
                stamp.BindDeviceAndTime(statement, 5, timestamps);
            });
            // Zero changed rows after the UPDATE means no brand has the uid; Add passes mustChange
            // false, so an insert is never checked this way.
            if (mustChange && sqlite3_changes(connection.Handle) == 0)
            {
                throw new InvalidOperationException(FormattableString.Invariant($"No brand {brand.Uid} to update."));
            }

            return 0;
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// NULL names read as empty strings, matching how Write stores a null name, so a null name and
    /// an empty one look the same once stored.
    /// </summary>
    private static Brand ReadRow(sqlite3_stmt statement) => new(
        Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
        sqlite3_column_type(statement, 1) == SQLITE_NULL ? string.Empty : sqlite3_column_text(statement, 1).utf8_to_string(),
        sqlite3_column_type(statement, 2) == SQLITE_NULL ? string.Empty : sqlite3_column_text(statement, 2).utf8_to_string(),
        sqlite3_column_int(statement, 3) != 0);
}
