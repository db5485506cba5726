using TalroVia.Persistence.Location;

namespace TalroVia.Persistence.Backup.FactoryReset;

/// <summary>
/// The device's own uid, carried in the keyring folder so that it survives a factory reset.
/// </summary>
public static class DeviceCarry
{
    /// <summary>The file name the uid is carried in, inside the keyring folder.</summary>
    public const string FileName = "device.carry";

    private const string UidKey = "device_uid";

    /// <summary>
    /// The path is derived from the folder alone, so Write, TryRead, Exists and Delete all agree on
    /// one location.
    /// </summary>
    public static string PathFor(string keyringFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyringFolder);

        return Path.Combine(keyringFolder, FileName);
    }

    /// <summary>
    /// Writes the carry file.
    /// </summary>
    public static void Write(string keyringFolder, Guid deviceUid)
    {
        // The empty Guid is rejected here and again in TryRead, so a zeroed value never
        // round-trips as a device identity.
        if (deviceUid == Guid.Empty)
        {
            throw new ArgumentException("An empty device uid would be adopted as an identity.", nameof(deviceUid));
        }

        // Invariant "D" form (hyphenated, no braces) is the only form TryRead accepts, so both
        // sides must keep the same format.
        KeyValueNote.Write(PathFor(keyringFolder), [new KeyValuePair<string, string>(UidKey, deviceUid.ToString("D", System.Globalization.CultureInfo.InvariantCulture))]);
    }

    /// <summary>
    /// True with the uid only when the file exists, carries the expected key and parses.
    /// </summary>
    public static bool TryRead(string keyringFolder, out Guid deviceUid)
    {
        deviceUid = Guid.Empty;

        var values = KeyValueNote.Read(PathFor(keyringFolder));
        if (values is null || !values.TryGetValue(UidKey, out var raw))
        {
            return false;
        }

        // A file that parses to the empty Guid reads as absent rather than as a valid uid.
        return Guid.TryParseExact(raw, "D", out deviceUid) && deviceUid != Guid.Empty;
    }

    public static bool Exists(string keyringFolder) => File.Exists(PathFor(keyringFolder));

    /// <summary>
    /// Removes the carry file together with its atomic-write leftover.
    /// </summary>
    public static void Delete(string keyringFolder)
    {
        var path = PathFor(keyringFolder);
        // The ".tmp" leftover goes first; deleting a missing file does not throw, so either may
        // already be gone.
        File.Delete(path + ".tmp");
        File.Delete(path);
    }
}
