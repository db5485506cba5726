/*
 * Reads and writes stock locations in the location table. Add and Update share one Write path,
 * which binds the same fifteen numbered parameters to either an INSERT or an UPDATE and takes the
 * last six from a device and time stamp. Update fails when no row matched. Lists put unarchived
 * locations before archived ones, then sort by name ignoring ASCII case, then by uid, and every
 * read maps rows through ReadRow.
 */
using TalroVia.Application.Settings;
using SettingsLocation = TalroVia.Application.Settings.Location;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>The stock locations of each branch in <c>location</c>; a location no longer used is archived, never deleted.</summary>
[EditionFeature(Feature.Products)]
public sealed class SqliteLocationStore : ILocationStore
{
    /// <summary>
    /// ReadRow reads these by position, from uid at 0 to is_archived at 8.
    /// </summary>
    private const string Columns = "uid, branch_uid, name, code, kind, address, is_sellable_from, is_active, is_archived";

    private readonly DatastoreWriter writer;
    private readonly SecurityRowStamp stamp;

    public SqliteLocationStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <summary>The location, or null when none has the uid.</summary>
    public SettingsLocation Find(Guid uid) => writer.Read(connection => CatalogRead.One(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM location WHERE uid = ?1;"),
        statement => SecurityRowStamp.BindUid(statement, 1, uid), ReadRow))!;

    /// <inheritdoc />
    public IReadOnlyList<SettingsLocation> ListOf(Guid branchUid) => writer.Read(connection => CatalogRead.Many(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM location WHERE branch_uid = ?1 ORDER BY is_archived, name COLLATE NOCASE, uid;"),
        statement => SecurityRowStamp.BindUid(statement, 1, branchUid), ReadRow));

    /// <inheritdoc />
    public void Add(SettingsLocation location) => Write(location, mustExist: false);

    /// <inheritdoc />
    /// <exception cref="InvalidOperationException">No location has the uid.</exception>
    public void Update(SettingsLocation location) => Write(location, mustExist: true);

    private void Write(SettingsLocation location, bool mustExist)
    {
        ArgumentNullException.ThrowIfNull(location);
        // Taken before the write is queued, so either statement stamps the time of the call.
        var timestamps = stamp.Take();
        writer.Submit(connection =>
        {
            // Both statements use ?1 to ?15 for the same columns, so one binding block serves
            // both; the UPDATE keys on ?1.
            var sql = mustExist
                ? "UPDATE location SET branch_uid = ?2, name = ?3, code = ?4, kind = ?5, address = ?6, is_sellable_from = ?7, is_active = ?8, is_archived = ?9, device_ordinal = ?10, occurred_at_utc = ?11, sys_clock_utc = ?12, boot_session_id = ?13, mono_ticks = ?14, time_confidence = ?15 WHERE uid = ?1;"
                : "INSERT INTO location (uid, branch_uid, name, code, kind, address, is_sellable_from, is_active, is_archived, device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence) VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15);";
            SecurityRowStamp.Execute(connection, sql, statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, location.Uid);
                SecurityRowStamp.BindUid(statement, 2, location.BranchUid);
                sqlite3_bind_text(statement, 3, location.Name ?? string.Empty);
                sqlite3_bind_text(statement, 4, location.Code ?? string.Empty);
                sqlite3_bind_int(statement, 5, location.Kind);
                sqlite3_bind_text(statement, 6, location.Address ?? string.Empty);
                sqlite3_bind_int(statement, 7, location.IsSellableFrom ? 1 : 0);
                sqlite3_bind_int(statement, 8, location.IsActive ? 1 : 0);
                sqlite3_bind_int(statement, 9, location.IsArchived ? 1 : 0);
                // Fills the six stamp slots 10 to 15.
                stamp.BindDeviceAndTime(statement, 10, timestamps);
            });
            // sqlite3_changes is 0 when no row has the uid. The exception thrown here reaches the
            // Update caller through GetResult.
            if (mustExist && sqlite3_changes(connection.Handle) == 0)
            {
                throw new InvalidOperationException(FormattableString.Invariant($"No location {location.Uid} to update."));
            }

            return 0;
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Boolean columns read as true for any nonzero value, and NULL text columns come back empty
    /// through Text.
    /// </summary>
    private static SettingsLocation ReadRow(sqlite3_stmt statement) => new()
    {
        Uid = Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
        BranchUid = Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 1)),
        Name = Text(statement, 2),
        Code = Text(statement, 3),
        Kind = sqlite3_column_int(statement, 4),
        Address = Text(statement, 5),
        IsSellableFrom = sqlite3_column_int(statement, 6) != 0,
        IsActive = sqlite3_column_int(statement, 7) != 0,
        IsArchived = sqlite3_column_int(statement, 8) != 0,
    };

    private static string Text(sqlite3_stmt statement, int index) =>
        sqlite3_column_type(statement, index) == SQLITE_NULL ? string.Empty : sqlite3_column_text(statement, index).utf8_to_string();
}
