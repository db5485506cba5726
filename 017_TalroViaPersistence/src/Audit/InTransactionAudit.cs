/*
 * Turns one audit event, its stamps and the terminal's identity into an AuditEntry and appends it
 * to the chain on a connection whose transaction the caller already holds. AuditWriterService uses
 * Map for every entry of its batches, so rows appended here and rows from the background writer
 * have the same shape.
 */
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Audit;

/// <summary>Appends one audit event inside a transaction that is already owned by its caller.</summary>
public sealed class InTransactionAudit
{
    private readonly IIdGenerator ids;
    private readonly AuditTerminal terminal;

    /// <summary>Initializes a new synchronous audit appender.</summary>
    public InTransactionAudit(IIdGenerator ids, AuditTerminal terminal)
    {
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(terminal);
        this.ids = ids;
        this.terminal = terminal;
    }

    /// <summary>Appends the event on the supplied connection. Does not begin or commit a transaction.</summary>
    public void Append(DatastoreConnection connection, AuditEvent auditEvent, DocumentTimestamps timestamps)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(auditEvent);
        // Commit and rollback stay with the caller, so this row lives or dies with the caller's
        // own changes. A fresh uid is drawn on every call.
        AuditChain.Append(connection, Map(auditEvent, timestamps, terminal, ids.NewId()));
    }

    /// <summary>
    /// Wall-clock times are taken as whole Unix milliseconds and scaled by
    /// AuditWriter.MicrosecondsPerMillisecond, which drops their sub-millisecond part. MonoTicks
    /// keeps the monotonic reading in whole microseconds, truncated. Absent entity, approver and
    /// register uids become null, and the category is derived from the action.
    /// </summary>
    internal static AuditEntry Map(AuditEvent e, DocumentTimestamps timestamps, AuditTerminal terminal, Guid uid)
        => new()
        {
            Uid = ToStorage(uid),
            Category = (int)AuditActions.CategoryOf(e.Action),
            Action = (int)e.Action,
            EntityType = (int)e.EntityType,
            EntityUid = e.EntityUid is { } entityUid ? ToStorage(entityUid) : null,
            ActorUid = ToStorage(e.ActorUid),
            ApproverUid = e.ApproverUid is { } approverUid ? ToStorage(approverUid) : null,
            BeforeValue = e.BeforeValue.ToStorage(),
            AfterValue = e.AfterValue.ToStorage(),
            Reason = e.Reason,
            BranchUid = ToStorage(e.BranchUid),
            RegisterUid = e.RegisterUid is { } registerUid ? ToStorage(registerUid) : null,
            AppVersion = terminal.AppVersion,
            OnlineState = (int)e.OnlineState,
            DeviceOrdinal = terminal.DeviceOrdinal,
            OccurredAtUtc =
                timestamps.OccurredAtUtc.ToUnixTimeMilliseconds() * AuditWriter.MicrosecondsPerMillisecond,
            SysClockUtc = timestamps.SystemClockUtc.ToUnixTimeMilliseconds() * AuditWriter.MicrosecondsPerMillisecond,
            BootSessionId = SessionBytes(timestamps.Monotonic.Session),
            MonoTicks = (long)timestamps.Monotonic.Elapsed.TotalMicroseconds,
            TimeConfidence = (int)timestamps.Confidence,
        };

    /// <summary>
    /// Packs the uid into Uuid7Storage's fixed-length byte form for a blob column.
    /// </summary>
    private static byte[] ToStorage(Guid id)
    {
        var bytes = new byte[Core.Identity.Uuid7Storage.ByteLength];
        Core.Identity.Uuid7Storage.WriteBytes(id, bytes);
        return bytes;
    }

    private static byte[] SessionBytes(BootSessionId session)
    {
        var bytes = new byte[BootSessionId.ByteLength];
        session.WriteBytes(bytes);
        return bytes;
    }
}
