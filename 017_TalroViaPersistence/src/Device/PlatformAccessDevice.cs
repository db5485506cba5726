/*
 * Describes this computer to the cloud's access calls without caching anything. Each call to
 * IdentifyRequest creation or to ReadAsync builds the device description through Device().
 * Device() calls both delegates, recovery.LoadOrCreate() and the platform readings again, and
 * reads the signal and fingerprint sources fresh. Device() throws when the computer has no uid or
 * no key. EnsureDeviceKey checks the same two conditions in the same order and returns a failure
 * code instead, so callers can check it before building a request.
 */
using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Editions;
using TalroVia.Persistence.Keyring;

namespace TalroVia.Persistence.Device;

/// <summary>
/// This computer as the cloud's access calls describe it: its device uid, public key, recovery
/// secret, version and platform, with the machine signals and soft fingerprint read fresh for each
/// request.
/// </summary>
public sealed class PlatformAccessDevice : IIdentifyRequestFactory, IAccessDeviceFacts
{
    /// <summary>
    /// Held as delegates rather than values, so a registration or key created after construction is
    /// seen by the next call.
    /// </summary>
    private readonly Func<Guid?> deviceUid;
    private readonly Func<byte[]?> loadOrCreatePublicKey;
    private readonly CloudRecoverySecretStore recovery;
    private readonly IPlatformReadings readings;
    private readonly IMachineSignalSource signals;
    private readonly ISoftFingerprintSource fingerprint;
    private readonly string appVersion;
    private readonly ProductEdition edition;

    public PlatformAccessDevice(Func<Guid?> deviceUid, Func<byte[]?> loadOrCreatePublicKey, CloudRecoverySecretStore recovery,
        IPlatformReadings readings, IMachineSignalSource signals, ISoftFingerprintSource fingerprint, string appVersion,
        ProductEdition edition)
    {
        ArgumentNullException.ThrowIfNull(deviceUid);
        ArgumentNullException.ThrowIfNull(loadOrCreatePublicKey);
        ArgumentNullException.ThrowIfNull(recovery);
        ArgumentNullException.ThrowIfNull(readings);
        ArgumentNullException.ThrowIfNull(signals);
        ArgumentNullException.ThrowIfNull(fingerprint);
        this.deviceUid = deviceUid;
        this.loadOrCreatePublicKey = loadOrCreatePublicKey;
        this.recovery = recovery;
        this.readings = readings;
        this.signals = signals;
        this.fingerprint = fingerprint;
        // A null app version is sent as the empty string rather than rejected.
        this.appVersion = appVersion ?? string.Empty;
        this.edition = edition;
    }

    public Task<IdentifyRequest> CreateAsync(string googleIdToken, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(googleIdToken);
        cancellationToken.ThrowIfCancellationRequested();
        // Cancellation is checked only once, before the synchronous build, and the result is
        // wrapped in an already completed task; Device() can still throw InvalidOperationException
        // here.
        return Task.FromResult(new IdentifyRequest(googleIdToken, Device(), signals.Read(), edition));
    }

    /// <summary>Ready once the computer is registered and its key pair can be loaded or made.</summary>
    public DeviceKeyCheck EnsureDeviceKey() =>
        deviceUid() is null ? DeviceKeyCheck.Failed("device.not_registered")
        : loadOrCreatePublicKey() is null ? DeviceKeyCheck.Failed("device.key_unavailable")
        : DeviceKeyCheck.Ready;

    public Task<AccessDeviceFacts> ReadAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new AccessDeviceFacts(Device(), fingerprint.Read(), signals.Read()));
    }

    private AccessDevice Device()
    {
        // Throws where EnsureDeviceKey would return "device.not_registered"; the key check below
        // matches "device.key_unavailable".
        var uid = deviceUid() ?? throw new InvalidOperationException("This computer is not registered as a device yet.");
        var publicKey = loadOrCreatePublicKey() ?? throw new InvalidOperationException("This computer's device key cannot be loaded.");
        return new AccessDevice(uid, publicKey, recovery.LoadOrCreate(), appVersion, readings.Platform, readings.OsVersion);
    }
}
