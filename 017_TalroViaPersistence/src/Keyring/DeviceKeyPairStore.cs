using System.IO;
using System.Security.Cryptography;
using TalroVia.Application.Security;

namespace TalroVia.Persistence.Keyring;

/// <summary>
/// This device's own signing key pair (P-256), kept in the keyring folder as <c>device.ecdsa</c>:
/// the private key in PKCS#8 form, tagged by the device keyring. The public half is what the
/// device registers under and what its signatures are checked against.
/// </summary>
public sealed class DeviceKeyPairStore
{
    /// <summary>The key pair's file name inside the keyring folder.</summary>
    public const string FileName = "device.ecdsa";

    private const string Purpose = "talrovia.device-key-pair";

    private readonly string path;
    private readonly IDeviceKeyring keyring;
    private readonly Lock gate = new();

    /// <summary>The key pair kept in <paramref name="keyringFolder"/>, tagged by <paramref name="keyring"/>.</summary>
    public DeviceKeyPairStore(string keyringFolder, IDeviceKeyring keyring)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyringFolder);
        ArgumentNullException.ThrowIfNull(keyring);
        path = Path.Combine(keyringFolder, FileName);
        this.keyring = keyring;
    }

    /// <summary>Whether the private key is there and readable, without creating one.</summary>
    public DeviceKeyProbe ProbePrivateKey()
    {
        var (probe, body) = KeyringFile.Read(path, Purpose, keyring);
        if (probe != DeviceKeyProbe.Readable)
        {
            return probe;
        }

        using var key = Import(body!);
        return key is null ? DeviceKeyProbe.Unreadable : DeviceKeyProbe.Readable;
    }

    /// <summary>The private key, or <c>null</c> when there is none or it cannot be read.</summary>
    public ECDsa? LoadPrivateKey()
    {
        var (probe, body) = KeyringFile.Read(path, Purpose, keyring);
        return probe == DeviceKeyProbe.Readable ? Import(body!) : null;
    }

    /// <summary>
    /// The public key (SubjectPublicKeyInfo), creating the pair on first use; <c>null</c> when a
    /// key file exists but cannot be read, which is never silently replaced.
    /// </summary>
    public byte[]? LoadOrCreatePublicKey()
    {
        lock (gate)
        {
            var (probe, body) = KeyringFile.Read(path, Purpose, keyring);
            if (probe == DeviceKeyProbe.Readable)
            {
                using var existing = Import(body!);
                return existing?.ExportSubjectPublicKeyInfo();
            }

            if (probe == DeviceKeyProbe.Unreadable)
            {
                return null;
            }

            using var created = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            KeyringFile.Write(path, Purpose, created.ExportPkcs8PrivateKey(), keyring);
            return created.ExportSubjectPublicKeyInfo();
        }
    }

    private static ECDsa? Import(byte[] pkcs8)
    {
        var key = ECDsa.Create();
        try
        {
            key.ImportPkcs8PrivateKey(pkcs8, out _);
            return key;
        }
        catch (CryptographicException)
        {
            key.Dispose();
            return null;
        }
    }
}
