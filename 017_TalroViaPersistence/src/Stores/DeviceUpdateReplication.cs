using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Sync;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Stores;

/// <summary>The writes that close every device-update operation's apply branch: the oplog entry, the upstream outbox row and
/// the operation's resolution, staged on the caller's open transaction.</summary>
[EditionFeature(Feature.Devices)]
internal static class DeviceUpdateReplication
{
    /// <summary>
    /// Does not begin or commit anything; the caller's transaction must be open so the oplog entry,
    /// outbox row and resolution are kept or lost together.
    /// </summary>
    internal static void Queue(DatastoreConnection connection, OplogWriter oplog, IIdGenerator ids, OpenOperation operation,
        Guid rootUid, DateTimeOffset occurredAt, int deviceOrdinal)
    {
        var appended = oplog.Append(connection, OplogEntityKind.DeviceUpdate, rootUid, operation.Key, occurredAt);
        // The outbox row points to the oplog coordinate just appended, so the append must happen
        // first.
        new OutboxRepository(connection).Enqueue(ids.NewId(), OutboxKind.LanUpstream,
            LanUpstreamItem.Encode(new LanUpstreamItem(appended.Coordinate, OplogEntityKind.DeviceUpdate, rootUid)),
            deviceOrdinal, occurredAt.ToUnixTimeMilliseconds() * 1000L);
        new SqliteOperationStore(connection).RecordResolution(operation.Complete(rootUid, occurredAt));
    }
}
