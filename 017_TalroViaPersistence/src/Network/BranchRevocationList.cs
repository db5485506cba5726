using TalroVia.Application.Network;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Network;

/// <summary>
/// A branch's revoked installations. The coordinator's own are its device rows whose
/// <c>auth_state</c> is Revoked; a till keeps the whole list its coordinator last sent in
/// <c>device_revocation</c> and marks the device rows it knows as Revoked too.
/// </summary>
public static class BranchRevocationList
{
    /// <summary>
    /// Takes the branch's whole list as sent: entries no longer on it are dropped, new ones added,
    /// and every named device row of this branch other than this computer's own is marked Revoked.
    /// </summary>
    /// <returns>How many entries were new to this computer.</returns>
    public static int Apply(DatastoreConnection connection, Guid branchUid, IReadOnlyList<RevokedDevice> revoked, IClock clock,
        Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(revoked);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        var receivedAt = SecurityRowStamp.ToMicroseconds(clock.Effective);
        var sure = (int)confidence();
        var listed = revoked.Select(entry => entry.DeviceUid).ToHashSet();
        SqliteCall.Execute(connection.Handle, "SAVEPOINT branch_revocations;");
        try
        {
            foreach (var held in CatalogRead.Many(connection, "SELECT device_uid FROM device_revocation WHERE branch_uid = ?1;",
                         statement => SecurityRowStamp.BindUid(statement, 1, branchUid), Uid))
            {
                if (!listed.Contains(held))
                {
                    SecurityRowStamp.Execute(connection, "DELETE FROM device_revocation WHERE device_uid = ?1;",
                        statement => SecurityRowStamp.BindUid(statement, 1, held));
                }
            }

            var added = 0;
            foreach (var entry in revoked)
            {
                SecurityRowStamp.Execute(connection, """
                    INSERT INTO device_revocation (device_uid, branch_uid, install_epoch, received_at_utc, time_confidence, device_ordinal)
                    VALUES (?1, ?2, ?3, ?4, ?5, ?6)
                    ON CONFLICT (device_uid) DO UPDATE SET branch_uid = excluded.branch_uid, install_epoch = excluded.install_epoch
                    WHERE install_epoch IS NOT excluded.install_epoch OR branch_uid IS NOT excluded.branch_uid;
                    """,
                    statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, entry.DeviceUid);
                        SecurityRowStamp.BindUid(statement, 2, branchUid);
                        raw.sqlite3_bind_int64(statement, 3, entry.InstallEpoch);
                        raw.sqlite3_bind_int64(statement, 4, receivedAt);
                        raw.sqlite3_bind_int(statement, 5, sure);
                        raw.sqlite3_bind_int(statement, 6, deviceOrdinal);
                    });
                var changed = raw.sqlite3_changes(connection.Handle);
                SecurityRowStamp.Execute(connection,
                    "UPDATE device SET auth_state = ?2 WHERE uid = ?1 AND branch_uid = ?3 AND is_self = 0 AND auth_state <> ?2;",
                    statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, entry.DeviceUid);
                        raw.sqlite3_bind_int(statement, 2, (int)DeviceAuthState.Revoked);
                        SecurityRowStamp.BindUid(statement, 3, branchUid);
                    });
                added += changed > 0 || raw.sqlite3_changes(connection.Handle) > 0 ? 1 : 0;
            }

            SqliteCall.Execute(connection.Handle, "RELEASE branch_revocations;");
            return added;
        }
        catch
        {
            SqliteCall.Execute(connection.Handle, "ROLLBACK TO branch_revocations;");
            SqliteCall.Execute(connection.Handle, "RELEASE branch_revocations;");
            throw;
        }
    }

    /// <summary>The branch's revoked installations: its revoked device rows and the list last received, once each.</summary>
    public static IReadOnlyList<RevokedDevice> Read(DatastoreConnection connection, Guid branchUid)
    {
        ArgumentNullException.ThrowIfNull(connection);
        return CatalogRead.Many(connection,
            """
            SELECT uid, coalesce(install_epoch, 0) FROM device WHERE branch_uid = ?1 AND auth_state = ?2
            UNION
            SELECT device_uid, coalesce(install_epoch, 0) FROM device_revocation
            WHERE branch_uid = ?1 AND device_uid NOT IN (SELECT uid FROM device WHERE branch_uid = ?1 AND auth_state = ?2)
            ORDER BY 1;
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, branchUid);
                raw.sqlite3_bind_int(statement, 2, (int)DeviceAuthState.Revoked);
            },
            statement => new RevokedDevice(Uid(statement), raw.sqlite3_column_int64(statement, 1)))
            .Take(RevocationWire.MaximumEntries)
            .ToList();
    }

    /// <summary>Whether <paramref name="deviceUid"/> is revoked: its device row says so, or the branch's list names it.</summary>
    public static bool IsRevoked(DatastoreConnection connection, Guid deviceUid)
    {
        ArgumentNullException.ThrowIfNull(connection);
        return CatalogRead.Count(connection,
            "SELECT EXISTS (SELECT 1 FROM device WHERE uid = ?1 AND auth_state = ?2) OR EXISTS (SELECT 1 FROM device_revocation WHERE device_uid = ?1);",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, deviceUid);
                raw.sqlite3_bind_int(statement, 2, (int)DeviceAuthState.Revoked);
            }) == 1;
    }

    private static Guid Uid(sqlite3_stmt statement) => Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0));
}
