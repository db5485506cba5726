using System.IO;
using System.Security.Cryptography;
using TalroVia.Application.Security;

namespace TalroVia.Persistence.Keyring;

/// <summary>
/// The branch authority's private key, held only by the coordinating machine, in the keyring
/// folder as <c>branch-authority.ecdsa</c> (PKCS#8, tagged by the device keyring). A client
/// machine holds none.
/// </summary>
public sealed class BranchAuthorityKeyStore
{
    /// <summary>The key's file name inside the keyring folder.</summary>
    public const string FileName = "branch-authority.ecdsa";

    private const string Purpose = "talrovia.branch-authority-key";

    private readonly string path;
    private readonly IDeviceKeyring keyring;

    /// <summary>The authority key kept in <paramref name="keyringFolder"/>.</summary>
    public BranchAuthorityKeyStore(string keyringFolder, IDeviceKeyring keyring)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyringFolder);
        ArgumentNullException.ThrowIfNull(keyring);
        path = Path.Combine(keyringFolder, FileName);
        this.keyring = keyring;
    }

    /// <summary>The authority's private key, or <c>null</c> when this machine holds none or it cannot be read.</summary>
    /// <summary>Keeps <paramref name="key"/> as this computer's branch authority key, sealed like every keyring file.</summary>
    public void Save(ECDsa key)
    {
        ArgumentNullException.ThrowIfNull(key);
        KeyringFile.Write(path, Purpose, key.ExportPkcs8PrivateKey(), keyring);
    }

    public ECDsa? Load()
    {
        var (probe, body) = KeyringFile.Read(path, Purpose, keyring);
        if (probe != DeviceKeyProbe.Readable)
        {
            return null;
        }

        var key = ECDsa.Create();
        try
        {
            key.ImportPkcs8PrivateKey(body, out _);
            return key;
        }
        catch (CryptographicException)
        {
            key.Dispose();
            return null;
        }
    }
}
