using TalroVia.Core.Auditing;

namespace TalroVia.Persistence.Audit;

/// <summary>
/// How many audited actions of a given kind an actor did, with the given approver.
/// </summary>
public sealed record AuditTally(AuditAction Action, Guid ActorUid, Guid? ApproverUid, int Count);
