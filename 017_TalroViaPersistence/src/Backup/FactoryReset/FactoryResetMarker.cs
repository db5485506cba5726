using System.Globalization;
using TalroVia.Persistence.Location;

namespace TalroVia.Persistence.Backup.FactoryReset;

/// <summary>
/// The factory-reset request the shop left for the next launch: <c>factory-reset.pending</c> in the
/// keyring folder, which a reset keeps (<see cref="FactoryResetInventory.KeyringKeepList"/>) so an
/// erase interrupted partway is finished at the launch after.
/// </summary>
public static class FactoryResetMarker
{
    /// <summary>The file name inside the keyring folder.</summary>
    public const string FileName = "factory-reset.pending";

    /// <summary>The only marker version this build writes and acts on.</summary>
    public const int CurrentVersion = 1;

    private const string VersionKey = "version";
    private const string CreatedKey = "created_utc";
    private const string ActorUidKey = "actor_uid";
    private const string ActorNameKey = "actor_name";
    private const string DeleteBackupsKey = "delete_backups";
    private const string LanguageKey = "language";

    /// <summary>The marker's path inside <paramref name="keyringFolder"/>.</summary>
    public static string PathFor(string keyringFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyringFolder);
        return Path.Combine(keyringFolder, FileName);
    }

    /// <summary>Writes the request, replacing any earlier marker.</summary>
    public static void Write(string keyringFolder, FactoryResetRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        KeyValueNote.Write(PathFor(keyringFolder),
        [
            new(VersionKey, request.Version.ToString(CultureInfo.InvariantCulture)),
            new(CreatedKey, KeyValueNote.FormatInstant(request.CreatedAtUtc)),
            new(ActorUidKey, request.ActorUid.ToString("D", CultureInfo.InvariantCulture)),
            new(ActorNameKey, request.ActorName.Replace('\r', ' ').Replace('\n', ' ')),
            new(DeleteBackupsKey, request.DeleteBackups ? "1" : "0"),
            new(LanguageKey, request.LanguageCode),
        ]);
    }

    /// <summary>
    /// One look at the marker. An absent file is <see cref="FactoryResetMarkerState.Absent"/>; one
    /// whose version is newer than this build's is <see cref="FactoryResetMarkerState.UnknownVersion"/>
    /// and is not parsed further; anything unreadable is <see cref="FactoryResetMarkerState.Malformed"/>.
    /// </summary>
    public static FactoryResetMarkerReading Read(string keyringFolder)
    {
        var path = PathFor(keyringFolder);
        if (!File.Exists(path))
        {
            return new FactoryResetMarkerReading(FactoryResetMarkerState.Absent, null, 0);
        }

        var fields = KeyValueNote.Read(path);
        if (fields is null
            || !fields.TryGetValue(VersionKey, out var versionText)
            || !int.TryParse(versionText, NumberStyles.None, CultureInfo.InvariantCulture, out var version)
            || version < 1)
        {
            return new FactoryResetMarkerReading(FactoryResetMarkerState.Malformed, null, 0);
        }

        if (version != CurrentVersion)
        {
            return new FactoryResetMarkerReading(FactoryResetMarkerState.UnknownVersion, null, version);
        }

        if (!fields.TryGetValue(CreatedKey, out var createdText)
            || !KeyValueNote.TryParseInstant(createdText, out var created)
            || !fields.TryGetValue(ActorUidKey, out var actorText)
            || !Guid.TryParseExact(actorText, "D", out var actorUid)
            || !fields.TryGetValue(DeleteBackupsKey, out var deleteText)
            || deleteText is not ("0" or "1"))
        {
            return new FactoryResetMarkerReading(FactoryResetMarkerState.Malformed, null, version);
        }

        var request = new FactoryResetRequest(
            version,
            created,
            actorUid,
            fields.GetValueOrDefault(ActorNameKey) ?? string.Empty,
            deleteText == "1",
            fields.GetValueOrDefault(LanguageKey) ?? string.Empty);
        return new FactoryResetMarkerReading(FactoryResetMarkerState.Valid, request, version);
    }

    /// <summary>Removes the marker together with its atomic-write leftover.</summary>
    public static void Delete(string keyringFolder)
    {
        var path = PathFor(keyringFolder);
        File.Delete(path + ".tmp");
        File.Delete(path);
    }
}
