using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Sync;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// Replication bookkeeping shared by the transfer's finalisation paths, so each of them
/// queues and resolves an operation one way.
/// </summary>
/// <remarks>
/// Not a separate store: it is internal and <see langword="static"/>, and holds only the
/// event insert and the writes every outcome needs. The values are the event's storage
/// form, nothing else.
/// </remarks>
[EditionFeature(Feature.MultiBranch)]
internal static class TransferReplication
{
    /// <summary>
    /// The event in which stock left the source.
    /// </summary>
    internal const int Dispatched = 1;

    /// <summary>
    /// The event in which stock arrived at the destination.
    /// </summary>
    internal const int Received = 2;

    /// <summary>
    /// Builds the <c>transfer_event</c> insert, with every value bound.
    /// </summary>
    /// <param name="eventUid">The event's own sequence element.</param>
    /// <param name="transferUid">The transfer it reports on.</param>
    /// <param name="eventKind"><see cref="Dispatched"/> or <see cref="Received"/>.</param>
    /// <param name="documentNumber">The transfer's number.</param>
    /// <param name="branchUid">The shop the event is written at.</param>
    /// <param name="actorUid">Who finalised.</param>
    /// <param name="instant">When and under what clock confidence.</param>
    /// <param name="deviceOrdinal">This device's identity in the sequence.</param>
    /// <param name="operationUid">The write it came from.</param>
    /// <returns>The row, ready to be written.</returns>
    internal static FinalisationRow EventRow(
        Guid eventUid,
        Guid transferUid,
        int eventKind,
        string documentNumber,
        Guid branchUid,
        Guid actorUid,
        StockMovementInstant instant,
        int deviceOrdinal,
        Guid operationUid)
        => new(
            """
            INSERT INTO transfer_event
              (uid, transfer_uid, event, document_number, branch_uid, user_uid, occurred_at_utc,
               business_day, sys_clock_utc, time_confidence, device_ordinal, operation_uid)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12);
            """,
            statement =>
            {
                // Placeholders are numbered, so each bind targets its column by index; the order
                // of these calls does not matter, but each index must match the ?n in the insert
                // text above.
                SecurityRowStamp.BindUid(statement, 1, eventUid);
                SecurityRowStamp.BindUid(statement, 2, transferUid);
                SQLitePCL.raw.sqlite3_bind_int(statement, 3, eventKind);
                SQLitePCL.raw.sqlite3_bind_text(statement, 4, documentNumber);
                SecurityRowStamp.BindUid(statement, 5, branchUid);
                SecurityRowStamp.BindUid(statement, 6, actorUid);
                // Both clocks are stored as Unix seconds, so any sub-second part of the instant is
                // dropped here.
                SQLitePCL.raw.sqlite3_bind_int64(statement, 7, instant.Timestamps.OccurredAtUtc.ToUnixTimeSeconds());
                SQLitePCL.raw.sqlite3_bind_int(statement, 8, instant.BusinessDay.DayNumber);
                SQLitePCL.raw.sqlite3_bind_int64(statement, 9, instant.Timestamps.SystemClockUtc.ToUnixTimeSeconds());
                // The confidence is stored as its integer value, so renumbering that enum would
                // change how existing rows read.
                SQLitePCL.raw.sqlite3_bind_int(statement, 10, (int)instant.Timestamps.Confidence);
                SQLitePCL.raw.sqlite3_bind_int(statement, 11, deviceOrdinal);
                SecurityRowStamp.BindUid(statement, 12, operationUid);
            });

    /// <summary>
    /// Queues the upstream item and resolves the operation.
    /// </summary>
    /// <param name="connection">The datastore connection.</param>
    /// <param name="oplog">The operation log.</param>
    /// <param name="ids">The identifier generator.</param>
    /// <param name="operation">The operation, still open at the call.</param>
    /// <param name="eventUid">The event that was appended.</param>
    /// <param name="occurredAt">When the operation occurred.</param>
    /// <param name="deviceOrdinal">This device's identity in the sequence.</param>
    /// <remarks>
    /// One upstream item per event.
    /// </remarks>
    internal static void Queue(
        DatastoreConnection connection,
        OplogWriter oplog,
        IIdGenerator ids,
        OpenOperation operation,
        Guid eventUid,
        DateTimeOffset occurredAt,
        int deviceOrdinal)
    {
        // The oplog append comes first because its coordinate is what the upstream item carries;
        // enqueueing before it would leave nothing to point at.
        OplogAppendResult appended = oplog.Append(
            connection,
            OplogEntityKind.TransferEvent,
            eventUid,
            operation.Key,
            occurredAt);

        // The outbox ordering value is in microseconds taken from milliseconds, so it always ends
        // in three zeros; for example 1,700,000,000,123 ms becomes 1,700,000,000,123,000.
        new OutboxRepository(connection).Enqueue(
            ids.NewId(),
            OutboxKind.LanUpstream,
            LanUpstreamItem.Encode(new LanUpstreamItem(appended.Coordinate, OplogEntityKind.TransferEvent, eventUid)),
            deviceOrdinal,
            occurredAt.ToUnixTimeMilliseconds() * 1000);

        // The operation is resolved last, with the event as its result, so it only closes once the
        // oplog entry and the outbox item are written on this connection.
        new SqliteOperationStore(connection).RecordResolution(operation.Complete(eventUid, occurredAt));
    }
}
