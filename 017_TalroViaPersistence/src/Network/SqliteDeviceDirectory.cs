using TalroVia.Application.Network;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Network;

/// <summary>
/// Commercial <see cref="IDeviceDirectory"/> over the database that owns the
/// certificate registry: on the branch server, the tills
/// admitted there.
/// </summary>
/// <remarks>
/// <para>The write is serialized through the datastore's single
/// <see cref="DatastoreWriter"/> (constitution V). The server's own device row
/// is refused before its certificate is touched.</para>
/// <para>Revocation removes the certificate and marks the device revoked; the
/// outcome is logged under <see cref="LogArea"/>.</para>
/// </remarks>
[EditionFeature(Feature.MultiTill)]
public sealed class SqliteDeviceDirectory : IDeviceDirectory
{
    /// <summary>The diagnostics area for revocation events (constitution X).</summary>
    public const string LogArea = "persistence.network.revocation";

    private readonly DatastoreWriter writer;
    private readonly IClock clock;
    private readonly ILog log;

    /// <summary>Initializes the directory over the datastore's single writer.</summary>
    /// <exception cref="ArgumentNullException">A dependency is null.</exception>
    public SqliteDeviceDirectory(DatastoreWriter writer, IClock clock, ILog log)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(log);
        this.writer = writer;
        this.clock = clock;
        this.log = log;
    }

    /// <inheritdoc />
    public async Task<DeviceRevocationOutcome> RevokeAsync(
        Guid deviceUid,
        string reason,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reason);
        // The time is read once before submission and passed to the certificate store as the
        // revocation time.
        System.DateTimeOffset revokedAt = clock.SystemUtc;
        DeviceRevocationOutcome outcome = await writer.Submit(
            connection =>
            {
                var registry = new DeviceRegistry(connection);
                DeviceRecord? device = registry.Read(deviceUid);
                if (device is null)
                {
                    return new DeviceRevocationOutcome(DeviceRevocationVerdict.UnknownDevice, string.Empty);
                }

                // The server's own device is refused before any certificate or auth state is
                // touched.
                if (device.IsSelf)
                {
                    return new DeviceRevocationOutcome(DeviceRevocationVerdict.RefusedSelf, device.Name);
                }

                var certificates = new DeviceCertificateStore(connection);
                // The device is marked revoked even when no certificate was removed. That case
                // returns AlreadyRevoked instead of Revoked.
                bool removed = certificates.Revoke(deviceUid, revokedAt, reason);
                registry.SetAuthState(deviceUid, DeviceAuthState.Revoked);
                return new DeviceRevocationOutcome(
                    removed ? DeviceRevocationVerdict.Revoked : DeviceRevocationVerdict.AlreadyRevoked,
                    device.Name);
            },
            cancellationToken).ConfigureAwait(false);
        // The outcome is logged after the submission completes. Only an actual revocation logs at
        // Warning; every other verdict logs at Info.
        log.Write(
            outcome.Verdict is DeviceRevocationVerdict.Revoked ? LogLevel.Warning : LogLevel.Info,
            LogArea,
            "device_revoked",
            [LogField.Identifier("device", deviceUid), LogField.Text("verdict", outcome.Verdict.ToString())]);
        return outcome;
    }
}
