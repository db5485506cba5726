/*
 * Keeps the registers of each branch in the register table. Find and ListOf read the seven columns
 * in Columns through ReadRow. Add and Update share one Write, which binds those seven values plus
 * six device-and-time columns and inserts or updates by uid. Update throws when no row has the
 * uid.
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

/// <summary>The registers (tills) of each branch in <c>register</c>; a register no longer used is archived, never deleted.</summary>
[EditionFeature(Feature.Products)]
public sealed class SqliteRegisterStore : IRegisterStore
{
    /// <summary>
    /// ReadRow reads these by position, from uid at 0 through is_archived at 6, so this order must
    /// stay in step with it.
    /// </summary>
    private const string Columns = "uid, branch_uid, name, code, default_sell_from_uid, is_active, is_archived";

    private readonly DatastoreWriter writer;
    private readonly SecurityRowStamp stamp;

    public SqliteRegisterStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <summary>The register, or null when none has the uid.</summary>
    public Register Find(Guid uid) => writer.Read(connection => CatalogRead.One(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM register WHERE uid = ?1;"),
        statement => SecurityRowStamp.BindUid(statement, 1, uid), ReadRow))!;

    /// <inheritdoc />
    public IReadOnlyList<Register> ListOf(Guid branchUid) => writer.Read(connection => CatalogRead.Many(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM register WHERE branch_uid = ?1 ORDER BY is_archived, name COLLATE NOCASE, uid;"),
        statement => SecurityRowStamp.BindUid(statement, 1, branchUid), ReadRow));

    /// <inheritdoc />
    public void Add(Register registerRecord) => Write(registerRecord, mustExist: false);

    /// <inheritdoc />
    /// <exception cref="InvalidOperationException">No register has the uid.</exception>
    public void Update(Register registerRecord) => Write(registerRecord, mustExist: true);

    private void Write(Register registerRecord, bool mustExist)
    {
        ArgumentNullException.ThrowIfNull(registerRecord);
        // Timestamps are taken once per write, before the work is queued on the writer.
        var timestamps = stamp.Take();
        writer.Submit(connection =>
        {
            // Both statements use the same numbering, from ?1 for uid through ?13 for
            // time_confidence, so one binder serves both.
            var sql = mustExist
                ? "UPDATE register SET branch_uid = ?2, name = ?3, code = ?4, default_sell_from_uid = ?5, is_active = ?6, is_archived = ?7, device_ordinal = ?8, occurred_at_utc = ?9, sys_clock_utc = ?10, boot_session_id = ?11, mono_ticks = ?12, time_confidence = ?13 WHERE uid = ?1;"
                : "INSERT INTO register (uid, branch_uid, name, code, default_sell_from_uid, is_active, is_archived, device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence) VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13);";
            SecurityRowStamp.Execute(connection, sql, statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, registerRecord.Uid);
                SecurityRowStamp.BindUid(statement, 2, registerRecord.BranchUid);
                // A null name or code is stored as empty text, and Text reads NULL back as empty,
                // so a read never yields null here.
                sqlite3_bind_text(statement, 3, registerRecord.Name ?? string.Empty);
                sqlite3_bind_text(statement, 4, registerRecord.Code ?? string.Empty);
                CatalogRead.BindNullableUid(statement, 5, registerRecord.DefaultSellFromUid);
                // Flags are stored as 0 or 1, and ReadRow treats any nonzero value as true.
                sqlite3_bind_int(statement, 6, registerRecord.IsActive ? 1 : 0);
                sqlite3_bind_int(statement, 7, registerRecord.IsArchived ? 1 : 0);
                // Fills ?8 to ?13 with the device ordinal and the time values taken before the
                // submit.
                stamp.BindDeviceAndTime(statement, 8, timestamps);
            });
            // An UPDATE that touched no row means the uid is unknown. Inserts are not checked this
            // way.
            if (mustExist && sqlite3_changes(connection.Handle) == 0)
            {
                throw new InvalidOperationException(FormattableString.Invariant($"No register {registerRecord.Uid} to update."));
            }

            return 0;
        }).GetAwaiter().GetResult();
    }

    private static Register ReadRow(sqlite3_stmt statement) => new()
    {
        Uid = Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
        BranchUid = Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 1)),
        Name = Text(statement, 2),
        Code = Text(statement, 3),
        DefaultSellFromUid = CatalogRead.NullableUid(statement, 4),
        IsActive = sqlite3_column_int(statement, 5) != 0,
        IsArchived = sqlite3_column_int(statement, 6) != 0,
    };

    /// <summary>
    /// Turns SQL NULL into an empty string, matching how Write stores a missing name or code.
    /// </summary>
    private static string Text(sqlite3_stmt statement, int index) =>
        sqlite3_column_type(statement, index) == SQLITE_NULL ? string.Empty : sqlite3_column_text(statement, index).utf8_to_string();
}
