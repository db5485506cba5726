/*
 * Turns one trade-in step into an audit entry and appends it to the audit chain through the
 * caller's connection. The entry takes its ids and times from the write context, the branch and
 * register from the sale draft, and the app version and device ordinal from the terminal. Each
 * Guid goes to storage as a newly filled 16-byte array.
 */
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Application.Sales;
using TalroVia.Core.Time;
using TalroVia.Persistence.Finalisation;

namespace TalroVia.Persistence.Sales;

[EditionFeature(Feature.Laybyes)]
internal static class TradeInAudit
{
    internal static void Append(DatastoreConnection connection, SaleDraft draft, SaleWriteContext context,
        AuditTerminal terminal, AuditAction action, AuditEntityType entityType, Guid entityUid,
        AuditValue before, AuditValue after, Guid? approverUid = null)
    {
        // Wall-clock times are stored in microseconds by multiplying milliseconds by 1000, so
        // 1,700,000,000,123 ms becomes 1,700,000,000,123,000 and any sub-millisecond part is lost.
        // The monotonic reading keeps full microseconds. An empty register Guid is stored as null.
        var entry = new AuditEntry
        {
            Uid = Storage(context.Ids.NewId()),
            Category = (int)AuditActions.CategoryOf(action),
            Action = (int)action,
            EntityType = (int)entityType,
            EntityUid = Storage(entityUid),
            ActorUid = Storage(context.UserUid),
            ApproverUid = approverUid is { } approver ? Storage(approver) : null,
            BeforeValue = before.ToStorage(),
            AfterValue = after.ToStorage(),
            BranchUid = Storage(draft.BranchUid),
            RegisterUid = draft.RegisterUid == Guid.Empty ? null : Storage(draft.RegisterUid),
            AppVersion = terminal.AppVersion,
            OnlineState = 3,
            DeviceOrdinal = terminal.DeviceOrdinal,
            OccurredAtUtc = context.Timestamps.OccurredAtUtc.ToUnixTimeMilliseconds() * 1000,
            SysClockUtc = context.Timestamps.SystemClockUtc.ToUnixTimeMilliseconds() * 1000,
            BootSessionId = SessionBytes(context.Timestamps.Monotonic.Session),
            MonoTicks = (long)context.Timestamps.Monotonic.Elapsed.TotalMicroseconds,
            TimeConfidence = (int)context.Timestamps.Confidence,
        };
        AuditChain.Append(connection, entry);
    }

    /// <summary>
    /// Each call allocates a new array, so entries never share id buffers.
    /// </summary>
    private static byte[] Storage(Guid id)
    {
        var bytes = new byte[16];
        Uuid7Storage.WriteBytes(id, bytes);
        return bytes;
    }

    private static byte[] SessionBytes(BootSessionId session)
    {
        var bytes = new byte[16];
        session.WriteBytes(bytes);
        return bytes;
    }
}
