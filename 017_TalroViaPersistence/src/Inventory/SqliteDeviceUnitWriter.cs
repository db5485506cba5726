/*
 * Writes a correction to a device's serial row and inserts the serial_event rows that record it,
 * inside one IMMEDIATE transaction run through the datastore writer. Each save method first stamps
 * its event drafts with one clock instant, business day and new ids. If replication is set up and
 * there are events, it then opens a journal operation and runs a guarded UPDATE; zero changed rows
 * rolls back and reports NotInExpectedState. On a Written outcome with an operation, the events
 * carry its key and an oplog entry is queued before commit. Any outcome that does not commit
 * abandons the operation, so UseReplication must precede saves meant to replicate.
 */
using System.Globalization;
using System.Text.Json;
using TalroVia.Application.Inventory;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Sync;
using TalroVia.Core.Time;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Inventory;

/// <summary>Writes a device's corrected row together with the events recording the correction,
/// in one transaction. When replication is in use, the events carry the operation's key.</summary>
[EditionFeature(Feature.MultiBranch)]
public sealed class SqliteDeviceUnitWriter : IDeviceUnitWriter
{
    /// <summary>
    /// The ten positional parameters are bound in this order by EventRow; document_uid and
    /// operation_uid receive SQL NULL when absent.
    /// </summary>
    private const string InsertEvent = """
        INSERT INTO serial_event (uid, serial_uid, kind, at_utc, business_day, actor, note, facts_json, document_uid, operation_uid)
        VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10);
        """;

    /// <summary>
    /// The update applies only while the device is in a held state or sold (consumed); any other state
    /// changes no row and the write reports NotInExpectedState.
    /// </summary>
    private static readonly string InstalledOnSql = FormattableString.Invariant(
        $"""
        UPDATE serial SET facts_json = ?2
        WHERE uid = ?1 AND state IN ({string.Join(", ", SerialStateRules.Held.Append(SerialState.Sold).Select(
            state => ((int)state).ToString(CultureInfo.InvariantCulture)))});
        """);

    private readonly DatastoreWriter writer;
    private readonly IClock clock;
    private readonly IIdGenerator ids;
    /// <summary>
    /// A factory rather than a calendar, called on each Stamp so the calendar in effect at write
    /// time decides the business day.
    /// </summary>
    private readonly Func<BusinessDayCalendar> calendar;

    /// <summary>
    /// Both stay null until UseReplication runs; while either is null Open returns no operation and
    /// nothing is queued.
    /// </summary>
    private OperationJournal? journal;
    private OplogWriter? oplog;
    /// <summary>
    /// Passed to the journal when opening an operation and to the replication queue with each
    /// entry.
    /// </summary>
    private int deviceOrdinal;

    public SqliteDeviceUnitWriter(DatastoreWriter writer, IClock clock, IIdGenerator ids,
        Func<BusinessDayCalendar> calendar)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(calendar);
        this.writer = writer;
        this.clock = clock;
        this.ids = ids;
        this.calendar = calendar;
    }

    /// <summary>Makes later writes open an operation in the journal and queue an oplog entry for it.</summary>
    public void UseReplication(OperationJournal operations, OplogWriter oplogWriter, int ordinal)
    {
        ArgumentNullException.ThrowIfNull(operations);
        ArgumentNullException.ThrowIfNull(oplogWriter);
        // A later call replaces these settings; an operation already opened keeps the journal it
        // was opened in.
        journal = operations;
        oplog = oplogWriter;
        deviceOrdinal = ordinal;
    }

    /// <inheritdoc />
    public DeviceWriteResult SaveFacts(Serial after, Guid actor, IReadOnlyList<DeviceEventDraft> events)
    {
        ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(events);

        // Stamping and opening the operation happen before the transaction, so the event time and
        // operation time both come from the clock ahead of the write.
        var stamped = Stamp(after.Uid, actor, events);
        var operation = Open(stamped);
        return InTransaction(operation, stamped, connection =>
        {
            // The SQL and its conditions come from SqliteSerialStore; this method only checks how
            // many rows it changed.
            var update = SqliteSerialStore.UpdateFactsRow(after);
            SecurityRowStamp.Execute(connection, update.Sql, update.Bind);
            // Zero changed rows means the row was missing or no longer matched the update's
            // conditions, so the work returns NotInExpectedState and the transaction rolls back without events.
            if (SQLitePCL.raw.sqlite3_changes(connection.Handle) <= 0) return DeviceWriteResult.NotInExpectedState;
            return Append(connection, stamped, operation);
        });
    }

    /// <inheritdoc />
    public DeviceWriteResult SaveInstalledOn(Serial after, Guid actor, IReadOnlyList<DeviceEventDraft> events)
    {
        ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(events);

        var stamped = Stamp(after.Uid, actor, events);
        var operation = Open(stamped);
        return InTransaction(operation, stamped, connection =>
        {
            // The state list is fixed inside InstalledOnSql, so only the uid (?1) and new facts
            // JSON (?2) are bound.
            SecurityRowStamp.Execute(connection, InstalledOnSql, statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, after.Uid);
                SQLitePCL.raw.sqlite3_bind_text(statement, 2, after.FactsJson);
            });
            if (SQLitePCL.raw.sqlite3_changes(connection.Handle) <= 0) return DeviceWriteResult.NotInExpectedState;
            return Append(connection, stamped, operation);
        });
    }

    /// <inheritdoc />
    public DeviceWriteResult Check(Serial after, Guid actor, IReadOnlyList<DeviceEventDraft> events)
    {
        ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(events);

        var stamped = Stamp(after.Uid, actor, events);
        var operation = Open(stamped);
        return InTransaction(operation, stamped, connection =>
        {
            var update = SqliteSerialStore.UpdateFactsRow(after);
            // The state guard makes this a compare-and-set: only a device still to be checked becomes
            // available, so two concurrent checks cannot both succeed.
            SecurityRowStamp.Execute(connection, """
                UPDATE serial SET state = ?2 WHERE uid = ?1 AND state = ?3;
                """, statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, after.Uid);
                SQLitePCL.raw.sqlite3_bind_int(statement, 2, (int)SerialState.InStock);
                SQLitePCL.raw.sqlite3_bind_int(statement, 3, (int)SerialState.ToCheck);
            });
            // The facts UPDATE below runs only after this state move matched, and its change count
            // is not checked, so Written follows once the guard passed.
            if (SQLitePCL.raw.sqlite3_changes(connection.Handle) == 0) return DeviceWriteResult.NotInExpectedState;

            SecurityRowStamp.Execute(connection, update.Sql, update.Bind);
            return Append(connection, stamped, operation);
        });
    }

    /// <inheritdoc />
    public DeviceWriteResult MoveState(Guid serialUid, SerialState fromState, SerialState toState,
        Guid actor, DeviceEventDraft move)
    {
        ArgumentNullException.ThrowIfNull(move);
        // Both states must satisfy IsHeld; otherwise it throws before any stamping, operation or
        // transaction.
        if (!SerialStateRules.IsHeld(fromState) || !SerialStateRules.IsHeld(toState))
        {
            throw new ArgumentException(
                "A state move that writes no stock movement is between two states the shop holds (INV-VAL-013).",
                nameof(toState));
        }

        // The single draft always yields one event, so an operation opens whenever replication is
        // configured.
        var stamped = Stamp(serialUid, actor, [move]);
        var operation = Open(stamped);
        return InTransaction(operation, stamped, connection =>
        {
            SecurityRowStamp.Execute(connection, """
                UPDATE serial SET state = ?2 WHERE uid = ?1 AND state = ?3;
                """, statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, serialUid);
                SQLitePCL.raw.sqlite3_bind_int(statement, 2, (int)toState);
                SQLitePCL.raw.sqlite3_bind_int(statement, 3, (int)fromState);
            });
            if (SQLitePCL.raw.sqlite3_changes(connection.Handle) <= 0) return DeviceWriteResult.NotInExpectedState;
            return Append(connection, stamped, operation);
        });
    }

    /// <summary>
    /// Builds an insert for one event; callers without replication leave operationUid null so
    /// operation_uid is stored as NULL.
    /// </summary>
    internal static FinalisationRow EventRow(DeviceEvent evt, Guid? operationUid = null)
    {
        ArgumentNullException.ThrowIfNull(evt);
        return new FinalisationRow(InsertEvent, statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, evt.Uid);
            SecurityRowStamp.BindUid(statement, 2, evt.SerialUid);
            SQLitePCL.raw.sqlite3_bind_int(statement, 3, (int)evt.Kind);
            // Time is stored as a 64-bit microsecond count and the business day as its integer
            // DayNumber.
            SQLitePCL.raw.sqlite3_bind_int64(statement, 4, SecurityRowStamp.ToMicroseconds(evt.At));
            SQLitePCL.raw.sqlite3_bind_int(statement, 5, evt.BusinessDay.DayNumber);
            SecurityRowStamp.BindUid(statement, 6, evt.Actor);
            // A null note is stored as an empty string rather than NULL.
            SQLitePCL.raw.sqlite3_bind_text(statement, 7, evt.Note ?? string.Empty);
            // Blank or whitespace facts, such as "  ", are stored as "{}".
            SQLitePCL.raw.sqlite3_bind_text(statement, 8,
                string.IsNullOrWhiteSpace(evt.FactsJson) ? "{}" : evt.FactsJson);
            if (evt.DocumentUid is { } document) SecurityRowStamp.BindUid(statement, 9, document);
            else SQLitePCL.raw.sqlite3_bind_null(statement, 9);
            CatalogRead.BindNullableUid(statement, 10, operationUid);
        });
    }

    internal DeviceEvent[] Stamp(Guid serialUid, Guid actor, IReadOnlyList<DeviceEventDraft> drafts)
    {
        // Empty drafts return at once without reading the clock or calendar; Open then yields no
        // operation and Append inserts nothing, yet the guarded UPDATE still runs.
        if (drafts.Count == 0) return [];

        // Every event from one call shares this instant and its business day.
        var at = clock.Effective;
        var day = calendar().DayOf(at);
        return drafts.Select(draft => new DeviceEvent(ids.NewId(), serialUid, draft.Kind, at, day,
            actor, (draft.Note ?? string.Empty).Trim(), draft.FactsJson, draft.DocumentUid)).ToArray();
    }

    private OpenOperation? Open(DeviceEvent[] events)
    {
        if (journal is null || oplog is null || events.Length == 0) return null;
        return journal.Open(deviceOrdinal, OplogEntityKind.SerialEvent, clock.Effective);
    }

    private static DeviceWriteResult Append(DatastoreConnection connection, DeviceEvent[] events,
        OpenOperation? operation)
    {
        foreach (var evt in events)
        {
            // With no operation this passes null, leaving operation_uid NULL.
            var row = EventRow(evt, operation?.Key.Value);
            SecurityRowStamp.Execute(connection, row.Sql, row.Bind);
        }
        // Written is returned even when the event list is empty.
        return DeviceWriteResult.Written;
    }

    /// <summary>One transaction around the correction, its events and the operation's oplog entry.</summary>
    private DeviceWriteResult InTransaction(OpenOperation? operation, DeviceEvent[] events,
        Func<DatastoreConnection, DeviceWriteResult> work)
    {
        DeviceWriteResult result;
        try
        {
            // Blocks the calling thread until the writer has run the work and returned its
            // outcome.
            result = writer.Submit(connection =>
            {
                // IMMEDIATE takes the write lock at the start, so no other writer can change the
                // row between the guarded UPDATE and the event inserts.
                SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
                try
                {
                    var outcome = work(connection);

                    // The queued entry uses the first event's uid; an operation exists only when
                    // events is non-empty, so events[0] is present.
                    if (outcome == DeviceWriteResult.Written && operation is not null && oplog is not null)
                    {
                        DeviceUpdateReplication.Queue(connection, oplog, ids, operation, events[0].Uid,
                            clock.Effective, deviceOrdinal);
                    }

                    // A NotInExpectedState outcome rolls back here rather than throwing, so the caller receives
                    // the result and the operation is abandoned below.
                    SqliteCall.Execute(connection.Handle, outcome == DeviceWriteResult.Written ? "COMMIT;" : "ROLLBACK;");
                    return outcome;
                }
                catch
                {
                    // An exception from the work or the queueing undoes everything in the
                    // transaction before it propagates.
                    SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                    throw;
                }
            }).GetAwaiter().GetResult();
        }
        catch
        {
            // Any failure, including the rethrow above, gives up the operation before the
            // exception reaches the caller.
            Abandon(operation);
            throw;
        }

        // A write that did not commit gives up its operation.
        if (result != DeviceWriteResult.Written) Abandon(operation);
        return result;
    }

    private void Abandon(OpenOperation? operation)
    {
        // Does nothing when no operation was opened or replication was never configured.
        if (operation is not null && journal is not null) journal.Abandon(operation, clock.Effective);
    }
}
