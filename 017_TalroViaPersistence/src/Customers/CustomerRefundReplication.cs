/*
 * Queues a customer refund for sync by appending it to the oplog, enqueueing a LAN upstream outbox
 * item that carries the append's coordinate, and recording the operation as complete, all on the
 * caller's connection.
 */
namespace TalroVia.Persistence.Customers;

using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Sync;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

/// <summary>
/// The queue step of a customer refund - one OplogWriter append + outbox + resolution.
/// </summary>
[EditionFeature(Feature.Sync)]
internal static class CustomerRefundReplication
{
    internal static void Queue(
        DatastoreConnection connection,
        OplogWriter oplog,
        IIdGenerator ids,
        OpenOperation operation,
        Guid refundUid,
        DateTimeOffset occurredAt,
        int deviceOrdinal)
    {
        OplogAppendResult queued = oplog.Append(
            connection, OplogEntityKind.CustomerRefund, refundUid, operation.Key, occurredAt);
        // This needs queued.Coordinate, so it must follow the append. The last argument is the
        // Unix time in milliseconds times 1000, so 1,500 ms gives 1,500,000.
        new OutboxRepository(connection).Enqueue(
            ids.NewId(), OutboxKind.LanUpstream,
            LanUpstreamItem.Encode(new LanUpstreamItem(
                queued.Coordinate, OplogEntityKind.CustomerRefund, refundUid)),
            deviceOrdinal,
            occurredAt.ToUnixTimeMilliseconds() * 1000L);
        new SqliteOperationStore(connection)
            .RecordResolution(operation.Complete(refundUid, occurredAt));
    }
}
