namespace TalroVia.Application.Printing;

/// <summary>
/// The record of a reprint — who printed the copy, which copy it was, and whether it was beyond the
/// free limit.
/// </summary>
public readonly record struct ReprintRecord(
    Guid Uid,
    Guid DocumentUid,
    string? BusinessNumber,
    Guid ActorUid,
    int CopyNumber,
    bool WasVoided,
    bool BeyondLimit,
    DateTimeOffset OccurredAt);
