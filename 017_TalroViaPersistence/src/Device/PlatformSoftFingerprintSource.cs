using TalroVia.Application.Onboarding.Access;

namespace TalroVia.Persistence.Device;

/// <summary>
/// This computer's soft fingerprint, from its readings: platform, the hashed installation id, the
/// operating system, the processor, the memory rounded to whole GiB and the maker and model.
/// </summary>
public sealed class PlatformSoftFingerprintSource : ISoftFingerprintSource
{
    private readonly IPlatformReadings readings;

    public PlatformSoftFingerprintSource(IPlatformReadings readings) =>
        this.readings = readings ?? throw new ArgumentNullException(nameof(readings));

    public TalroVia.Application.Onboarding.Access.SoftFingerprint Read()
    {
        var installation = MachineSignalHash.Compute(readings.Platform, MachineSignalHash.InstallationId, readings.InstallationId);
        // Rounded to the nearest GiB, as SoftFingerprint.Compute rounds it.
        var memoryGib = (int)((readings.InstalledMemoryBytes + (1L << 29)) >> 30);
        return new TalroVia.Application.Onboarding.Access.SoftFingerprint(
            readings.Platform,
            installation is null ? null : installation,
            readings.OsVersion,
            readings.ProcessorModel,
            readings.ProcessorCores,
            memoryGib,
            readings.SystemManufacturer.Length == 0 ? null : readings.SystemManufacturer,
            readings.SystemModel.Length == 0 ? null : readings.SystemModel);
    }
}
