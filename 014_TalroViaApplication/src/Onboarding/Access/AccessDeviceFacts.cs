using TalroVia.Domain.Security;

namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// One device's contribution to an access check-in — the device plus the soft
/// fingerprint and machine-signal hashes.
/// </summary>
public sealed record AccessDeviceFacts(
    AccessDevice Device,
    SoftFingerprint SoftFingerprint,
    MachineSignalHashes MachineSignals);
