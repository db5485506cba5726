namespace TalroVia.Application.Sync;

/// <summary>
/// One Recall's bid for a hold this device does not own.
/// </summary>
public sealed record ClaimRequest(
    Guid HeldOrderUid,
    int DeviceOrdinal,
    Guid UserUid,
    long InstallEpoch = 0);

/// <summary>
/// How the claim went — and what the retake confirmation must name.
/// </summary>
/// <remarks>
/// The holder's till number, when known, is what the retake confirmation names.
/// </remarks>
public sealed record ClaimOutcome(
    ClaimVerdict Verdict,
    int? HolderDeviceOrdinal = null,
    Guid? HolderUserUid = null,
    long Fence = 0,
    long HolderInstallEpoch = 0)
{
    /// <summary>
    /// May the caller reconstruct and resume the hold in its own cart?
    /// </summary>
    /// <remarks>
    /// Only for a hold this device was granted or already holds.
    /// </remarks>
    public bool MayResume => Verdict is ClaimVerdict.Granted or ClaimVerdict.AlreadyHeld;
}
