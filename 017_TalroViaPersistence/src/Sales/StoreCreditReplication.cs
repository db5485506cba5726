namespace TalroVia.Persistence.Sales;

using System;
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Sync;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

/// <summary>Records ONE book entry and queues it — the shared tail of every credit-issuing write: the oplog row, the
/// Upstream queue item the connector PUSHes, and the Operation stamped done.</summary>
[EditionFeature(Feature.StoreCredit)]
internal static class StoreCreditReplication
{
    /// <summary>Appends the entry to the oplog, enqueues it for upstream replication and records the operation as
    /// complete.</summary>
    internal static void Queue(DatastoreConnection connection, OplogWriter oplog, IIdGenerator ids, OpenOperation operation, Guid entryUid, DateTimeOffset occurredAt, int deviceOrdinal)
    {
        // The oplog append comes first because its coordinate is what the upstream queue item
        // carries.
        var appended = oplog.Append(connection, OplogEntityKind.StoreCreditEntry, entryUid, operation.Key, occurredAt);
        new OutboxRepository(connection).Enqueue(ids.NewId(), OutboxKind.LanUpstream,
            LanUpstreamItem.Encode(new LanUpstreamItem(appended.Coordinate, OplogEntityKind.StoreCreditEntry, entryUid)), deviceOrdinal, occurredAt.ToUnixTimeMilliseconds() * 1000L);
        // The operation is stamped complete with the entry uid only after the entry is logged and
        // queued.
        new SqliteOperationStore(connection).RecordResolution(operation.Complete(entryUid, occurredAt));
    }
}
