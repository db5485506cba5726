using TalroVia.Core.Capabilities;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Device;

/// <summary>
/// The <c>device</c> table on one connection: this machine's own row (<c>is_self = 1</c>) and the
/// rows of the peers it has paired with. Each device holds a dense <c>ordinal</c>, the integer the
/// audit chain and every owner-ordinal key use, and an <c>install_epoch</c> that only rises.
/// </summary>
/// <remarks>
/// Runs on the connection it is given and opens no transaction of its own, so a caller's
/// transaction covers every change it makes.
/// </remarks>
public sealed class DeviceRegistry
{
    private const string Columns =
        "uid, ordinal, name, public_key, soft_fingerprint, branch_uid, register_uid, auth_state, install_epoch, is_self";

    private readonly DatastoreConnection connection;

    /// <summary>A registry over <paramref name="connection"/>.</summary>
    public DeviceRegistry(DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        this.connection = connection;
    }

    /// <summary>This machine's own row, or <c>null</c> before the first launch registered it.</summary>
    public DeviceRecord? ReadSelf() => One("SELECT " + Columns + " FROM device WHERE is_self = 1 LIMIT 1;", null);

    /// <summary>The row of the device <paramref name="uid"/>, or <c>null</c> when it is not registered.</summary>
    public DeviceRecord? Read(Guid uid) =>
        One("SELECT " + Columns + " FROM device WHERE uid = ?1;", statement => BindUid(statement, 1, uid));

    /// <summary>The peers registered under <paramref name="branchUid"/>, this machine excluded, by ordinal.</summary>
    public IReadOnlyList<DeviceRecord> ReadBranchPeers(Guid branchUid)
    {
        var rows = new List<DeviceRecord>();
        var statement = SqliteCall.PrepareForRead(
            connection.Handle,
            "SELECT " + Columns + " FROM device WHERE is_self = 0 AND branch_uid = ?1 ORDER BY ordinal;");
        try
        {
            BindUid(statement, 1, branchUid);
            while (SqliteCall.Step(statement, connection.Handle))
            {
                rows.Add(ReadRow(statement));
            }
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }

        return rows;
    }

    /// <summary>
    /// Registers this machine: the next free ordinal, auth state <see cref="DeviceAuthState.Self"/>
    /// and the given install epoch.
    /// </summary>
    public DeviceRecord RegisterSelf(
        Guid uid,
        string name,
        byte[]? publicKey,
        byte[]? softFingerprint,
        Guid branchUid,
        long installEpoch,
        string appVersion,
        IClock clock,
        Func<TimeConfidence> confidence) =>
        Insert(uid, NextOrdinal(), name, publicKey, softFingerprint, branchUid, DeviceAuthState.Self, installEpoch,
            isSelf: true, filePath: string.Empty, appVersion, clock, confidence);

    /// <summary>
    /// Registers a peer device, at <paramref name="ordinal"/> when the branch already assigned one,
    /// else at the next free ordinal; it starts <see cref="DeviceAuthState.Authorised"/>.
    /// </summary>
    public DeviceRecord RegisterPeer(
        Guid uid,
        string name,
        byte[]? publicKey,
        Guid branchUid,
        long installEpoch,
        string filePath,
        IClock clock,
        Func<TimeConfidence> confidence,
        int? ordinal = null) =>
        Insert(uid, ordinal ?? NextOrdinal(), name, publicKey, null, branchUid, DeviceAuthState.Authorised, installEpoch,
            isSelf: false, filePath, string.Empty, clock, confidence);

    /// <summary>Sets the install epoch of this machine's own row.</summary>
    public void RecordSelfEpoch(long installEpoch) =>
        Execute("UPDATE device SET install_epoch = ?1 WHERE is_self = 1;",
            statement => raw.sqlite3_bind_int64(statement, 1, installEpoch));

    /// <summary>Records the install epoch a peer announced; an epoch never moves backwards.</summary>
    public void RecordPeerEpoch(Guid uid, long installEpoch) =>
        Execute("UPDATE device SET install_epoch = ?2 WHERE uid = ?1 AND is_self = 0 AND install_epoch < ?2;",
            statement =>
            {
                BindUid(statement, 1, uid);
                raw.sqlite3_bind_int64(statement, 2, installEpoch);
            });

    /// <summary>Renames this machine.</summary>
    public void NameSelf(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        Execute("UPDATE device SET name = ?1 WHERE is_self = 1;", statement => raw.sqlite3_bind_text(statement, 1, name));
    }

    /// <summary>Sets a device's authorisation state.</summary>
    public void SetAuthState(Guid uid, DeviceAuthState state) =>
        Execute("UPDATE device SET auth_state = ?2 WHERE uid = ?1;",
            statement =>
            {
                BindUid(statement, 1, uid);
                raw.sqlite3_bind_int(statement, 2, (int)state);
            });

    /// <summary>Takes the ordinal and branch a coordinator granted this machine when it joined.</summary>
    public void AdoptBranchOrdinal(int ordinal, Guid branchUid) =>
        Execute("UPDATE device SET ordinal = ?1, branch_uid = ?2 WHERE is_self = 1;",
            statement =>
            {
                raw.sqlite3_bind_int(statement, 1, ordinal);
                BindUid(statement, 2, branchUid);
            });

    /// <summary>
    /// The other device whose row holds register <paramref name="registerUid"/>, the lowest ordinal
    /// first, or <c>null</c> when no other device holds it.
    /// </summary>
    public DeviceRecord? ReadRegisterHolder(Guid registerUid) =>
        One("SELECT " + Columns + " FROM device WHERE register_uid = ?1 AND is_self = 0 ORDER BY ordinal LIMIT 1;",
            statement => BindUid(statement, 1, registerUid));

    /// <summary>Records register <paramref name="registerUid"/> as the one this machine holds.</summary>
    public void ClaimRegisterForSelf(Guid registerUid) =>
        Execute("UPDATE device SET register_uid = ?1 WHERE is_self = 1;",
            statement => BindUid(statement, 1, registerUid));

    /// <summary>
    /// Records the build an authorised peer of <paramref name="branchUid"/> reports in its row's
    /// <c>app_version</c>.
    /// </summary>
    /// <returns>
    /// <see cref="PeerVersionOutcome.NotAdmitted"/> when no authorised peer of that branch has the
    /// uid, <see cref="PeerVersionOutcome.Unchanged"/> when the row already holds the version, else
    /// <see cref="PeerVersionOutcome.Changed"/>.
    /// </returns>
    public PeerVersionOutcome RecordPeerVersion(Guid peerDeviceUid, Guid branchUid, string version)
    {
        ArgumentNullException.ThrowIfNull(version);
        var peer = One("SELECT " + Columns + " FROM device WHERE uid = ?1 AND branch_uid = ?2 AND auth_state = ?3 AND is_self = 0;",
            statement =>
            {
                BindUid(statement, 1, peerDeviceUid);
                BindUid(statement, 2, branchUid);
                raw.sqlite3_bind_int(statement, 3, (int)DeviceAuthState.Authorised);
            });
        if (peer is null)
        {
            return PeerVersionOutcome.NotAdmitted;
        }

        Execute("UPDATE device SET app_version = ?2 WHERE uid = ?1 AND app_version IS NOT ?2;",
            statement =>
            {
                BindUid(statement, 1, peerDeviceUid);
                raw.sqlite3_bind_text(statement, 2, version);
            });
        return raw.sqlite3_changes(connection.Handle) == 0 ? PeerVersionOutcome.Unchanged : PeerVersionOutcome.Changed;
    }

    /// <summary>
    /// Notes that the peer <paramref name="deviceUid"/> answered at <paramref name="atUtcMicros"/>
    /// (microseconds since the Unix epoch) in its row's <c>last_seen_at_utc</c>.
    /// </summary>
    /// <returns>True when the peer was heard from for the first time (it had no last-seen stamp).</returns>
    public bool RecordPeerSeen(Guid deviceUid, long atUtcMicros)
    {
        var first = SqliteCall.PrepareForRead(connection.Handle,
            "SELECT 1 FROM device WHERE uid = ?1 AND is_self = 0 AND last_seen_at_utc IS NULL;");
        bool firstTime;
        try
        {
            BindUid(first, 1, deviceUid);
            firstTime = SqliteCall.Step(first, connection.Handle);
        }
        finally
        {
            raw.sqlite3_finalize(first);
        }

        Execute("UPDATE device SET last_seen_at_utc = ?2 WHERE uid = ?1 AND is_self = 0 AND (last_seen_at_utc IS NULL OR last_seen_at_utc < ?2);",
            statement =>
            {
                BindUid(statement, 1, deviceUid);
                raw.sqlite3_bind_int64(statement, 2, atUtcMicros);
            });
        return firstTime;
    }

    private int NextOrdinal()
    {
        var next = SqliteCall.ScalarInteger(connection.Handle, "SELECT COALESCE(max(ordinal), 0) + 1 FROM device;");
        return (int)(next ?? 1);
    }

    private DeviceRecord Insert(
        Guid uid,
        int ordinal,
        string name,
        byte[]? publicKey,
        byte[]? softFingerprint,
        Guid branchUid,
        DeviceAuthState state,
        long installEpoch,
        bool isSelf,
        string filePath,
        string appVersion,
        IClock clock,
        Func<TimeConfidence> confidence)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        var registeredAt = clock.Effective.ToUnixTimeMilliseconds() * 1000L;
        var level = confidence();
        Execute(
            "INSERT INTO device (" + Columns + ", file_path, app_version, registered_at_utc, time_confidence) "
            + "VALUES (?1, ?2, ?3, ?4, ?5, ?6, NULL, ?7, ?8, ?9, ?10, ?11, ?12, ?13);",
            statement =>
            {
                BindUid(statement, 1, uid);
                raw.sqlite3_bind_int(statement, 2, ordinal);
                raw.sqlite3_bind_text(statement, 3, name);
                BindBlob(statement, 4, publicKey);
                BindBlob(statement, 5, softFingerprint);
                BindUid(statement, 6, branchUid);
                raw.sqlite3_bind_int(statement, 7, (int)state);
                raw.sqlite3_bind_int64(statement, 8, installEpoch);
                raw.sqlite3_bind_int(statement, 9, isSelf ? 1 : 0);
                raw.sqlite3_bind_text(statement, 10, filePath ?? string.Empty);
                raw.sqlite3_bind_text(statement, 11, appVersion ?? string.Empty);
                raw.sqlite3_bind_int64(statement, 12, registeredAt);
                raw.sqlite3_bind_int(statement, 13, (int)level);
            });
        return new DeviceRecord(uid, ordinal, name, publicKey, softFingerprint, branchUid, null, state, installEpoch, isSelf);
    }

    private DeviceRecord? One(string sql, Action<sqlite3_stmt>? bind)
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle, sql);
        try
        {
            bind?.Invoke(statement);
            return SqliteCall.Step(statement, connection.Handle) ? ReadRow(statement) : null;
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    private void Execute(string sql, Action<sqlite3_stmt> bind)
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle, sql);
        try
        {
            bind(statement);
            SqliteCall.Step(statement, connection.Handle);
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    private static DeviceRecord ReadRow(sqlite3_stmt statement) =>
        new(
            Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
            raw.sqlite3_column_int(statement, 1),
            raw.sqlite3_column_text(statement, 2).utf8_to_string() ?? string.Empty,
            NullableBlob(statement, 3),
            NullableBlob(statement, 4),
            Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 5)),
            raw.sqlite3_column_type(statement, 6) == raw.SQLITE_NULL
                ? null
                : Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 6)),
            (DeviceAuthState)raw.sqlite3_column_int(statement, 7),
            raw.sqlite3_column_int64(statement, 8),
            raw.sqlite3_column_int(statement, 9) == 1);

    private static byte[]? NullableBlob(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL
            ? null
            : raw.sqlite3_column_blob(statement, index).ToArray();

    private static void BindUid(sqlite3_stmt statement, int index, Guid uid)
    {
        var bytes = new byte[16];
        Uuid7Storage.WriteBytes(uid, bytes);
        raw.sqlite3_bind_blob(statement, index, bytes);
    }

    private static void BindBlob(sqlite3_stmt statement, int index, byte[]? value)
    {
        if (value is null)
        {
            raw.sqlite3_bind_null(statement, index);
            return;
        }

        raw.sqlite3_bind_blob(statement, index, value);
    }
}
