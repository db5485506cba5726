using TalroVia.Core.Monetary;

namespace TalroVia.Application.Sales;

/// <summary>One undone return, as the void-return document records it.</summary>
public sealed record ReturnVoidRecord(
    Guid Uid,
    Guid BranchUid,
    Guid RegisterUid,
    Guid SessionUid,
    Guid ReturnUid,
    string ReturnNumber,
    string Reason,
    Guid UserUid,
    Guid ApproverUid,
    bool WasClosedSession,
    Money Total,
    Money Tax,
    DateTimeOffset OccurredAtUtc,
    DateOnly BusinessDay);
