using System.IO;
using TalroVia.Application.Licensing;
using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// A licence token kept as one file in the keyring folder. It only keeps the bytes the licence
/// service saved: a file that is absent reads as no token (the service reports the licence as
/// missing), never as a token of its own making.
/// </summary>
[EditionFeature(Feature.Licensing)]
public sealed class FileLicenceTokenStore : ILicenceTokenStore
{
    private readonly string path;

    /// <param name="keyringFolder">The keyring folder the file sits in.</param>
    /// <param name="fileName">The token file's name (the main and the aside token use two names).</param>
    public FileLicenceTokenStore(string keyringFolder, string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyringFolder);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        path = Path.Combine(keyringFolder, fileName);
    }

    /// <summary>The kept token; <see langword="null"/> when no token file is there.</summary>
    public byte[]? Load() => LicenceFile.Read(path);

    /// <summary>Keeps <paramref name="tokenBytes"/> in place of any token kept before.</summary>
    public void Save(ReadOnlySpan<byte> tokenBytes) => LicenceFile.Write(path, tokenBytes);

    /// <summary>Removes the kept token.</summary>
    public void Delete()
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
