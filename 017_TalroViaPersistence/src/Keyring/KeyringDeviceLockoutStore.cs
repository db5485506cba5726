using System.Globalization;
using System.IO;
using TalroVia.Domain.Security;
using TalroVia.Persistence.Location;

namespace TalroVia.Persistence.Keyring;

/// <summary>
/// Per-account sign-in lockouts kept on the device, in the keyring folder (<c>lockout/</c>, one
/// note per account), so deleting the datastore does not reset them. Each record carries the
/// device uid it was written by; one carrying another device's uid, or one that cannot be read,
/// is moved aside and reported as rejected.
/// </summary>
public sealed class KeyringDeviceLockoutStore
{
    private const string FolderName = "lockout";
    private const string DeviceKey = "device_uid";
    private const string FailuresKey = "failures";
    private const string LockedUntilKey = "locked_until";
    private const string LastFailureKey = "last_failure";

    private readonly string folder;
    private readonly Guid deviceUid;

    /// <summary>The lockout records of device <paramref name="deviceUid"/> in <paramref name="keyringFolder"/>.</summary>
    public KeyringDeviceLockoutStore(string keyringFolder, Guid deviceUid)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyringFolder);
        folder = Path.Combine(keyringFolder, FolderName);
        this.deviceUid = deviceUid;
    }

    /// <summary>The record for <paramref name="userUid"/>.</summary>
    public DeviceLockoutRead Read(Guid userUid)
    {
        var path = PathFor(userUid);
        if (!File.Exists(path))
        {
            return new DeviceLockoutRead(DeviceLockoutRecordStatus.Absent, LockoutState.None);
        }

        var fields = KeyValueNote.Read(path);
        if (fields is null
            || !fields.TryGetValue(DeviceKey, out var device)
            || !Guid.TryParseExact(device, "D", out var writer) || writer != deviceUid
            || !fields.TryGetValue(FailuresKey, out var failuresText)
            || !int.TryParse(failuresText, NumberStyles.None, CultureInfo.InvariantCulture, out var failures))
        {
            SetAside(path);
            return new DeviceLockoutRead(DeviceLockoutRecordStatus.Rejected, LockoutState.None);
        }

        return new DeviceLockoutRead(
            DeviceLockoutRecordStatus.Present,
            new LockoutState(failures, Instant(fields, LockedUntilKey), Instant(fields, LastFailureKey)));
    }

    /// <summary>Records <paramref name="state"/> for <paramref name="userUid"/>; <c>false</c> when the file cannot be written.</summary>
    public bool Write(Guid userUid, LockoutState state)
    {
        var fields = new List<KeyValuePair<string, string>>
        {
            new(DeviceKey, deviceUid.ToString("D", CultureInfo.InvariantCulture)),
            new(FailuresKey, state.ConsecutiveFailures.ToString(CultureInfo.InvariantCulture)),
        };
        if (state.LockedUntilEffectiveUtc is { } until)
        {
            fields.Add(new(LockedUntilKey, KeyValueNote.FormatInstant(until)));
        }

        if (state.LastFailureAtEffectiveUtc is { } last)
        {
            fields.Add(new(LastFailureKey, KeyValueNote.FormatInstant(last)));
        }

        try
        {
            KeyValueNote.Write(PathFor(userUid), fields);
            return true;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private string PathFor(Guid userUid) =>
        Path.Combine(folder, userUid.ToString("N", CultureInfo.InvariantCulture) + ".lockout");

    private static DateTimeOffset? Instant(IReadOnlyDictionary<string, string> fields, string key) =>
        fields.TryGetValue(key, out var text) && KeyValueNote.TryParseInstant(text, out var instant) ? instant : null;

    private static void SetAside(string path)
    {
        try
        {
            File.Move(path, path + ".rejected", overwrite: true);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            // A record that cannot be moved is still treated as fresh.
        }
    }
}
