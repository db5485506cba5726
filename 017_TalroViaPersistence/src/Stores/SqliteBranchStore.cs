/*
 * Keeps the shop's branches: lookup by uid, a sorted list, and insert or update of a whole branch
 * record. Add and Update share one Write that takes a SecurityRowStamp, submits to the
 * DatastoreWriter, and binds the same ten fields plus the stamp columns. For an update it also
 * checks that a row actually changed. Null text fields are written as empty strings and NULL
 * columns read back as empty, so a null and an empty value look the same once stored.
 */
using TalroVia.Application.Settings;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>The shop's branches in <c>branch</c>; a branch no longer used is archived, never deleted.</summary>
[EditionFeature(Feature.Products)]
public sealed class SqliteBranchStore : IBranchStore
{
    /// <summary>
    /// ReadRow reads by position, so its indices 0 to 9 follow this order.
    /// </summary>
    private const string Columns = "uid, name, code, address, city, province, phone, time_zone_id, is_active, is_archived";

    private readonly DatastoreWriter writer;
    private readonly SecurityRowStamp stamp;

    public SqliteBranchStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        // The stamp supplies the device and time columns for every insert and update this store
        // makes.
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <summary>The branch, or null when none has the uid.</summary>
    public Branch Find(Guid uid) => writer.Read(connection => CatalogRead.One(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM branch WHERE uid = ?1;"),
        statement => SecurityRowStamp.BindUid(statement, 1, uid), ReadRow))!;

    /// <inheritdoc />
    public IReadOnlyList<Branch> List() => writer.Read(connection => CatalogRead.Many(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM branch ORDER BY is_archived, name COLLATE NOCASE, uid;"), null, ReadRow));

    /// <inheritdoc />
    public void Add(Branch branch) => Write(branch, mustExist: false);

    /// <inheritdoc />
    /// <exception cref="InvalidOperationException">No branch has the uid.</exception>
    public void Update(Branch branch) => Write(branch, mustExist: true);

    /// <summary>
    /// mustExist picks the statement, either an UPDATE keyed on ?1 or an INSERT of all sixteen
    /// columns; both number their parameters identically, so one binding block serves either.
    /// </summary>
    private void Write(Branch branch, bool mustExist)
    {
        ArgumentNullException.ThrowIfNull(branch);
        // Taken before queuing, so both insert and update record when the call was made rather
        // than when the writer ran it.
        var timestamps = stamp.Take();
        writer.Submit(connection =>
        {
            var sql = mustExist
                ? "UPDATE branch SET name = ?2, code = ?3, address = ?4, city = ?5, province = ?6, phone = ?7, time_zone_id = ?8, is_active = ?9, is_archived = ?10, device_ordinal = ?11, occurred_at_utc = ?12, sys_clock_utc = ?13, boot_session_id = ?14, mono_ticks = ?15, time_confidence = ?16 WHERE uid = ?1;"
                : "INSERT INTO branch (uid, name, code, address, city, province, phone, time_zone_id, is_active, is_archived, device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence) VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16);";
            SecurityRowStamp.Execute(connection, sql, statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, branch.Uid);
                sqlite3_bind_text(statement, 2, branch.Name ?? string.Empty);
                sqlite3_bind_text(statement, 3, branch.Code ?? string.Empty);
                sqlite3_bind_text(statement, 4, branch.Address ?? string.Empty);
                sqlite3_bind_text(statement, 5, branch.City ?? string.Empty);
                sqlite3_bind_text(statement, 6, branch.Province ?? string.Empty);
                sqlite3_bind_text(statement, 7, branch.Phone ?? string.Empty);
                sqlite3_bind_text(statement, 8, branch.TimeZoneId ?? string.Empty);
                sqlite3_bind_int(statement, 9, branch.IsActive ? 1 : 0);
                sqlite3_bind_int(statement, 10, branch.IsArchived ? 1 : 0);
                // Fills ?11 to ?16: the device ordinal, occurred and system clock times, boot
                // session, monotonic ticks and time confidence.
                stamp.BindDeviceAndTime(statement, 11, timestamps);
            });
            // sqlite3_changes counts rows changed by the last statement on this connection, so
            // zero after the UPDATE means no branch has the uid.
            if (mustExist && sqlite3_changes(connection.Handle) == 0)
            {
                throw new InvalidOperationException(FormattableString.Invariant($"No branch {branch.Uid} to update."));
            }

            return 0;
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The uid blob is turned back into a Guid with Uuid7Storage, and every text column goes
    /// through Text so that NULL becomes empty.
    /// </summary>
    private static Branch ReadRow(sqlite3_stmt statement) => new()
    {
        Uid = Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
        Name = Text(statement, 1),
        Code = Text(statement, 2),
        Address = Text(statement, 3),
        City = Text(statement, 4),
        Province = Text(statement, 5),
        Phone = Text(statement, 6),
        TimeZoneId = Text(statement, 7),
        IsActive = sqlite3_column_int(statement, 8) != 0,
        IsArchived = sqlite3_column_int(statement, 9) != 0,
    };

    private static string Text(sqlite3_stmt statement, int index) =>
        sqlite3_column_type(statement, index) == SQLITE_NULL ? string.Empty : sqlite3_column_text(statement, index).utf8_to_string();
}
