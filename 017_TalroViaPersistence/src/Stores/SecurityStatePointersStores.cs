/*
 * Three SQLite-backed security stores that all follow one pattern. Reads run through writer.Read
 * with a prepared statement that is finalized in a finally block. Writes run through writer.Submit
 * and then block on GetAwaiter().GetResult(), so a write call returns only after the submitted
 * work finishes, and any exception it threw is rethrown to the caller. The catalog-version and
 * grant stores stamp each written row with a device ordinal and an effective instant from
 * SecurityRowStamp. The merge audit store only lists rows and deletes them.
 */
using TalroVia.Application.Security;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Текущая версия каталога прав в SQLite — одна строка с id = 0, перезаписываемая при каждой записи.
/// </summary>
public sealed class SqlitePermissionCatalogVersionStore : IPermissionCatalogVersionStore
{
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Built from the clock, the confidence delegate and the device ordinal, and used for the
    /// DeviceOrdinal and EffectiveUtc values bound into each written row.
    /// </summary>
    private readonly SecurityRowStamp stamp;

    public SqlitePermissionCatalogVersionStore(
        DatastoreWriter writer,
        Core.Capabilities.IClock clock,
        Func<Core.Time.TimeConfidence> confidence,
        int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <summary>
    /// Yields 0 when no row with id 0 exists yet, for example before the first Write; otherwise it
    /// returns the stored version.
    /// </summary>
    public int Read() => writer.Read(connection =>
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle,
            "SELECT version FROM permission_catalog_version WHERE id = 0;");
        try
        {
            return SqliteCall.Step(statement, connection.Handle)
                ? SQLitePCL.raw.sqlite3_column_int(statement, 0)
                : 0;
        }
        finally
        {
            // Finalizing in finally releases the statement even when Step throws.
            SQLitePCL.raw.sqlite3_finalize(statement);
        }
    });

    public void Write(int version, int permissionCount)
    {
        // The instant is read once here, outside the submitted lambda, so the bound value does not
        // depend on when the submitted work actually runs.
        var effective = stamp.EffectiveUtc;
        // The upsert keeps a single row: writing version 3 and then version 4 leaves one id 0 row
        // whose version, count, ordinal and time all come from the second call.
        writer.Submit(connection => SecurityRowStamp.Execute(connection,
            """
            INSERT INTO permission_catalog_version (id, version, permission_count, device_ordinal, occurred_at_utc)
            VALUES (0, ?1, ?2, ?3, ?4)
            ON CONFLICT (id) DO UPDATE SET
              version = excluded.version,
              permission_count = excluded.permission_count,
              device_ordinal = excluded.device_ordinal,
              occurred_at_utc = excluded.occurred_at_utc;
            """,
            statement =>
            {
                SQLitePCL.raw.sqlite3_bind_int(statement, 1, version);
                SQLitePCL.raw.sqlite3_bind_int(statement, 2, permissionCount);
                SQLitePCL.raw.sqlite3_bind_int(statement, 3, stamp.DeviceOrdinal);
                SecurityRowStamp.BindNullableInstant(statement, 4, effective);
            })).GetAwaiter().GetResult();
    }
}

/// <summary>
/// Лог прав, предложенных роли поставкой: одна строка на пару (роль, право);
/// повторная запись той же пары ничего не меняет.
/// </summary>
public sealed class SqliteShippedRoleGrantStore : IShippedRoleGrantStore
{
    private readonly DatastoreWriter writer;
    private readonly SecurityRowStamp stamp;

    public SqliteShippedRoleGrantStore(
        DatastoreWriter writer,
        Core.Capabilities.IClock clock,
        Func<Core.Time.TimeConfidence> confidence,
        int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <summary>
    /// Step returns true only when a row comes back, so the result is simply whether the pair has
    /// been recorded.
    /// </summary>
    public bool WasOffered(Guid roleUid, string permissionName)
    {
        ArgumentNullException.ThrowIfNull(permissionName);
        return writer.Read(connection =>
        {
            var statement = SqliteCall.PrepareForRead(connection.Handle,
                "SELECT 1 FROM shipped_role_grant WHERE role_uid = ?1 AND permission_name = ?2;");
            try
            {
                SecurityRowStamp.BindUid(statement, 1, roleUid);
                SQLitePCL.raw.sqlite3_bind_text(statement, 2, permissionName);
                return SqliteCall.Step(statement, connection.Handle);
            }
            finally
            {
                SQLitePCL.raw.sqlite3_finalize(statement);
            }
        });
    }

    public void RecordOffered(Guid roleUid, string permissionName, bool changedTheRole)
    {
        ArgumentNullException.ThrowIfNull(permissionName);
        var effective = stamp.EffectiveUtc;
        // On a conflict the existing row is kept whole, so the first call wins. A later call with
        // changedTheRole false does not clear a stored was_applied of 1, and occurred_at_utc keeps
        // the first time.
        writer.Submit(connection => SecurityRowStamp.Execute(connection,
            """
            INSERT INTO shipped_role_grant
              (role_uid, permission_name, was_applied, device_ordinal, occurred_at_utc)
            VALUES (?1, ?2, ?3, ?4, ?5)
            ON CONFLICT (role_uid, permission_name) DO NOTHING;
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, roleUid);
                SQLitePCL.raw.sqlite3_bind_text(statement, 2, permissionName);
                // The flag is stored as the integer 1 or 0.
                SQLitePCL.raw.sqlite3_bind_int(statement, 3, changedTheRole ? 1 : 0);
                SQLitePCL.raw.sqlite3_bind_int(statement, 4, stamp.DeviceOrdinal);
                SecurityRowStamp.BindNullableInstant(statement, 5, effective);
            })).GetAwaiter().GetResult();
    }
}

/// <summary>
/// Журнал слияний ролей — незавершённые строки; завершение удаляет строку.
/// </summary>
public sealed class SqliteRoleMergeAuditStore : IRoleMergeAuditStore
{
    private readonly DatastoreWriter writer;

    public SqliteRoleMergeAuditStore(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    /// <summary>
    /// Rows are ordered by user and then by source role, so the list order is stable between calls;
    /// an empty table yields an empty list.
    /// </summary>
    public IReadOnlyList<RoleMergeRecord> Pending() => writer.Read(connection =>
    {
        var result = new List<RoleMergeRecord>();
        var statement = SqliteCall.PrepareForRead(connection.Handle,
            "SELECT user_uid, from_role_uid, into_role_uid, held_target, flag_set FROM role_merge_audit ORDER BY user_uid, from_role_uid;");
        try
        {
            while (SqliteCall.Step(statement, connection.Handle))
            {
                result.Add(new RoleMergeRecord(
                    Core.Identity.Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0)),
                    Core.Identity.Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 1)),
                    Core.Identity.Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 2)),
                    SQLitePCL.raw.sqlite3_column_int(statement, 3) == 1,
                    SQLitePCL.raw.sqlite3_column_int(statement, 4) == 1));
            }
        }
        finally
        {
            SQLitePCL.raw.sqlite3_finalize(statement);
        }
        return result;
    });

    /// <summary>
    /// The row is matched by user and source role only, so the target role plays no part in which
    /// row is deleted.
    /// </summary>
    public void Complete(Guid userUid, Guid fromRoleUid)
    {
        writer.Submit(connection => SecurityRowStamp.Execute(connection,
            "DELETE FROM role_merge_audit WHERE user_uid = ?1 AND from_role_uid = ?2;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, userUid);
                SecurityRowStamp.BindUid(statement, 2, fromRoleUid);
            })).GetAwaiter().GetResult();
    }
}
