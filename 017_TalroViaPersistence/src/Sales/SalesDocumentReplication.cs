/*
 * Queues a committed sales document for replication in a fixed order. It appends an oplog entry
 * under the caller's operation key, then enqueues a LanUpstream outbox item built from that
 * entry's coordinate, the entity kind and the root uid, then records the open operation's
 * resolution. QueueVoid, QueueReturnVoid and QueueReturn differ only in the entity kind they pass.
 * QueueKhata also inserts the khata_document row first. The class holds no state, so every call
 * receives its connection, oplog writer and id generator.
 */
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Sync;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Sales;

/// <summary>
/// Queues a locally committed sales document for replication: appends its oplog entry,
/// enqueues the matching outbox row and completes the caller's operation, all on the
/// connection that wrote the document.
/// </summary>
internal static class SalesDocumentReplication
{
    internal static void QueueVoid(
        DatastoreConnection connection, OplogWriter oplog, IIdGenerator ids, DocumentOperation operation,
        Guid voidUid, DateTimeOffset occurredAt, int deviceOrdinal)
    {
        // The append must come first because Enqueue needs the coordinate it returns.
        OplogAppendResult entry = oplog.Append(connection, OplogEntityKind.SaleVoid, voidUid, operation.Key, occurredAt);
        Enqueue(connection, ids, entry, OplogEntityKind.SaleVoid, voidUid, occurredAt, deviceOrdinal);
        Complete(connection, operation, voidUid, occurredAt);
    }

    internal static void QueueReturnVoid(
        DatastoreConnection connection, OplogWriter oplog, IIdGenerator ids, DocumentOperation operation,
        Guid voidUid, DateTimeOffset occurredAt, int deviceOrdinal)
    {
        OplogAppendResult entry =
            oplog.Append(connection, OplogEntityKind.SaleReturnVoid, voidUid, operation.Key, occurredAt);
        Enqueue(connection, ids, entry, OplogEntityKind.SaleReturnVoid, voidUid, occurredAt, deviceOrdinal);
        Complete(connection, operation, voidUid, occurredAt);
    }

    internal static void QueueReturn(
        DatastoreConnection connection, OplogWriter oplog, IIdGenerator ids, DocumentOperation operation,
        Guid returnUid, DateTimeOffset occurredAt, int deviceOrdinal)
    {
        OplogAppendResult entry =
            oplog.Append(connection, OplogEntityKind.SaleReturn, returnUid, operation.Key, occurredAt);
        Enqueue(connection, ids, entry, OplogEntityKind.SaleReturn, returnUid, occurredAt, deviceOrdinal);
        Complete(connection, operation, returnUid, occurredAt);
    }

    internal static void QueueKhata(
        DatastoreConnection connection, OplogWriter oplog, IIdGenerator ids, DocumentOperation operation,
        KhataDocumentRoot entry, DateTimeOffset occurredAt, int deviceOrdinal)
    {
        // Placeholders ?1 to ?9 match the bind indexes below. business_day is stored as a day
        // number and occurred_at_utc as microseconds.
        SecurityRowStamp.Execute(connection, """
            INSERT INTO khata_document (
              uid, customer_uid, entry_type, reverses_uid, document_number,
              business_day, device_ordinal, occurred_at_utc, operation_uid)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9);
            """, statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, entry.Uid);
            SecurityRowStamp.BindUid(statement, 2, entry.CustomerUid);
            SQLitePCL.raw.sqlite3_bind_int(statement, 3, entry.EntryType);
            // reverses_uid may be absent, so it goes through the nullable binder rather than
            // BindUid.
            CatalogRead.BindNullableUid(statement, 4, entry.ReversesUid);
            SQLitePCL.raw.sqlite3_bind_text(statement, 5, entry.DocumentNumber);
            // DayNumber counts days from 0001-01-01, so that date binds as 0 and 0001-01-02 binds
            // as 1.
            SQLitePCL.raw.sqlite3_bind_int(statement, 6, entry.BusinessDay.DayNumber);
            SQLitePCL.raw.sqlite3_bind_int(statement, 7, deviceOrdinal);
            SQLitePCL.raw.sqlite3_bind_int64(statement, 8, SecurityRowStamp.ToMicroseconds(occurredAt));
            // Stores the caller's operation key on the row, the same key the oplog entry below is
            // appended under.
            SecurityRowStamp.BindUid(statement, 9, operation.Key.Value);
        });
        // The oplog entry, the outbox item and the resolution all use the new row's uid as their
        // root.
        OplogAppendResult oplogEntry =
            oplog.Append(connection, OplogEntityKind.KhataJournal, entry.Uid, operation.Key, occurredAt);
        Enqueue(connection, ids, oplogEntry, OplogEntityKind.KhataJournal, entry.Uid, occurredAt, deviceOrdinal);
        Complete(connection, operation, entry.Uid, occurredAt);
    }

    private static void Enqueue(
        DatastoreConnection connection, IIdGenerator ids, OplogAppendResult entry,
        OplogEntityKind kind, Guid rootUid, DateTimeOffset occurredAt, int deviceOrdinal)
    {
        // The repository is built per call over the given connection, so the outbox row lands on
        // the same connection as the document.
        var outbox = new OutboxRepository(connection);
        byte[] item = LanUpstreamItem.Encode(new LanUpstreamItem(entry.Coordinate, kind, rootUid));
        // The timestamp is Unix milliseconds scaled to microseconds, so sub-millisecond parts are
        // dropped: an instant 1500.7 ms after the epoch becomes 1,500,000.
        outbox.Enqueue(
            ids.NewId(), OutboxKind.LanUpstream, item, deviceOrdinal,
            occurredAt.ToUnixTimeMilliseconds() * 1000L);
    }

    /// <remarks>
    /// An operation without an open operation to complete records nothing; otherwise its
    /// resolution is recorded on the connection that wrote <c>rootUid</c>.
    /// </remarks>
    private static void Complete(
        DatastoreConnection connection, DocumentOperation operation, Guid rootUid, DateTimeOffset occurredAt)
    {
        // Without an open operation, the oplog and outbox rows are the only records this call
        // leaves.
        if (operation.Completes is null)
        {
            return;
        }
        new SqliteOperationStore(connection).RecordResolution(operation.Completes.Complete(rootUid, occurredAt));
    }
}
