using TalroVia.Application.Licensing;
using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The licence's device binding kept as one file in the keyring folder. An absent file reads as
/// no binding, which the licence service treats as no licence (or a corrupted one beside a token).
/// </summary>
[EditionFeature(Feature.Licensing)]
public sealed class FileLicenceDeviceBindingStore : ILicenceDeviceBindingStore
{
    private readonly string path;

    /// <param name="keyringFolder">The keyring folder the file sits in.</param>
    /// <param name="fileName">The binding file's name.</param>
    public FileLicenceDeviceBindingStore(string keyringFolder, string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyringFolder);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        path = System.IO.Path.Combine(keyringFolder, fileName);
    }

    /// <summary>The kept binding; <see langword="null"/> when no binding file is there.</summary>
    public byte[]? Load() => LicenceFile.Read(path);

    /// <summary>Keeps <paramref name="binding"/> in place of any binding kept before.</summary>
    public void Save(ReadOnlySpan<byte> binding) => LicenceFile.Write(path, binding);
}
