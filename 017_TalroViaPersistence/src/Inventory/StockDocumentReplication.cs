/*
 * Records a committed stock document or batch-edit event for replication, always in the same
 * order. First it appends an oplog entry keyed by the open operation. Then it enqueues a LAN
 * upstream outbox item that points at that entry's coordinate. Last, it marks the operation
 * complete with the entity's uid. Both methods work on the caller's connection and differ only in
 * the entity kind.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Sync;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Inventory;

/// <summary>A stock-document commit's replication — its `document_created` claim entry.</summary>
internal static class StockDocumentReplication
{
    /// <summary>Queue an adjustment document's claim entry + upstream dispatch; stamp resolved.</summary>
    internal static void QueueAdjustment(
        DatastoreConnection connection, OplogWriter oplog, IIdGenerator ids,
        OpenOperation operation, Guid documentUid, DateTimeOffset occurredAt, int deviceOrdinal)
    {
        // The append comes first because the outbox item needs the coordinate that this call
        // returns.
        OplogAppendResult appended = oplog.Append(
            connection, OplogEntityKind.StockDocument, documentUid, operation.Key, occurredAt);
        var outbox = new OutboxRepository(connection);
        var item = new LanUpstreamItem(appended.Coordinate, OplogEntityKind.StockDocument, documentUid);
        outbox.Enqueue(
            ids.NewId(), OutboxKind.LanUpstream, LanUpstreamItem.Encode(item),
            deviceOrdinal, occurredAt.ToUnixTimeMilliseconds() * 1000);
        // The operation is resolved with the document uid as its outcome, stamped at the same
        // occurredAt as the oplog entry.
        new SqliteOperationStore(connection).RecordResolution(operation.Complete(documentUid, occurredAt));
    }

    /// <summary>Queue a batch-edit event's claim entry + upstream dispatch; stamp resolved.</summary>
    internal static void QueueBatchEdit(
        DatastoreConnection connection, OplogWriter oplog, IIdGenerator ids,
        OpenOperation operation, Guid eventUid, DateTimeOffset occurredAt, int deviceOrdinal)
    {
        OplogAppendResult appended = oplog.Append(
            connection, OplogEntityKind.BatchEditEvent, eventUid, operation.Key, occurredAt);
        var outbox = new OutboxRepository(connection);
        var item = new LanUpstreamItem(appended.Coordinate, OplogEntityKind.BatchEditEvent, eventUid);
        outbox.Enqueue(
            ids.NewId(), OutboxKind.LanUpstream, LanUpstreamItem.Encode(item),
            deviceOrdinal, occurredAt.ToUnixTimeMilliseconds() * 1000);
        // As in the adjustment path, the event uid is stored as the operation's resolved outcome.
        new SqliteOperationStore(connection).RecordResolution(operation.Complete(eventUid, occurredAt));
    }
}
