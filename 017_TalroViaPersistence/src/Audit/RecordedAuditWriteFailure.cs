using TalroVia.Core.Auditing;
using TalroVia.Core.Time;

namespace TalroVia.Persistence.Audit;

/// <summary>
/// A persisted audit-write failure with the device ordinal and timestamps it was recorded under.
/// <paramref name="Acknowledged"/>: whether this occurrence is already known to be handled.
/// </summary>
public sealed record RecordedAuditWriteFailure(
    AuditWriteFailure Failure, int DeviceOrdinal, DocumentTimestamps Timestamps, bool Acknowledged);
