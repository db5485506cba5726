/*
 * Builds a single AuditEntry from the caller's identifiers, values and timestamps, then hands it
 * to AuditChain.Append on the same connection. Guids and the boot session become new 16-byte
 * arrays, and clock readings become microsecond integers.
 */
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Sales;

/// <summary>
/// Chains one audit row for a sales document written outside a sale draft (a return, a void),
/// on the caller's connection so it commits or rolls back with the document.
/// </summary>
internal static class DocumentAudit
{
    /// <summary>
    /// Optional identifiers are signalled with Guid.Empty: an empty approver or register is stored
    /// as null, while a null reason is stored as an empty string.
    /// </summary>
    internal static void Append(
        DatastoreConnection connection, IIdGenerator ids, AuditTerminal terminal, DocumentTimestamps timestamps,
        Guid actorUid, Guid approverUid, Guid branchUid, Guid registerUid, AuditAction action,
        AuditEntityType entityType, Guid entityUid, AuditValue before, AuditValue after, string reason = "")
    {
        // Category is derived from the action, so callers pass only the action. Wall-clock times
        // are whole milliseconds scaled to microseconds, so 1,500 ms becomes 1,500,000, and
        // MonoTicks drops any fractional microsecond in the cast.
        var entry = new AuditEntry
        {
            Uid = Storage(ids.NewId()),
            Category = (int)AuditActions.CategoryOf(action),
            Action = (int)action,
            EntityType = (int)entityType,
            EntityUid = Storage(entityUid),
            ActorUid = Storage(actorUid),
            ApproverUid = approverUid == Guid.Empty ? null : Storage(approverUid),
            BeforeValue = before.ToStorage(),
            AfterValue = after.ToStorage(),
            Reason = reason ?? string.Empty,
            BranchUid = Storage(branchUid),
            RegisterUid = registerUid == Guid.Empty ? null : Storage(registerUid),
            AppVersion = terminal.AppVersion,
            OnlineState = 3,
            DeviceOrdinal = terminal.DeviceOrdinal,
            OccurredAtUtc = timestamps.OccurredAtUtc.ToUnixTimeMilliseconds() * 1000,
            SysClockUtc = timestamps.SystemClockUtc.ToUnixTimeMilliseconds() * 1000,
            BootSessionId = SessionBytes(timestamps.Monotonic.Session),
            MonoTicks = (long)timestamps.Monotonic.Elapsed.TotalMicroseconds,
            TimeConfidence = (int)timestamps.Confidence,
        };
        AuditChain.Append(connection, entry);
    }

    /// <summary>
    /// Allocates a new buffer on each call, so every column gets its own array, filled by
    /// Uuid7Storage.WriteBytes.
    /// </summary>
    private static byte[] Storage(Guid id)
    {
        var bytes = new byte[16];
        Uuid7Storage.WriteBytes(id, bytes);
        return bytes;
    }

    /// <summary>
    /// Uses the same pattern for the boot session, which writes its own 16 bytes.
    /// </summary>
    private static byte[] SessionBytes(BootSessionId session)
    {
        var bytes = new byte[16];
        session.WriteBytes(bytes);
        return bytes;
    }
}
