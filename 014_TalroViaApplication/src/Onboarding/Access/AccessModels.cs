/*
 * Immutable records describe a device and its machine signals for an identify request, which
 * bundles the Google token, the device, the hashed signals and the product edition. Each override
 * of ToString keeps its text form to a few identifying fields.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// The hashed machine signals sent with a request.
/// </summary>
public sealed record MachineSignalHashes(
    AccessPlatform Platform,
    ReadOnlyMemory<byte>? InstallationId,
    ReadOnlyMemory<byte>? HardwareId,
    ReadOnlyMemory<byte>? SystemDiskId);

/// <summary>
/// Plain machine details beside an optional installation ID.
/// </summary>
public sealed record SoftFingerprint(
    AccessPlatform Platform,
    ReadOnlyMemory<byte>? InstallationId,
    string OsVersion,
    string ProcessorModel,
    int ProcessorCores,
    int MemoryGib,
    string? SystemManufacturer = null,
    string? SystemModel = null);

public sealed record AccessDevice(
    Guid DeviceId,
    ReadOnlyMemory<byte> PublicKeySpki,
    ReadOnlyMemory<byte> RecoverySecret,
    string AppVersion,
    AccessPlatform Platform,
    string OsVersion)
{
    /// <summary>
    /// Only DeviceId and Platform are written, so the key, recovery secret and versions stay out of
    /// text output.
    /// </summary>
    public override string ToString() =>
        FormattableString.Invariant($"{nameof(AccessDevice)} {{ {nameof(DeviceId)} = {DeviceId}, {nameof(Platform)} = {Platform} }}");
}

/// <summary>
/// The text form leaves out the Google ID token.
/// </summary>
public sealed record IdentifyRequest(
    string GoogleIdToken,
    AccessDevice Device,
    MachineSignalHashes MachineSignals,
    ProductEdition Edition)
{
    /// <summary>
    /// Device is formatted through its own override, and the machine signals are left out.
    /// </summary>
    public override string ToString() =>
        FormattableString.Invariant($"{nameof(IdentifyRequest)} {{ {nameof(Device)} = {Device}, {nameof(Edition)} = {Edition} }}");
}
