using System.IO;
using System.Security.Cryptography;
using TalroVia.Application.Licensing;
using TalroVia.Application.Security;

namespace TalroVia.Persistence.Keyring;

/// <summary>
/// The cloud recovery secret, kept in the keyring folder: the active one in <c>cloud.recovery</c>
/// and a staged replacement in <c>cloud.recovery.pending</c> until the cloud has accepted it.
/// Both are tagged by the device keyring, and both survive a factory reset.
/// </summary>
public sealed class CloudRecoverySecretStore : ICloudRecoverySecretStore
{
    private const string ActiveFileName = "cloud.recovery";
    private const string StagedFileName = "cloud.recovery.pending";
    private const string Purpose = "talrovia.cloud-recovery-secret";
    private const int SecretLength = 32;

    private readonly string activePath;
    private readonly string stagedPath;
    private readonly IDeviceKeyring keyring;
    private readonly Lock gate = new();

    /// <summary>The secrets kept in <paramref name="keyringFolder"/>.</summary>
    public CloudRecoverySecretStore(string keyringFolder, IDeviceKeyring keyring)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyringFolder);
        ArgumentNullException.ThrowIfNull(keyring);
        activePath = Path.Combine(keyringFolder, ActiveFileName);
        stagedPath = Path.Combine(keyringFolder, StagedFileName);
        this.keyring = keyring;
    }

    /// <inheritdoc />
    public byte[] LoadOrCreate()
    {
        lock (gate)
        {
            var (probe, body) = KeyringFile.Read(activePath, Purpose, keyring);
            if (probe == DeviceKeyProbe.Readable)
            {
                return body!;
            }

            if (probe == DeviceKeyProbe.Unreadable)
            {
                throw new InvalidOperationException("The cloud recovery secret in the keyring cannot be read.");
            }

            var secret = RandomNumberGenerator.GetBytes(SecretLength);
            KeyringFile.Write(activePath, Purpose, secret, keyring);
            return secret;
        }
    }

    /// <inheritdoc />
    /// <exception cref="InvalidOperationException">No readable active secret is kept.</exception>
    public byte[] LoadActive()
    {
        var (probe, body) = KeyringFile.Read(activePath, Purpose, keyring);
        return probe == DeviceKeyProbe.Readable
            ? body!
            : throw new InvalidOperationException("No readable cloud recovery secret is kept in the keyring.");
    }

    /// <inheritdoc />
    public byte[] StageNew()
    {
        lock (gate)
        {
            var secret = RandomNumberGenerator.GetBytes(SecretLength);
            KeyringFile.Write(stagedPath, Purpose, secret, keyring);
            return secret;
        }
    }

    /// <inheritdoc />
    public bool HasStaged() => KeyringFile.Read(stagedPath, Purpose, keyring).Probe == DeviceKeyProbe.Readable;

    /// <inheritdoc />
    /// <exception cref="InvalidOperationException">No readable staged secret is kept.</exception>
    public void PromoteStaged()
    {
        lock (gate)
        {
            if (KeyringFile.Read(stagedPath, Purpose, keyring).Probe != DeviceKeyProbe.Readable)
            {
                throw new InvalidOperationException("No staged cloud recovery secret is kept in the keyring.");
            }

            File.Move(stagedPath, activePath, overwrite: true);
        }
    }
}
