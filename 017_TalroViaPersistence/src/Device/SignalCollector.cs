using TalroVia.Application.Onboarding.Access;

namespace TalroVia.Persistence.Device;
/// <summary>
/// Collects one platform's stable signals and the non-secret fact values that may be stored
/// beside a registration.
/// </summary>
public interface IMachineSignalSource
{
    /// <summary>
    /// Returns hashes rather than raw readings, per the MachineSignalHashes type.
    /// </summary>
    MachineSignalHashes Read();
}
/// <summary>
/// The hardware readings supplied by the platform layer.
/// </summary>
public interface IPlatformReadings
{
    /// <summary>
    /// Raw readings. The signal source turns these into the hashes that Read returns.
    /// </summary>
    AccessPlatform Platform { get; }

    string InstallationId { get; }

    string OsVersion { get; }

    string ProcessorModel { get; }

    int ProcessorCores { get; }

    long InstalledMemoryBytes { get; }

    string SystemManufacturer { get; }

    string SystemModel { get; }
}
/// <summary>
/// Machine facts exposed by the runtime.
/// </summary>
public interface IMachineFacts
{
    /// <summary>
    /// Runtime-reported counterparts of the platform readings above.
    /// </summary>
    int ProcessorCount { get; }

    long TotalMemoryBytes { get; }

    int OperatingSystemMajorVersion { get; }

    string ProcessArchitecture { get; }
}

/// <summary>
/// Values start at one, so an unset zero is never read as Self.
/// </summary>
public enum DeviceAuthState
{
    Self = 1,
    Authorised = 2,
    Revoked = 3,
}

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.NetworkAccess)]
public enum PeerVersionOutcome
{
    /// <summary>
    /// Values start at one, so a zero default matches no outcome.
    /// </summary>
    NotAdmitted = 1,
    Unchanged = 2,
    Changed = 3,
}
