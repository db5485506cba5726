using TalroVia.Core.Editions;

namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// What the desktop posts when it checks the device back in with the cloud — the one
/// "are you still authorised?" conversation. It binds the request to the device: the cloud
/// confirms the fingerprint still matches the one on record and renews the token.
/// </summary>
/// <param name="HeldTokenId">The licence-token id the device holds, telling the cloud which credential to renew — absent on the first request of a new install.</param>
/// <param name="SoftFingerprint">The coarse install fingerprint the cloud matches against the registered device's.</param>
/// <param name="AppVersion">The desktop's installed version.</param>
/// <param name="Reason">Why this check-in was made.</param>
/// <param name="Edition">The product edition this desktop belongs to.</param>
/// <param name="MachineSignals">Hashes of non-removable component identifiers. <see langword="null"/> when machine binding is skipped.</param>
public sealed record CheckInRequest(
    Guid? HeldTokenId,
    SoftFingerprint SoftFingerprint,
    string AppVersion,
    CheckInReason Reason,
    ProductEdition Edition,
    MachineSignalHashes? MachineSignals = null);
