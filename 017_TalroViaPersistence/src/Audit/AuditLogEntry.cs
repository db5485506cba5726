using TalroVia.Core.Auditing;
using TalroVia.Core.Time;

namespace TalroVia.Persistence.Audit;

/// <summary>
/// One committed audit row, as read back out of the audit table. Values are already decoded
/// (UUIDs as .NET Guids, enum texts as the Core enums, documents as the committed bytes)
/// so a caller never re-parses a column.
/// </summary>
public sealed record AuditLogEntry(
    long Seq,
    Guid Uid,
    AuditAction Action,
    AuditEntityType EntityType,
    Guid? EntityUid,
    Guid ActorUid,
    Guid? ApproverUid,
    string Reason,
    Guid BranchUid,
    Guid? RegisterUid,
    int DeviceOrdinal,
    string AppVersion,
    AuditOnlineState OnlineState,
    DocumentTimestamps Timestamps,
    byte[] BeforeValue,
    byte[] AfterValue)
{
    /// <summary>Recomputed from Action.</summary>
    public AuditCategory Category => AuditActions.CategoryOf(Action);
}
