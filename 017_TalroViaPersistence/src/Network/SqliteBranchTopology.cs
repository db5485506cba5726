using TalroVia.Application.Network;
using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using TalroVia.Persistence.Sync;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Network;

/// <summary>
/// The branch's computers as the network screen lists them: every registered device with its
/// standing, and how far this computer holds the device's own stream against what the device (or
/// a relay) last claimed. Only reads: asking for the list never starts pairing.
/// </summary>
[EditionFeature(Feature.MultiTill)]
public sealed class SqliteBranchTopology : IBranchTopologyQuery
{
    private readonly DatastoreConnection connection;
    private readonly int selfOrdinal;

    /// <param name="connection">The connection the read runs on.</param>
    /// <param name="selfOrdinal">This computer's ordinal, which marks its own row.</param>
    public SqliteBranchTopology(DatastoreConnection connection, int selfOrdinal)
    {
        ArgumentNullException.ThrowIfNull(connection);
        this.connection = connection;
        this.selfOrdinal = selfOrdinal;
    }

    /// <inheritdoc />
    public IReadOnlyList<BranchDeviceRow> Read()
    {
        var self = new DeviceRegistry(connection).ReadSelf();
        var streams = BranchStreams.Merge(
            new SqliteOplogSource(connection).Streams(),
            new SqlitePeerClaimStore(connection).All(),
            new StreamIdentity(self?.Ordinal ?? selfOrdinal, self?.InstallEpoch ?? 0L));
        var devices = CatalogRead.Many(connection, """
            SELECT uid, ordinal, name, branch_uid, register_uid, coalesce(app_version, ''), auth_state, install_epoch, is_self
            FROM device ORDER BY is_self DESC, ordinal, uid;
            """, null,
            statement => (
                Uid: Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
                Ordinal: sqlite3_column_int(statement, 1),
                Name: sqlite3_column_type(statement, 2) == SQLITE_NULL ? string.Empty : sqlite3_column_text(statement, 2).utf8_to_string(),
                Branch: CatalogRead.NullableUid(statement, 3) ?? Guid.Empty,
                Register: CatalogRead.NullableUid(statement, 4),
                AppVersion: sqlite3_column_text(statement, 5).utf8_to_string(),
                Auth: (DeviceAuthState)sqlite3_column_int(statement, 6),
                Epoch: sqlite3_column_int64(statement, 7),
                IsSelf: sqlite3_column_int(statement, 8) != 0 || sqlite3_column_int(statement, 1) == selfOrdinal));
        return [.. devices.Select(device =>
        {
            var own = streams.Where(row => row.Stream.DeviceOrdinal == device.Ordinal).ToList();
            var current = own.Where(row => row.Stream.InstallEpoch == device.Epoch).ToList();
            var state = device.IsSelf ? DeviceSyncState.ThisDevice
                : current.Count == 0 || current.All(row => row.HeldThroughSeq <= 0) ? DeviceSyncState.NeverSynced
                : current.Any(row => row.OriginClaimedLatestSeq is { } claimed && claimed > row.HeldThroughSeq) ? DeviceSyncState.Behind
                : DeviceSyncState.UpToDate;
            // The device was last heard from when it last claimed its own stream.
            long? lastSeen = own.Select(row => row.OriginClaimedAtUtc).Where(at => at is > 0).Max();
            return new BranchDeviceRow(device.Uid, device.Ordinal, device.Name, device.Branch, device.Register, device.AppVersion,
                lastSeen, state, device.Auth == DeviceAuthState.Revoked ? DeviceAuthorisation.Revoked : DeviceAuthorisation.Authorised,
                device.IsSelf, device.Epoch);
        })];
    }
}
