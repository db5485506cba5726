namespace TalroVia.Application.Sync;

/// <summary>
/// Remembers which device holds which ticket in which branch - across pushes, where the requests themselves do not last.
/// </summary>
public interface IClaimRegistry
{
    /// <summary>Offers a claim, and is told whether it wins</summary>
    ClaimOutcome Claim(ClaimRequest request);

    /// <summary>Gives a claim back - what applying a standing or held ticket's own change does, since the number is free again</summary>
    /// <returns><c>true</c> if one was recorded against that device; nothing is wrong when the answer is otherwise</returns>
    bool Release(Guid heldOrderUid, int deviceOrdinal);
}

/// <summary>How a claim on a ticket fared</summary>
public enum ClaimVerdict
{
    /// <summary>
    /// Numbered from 1. AlreadyHeld and HeldByAnother both mean the ticket is taken, but only the
    /// first means it is taken by this device.
    /// </summary>
    Granted = 1,
    AlreadyHeld = 2,
    HeldByAnother = 3,
    /// <summary>
    /// Kept apart from HeldByAnother. This device does not lose the ticket; the claim could not be
    /// decided.
    /// </summary>
    CoordinatorUnreachable = 4
}
