using System.Globalization;
using System.IO;
using TalroVia.Persistence.Location;

namespace TalroVia.Persistence.Device;

/// <summary>
/// The install epoch kept in the keyring folder (<c>device.epoch</c>), outside the datastore, so a
/// restored or replaced datastore can never hand out an epoch this machine has already used. A
/// factory reset keeps it.
/// </summary>
public sealed class InstallEpochAnchor
{
    /// <summary>The anchor's file name inside the keyring folder.</summary>
    public const string FileName = "device.epoch";

    private const string EpochKey = "install_epoch";

    private readonly string path;

    /// <summary>The anchor in <paramref name="keyringFolder"/>.</summary>
    public InstallEpochAnchor(string keyringFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyringFolder);
        path = Path.Combine(keyringFolder, FileName);
    }

    /// <summary>The recorded epoch, or <c>null</c> when none is recorded or the file does not parse.</summary>
    public long? Read()
    {
        var fields = KeyValueNote.Read(path);
        return fields is not null
            && fields.TryGetValue(EpochKey, out var text)
            && long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var epoch)
            && epoch > 0
                ? epoch
                : null;
    }

    /// <summary>Records <paramref name="epoch"/>.</summary>
    public void Write(long epoch)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(epoch);
        KeyValueNote.Write(path, [new KeyValuePair<string, string>(EpochKey, epoch.ToString(CultureInfo.InvariantCulture))]);
    }
}
