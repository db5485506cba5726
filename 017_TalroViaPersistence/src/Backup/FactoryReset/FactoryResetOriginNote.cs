using System.Globalization;
using TalroVia.Persistence.Location;

namespace TalroVia.Persistence.Backup.FactoryReset;

/// <summary>
/// The factory-reset origin file (<c>factory-reset.origin</c>) in the data folder: written once the
/// erase is complete, read at each launch and deleted only after the fresh store has recorded it.
/// <c>key=value</c> lines in the shared note format; a note that is unreadable or incomplete reads
/// as none.
/// </summary>
public static class FactoryResetOriginNote
{
    /// <summary>The machine-local file name of the note.</summary>
    public const string FileName = "factory-reset.origin";

    private const string ActorUidKey = "actor_uid";
    private const string ActorNameKey = "actor_name";
    private const string RequestedKey = "requested_utc";
    private const string DeletedBackupsKey = "deleted_backups";

    /// <summary>Writes the note into <paramref name="folder"/>, replacing any earlier one.</summary>
    public static void Write(string folder, FactoryResetOrigin origin)
    {
        ArgumentNullException.ThrowIfNull(folder);
        ArgumentNullException.ThrowIfNull(origin);
        KeyValueNote.Write(Path.Combine(folder, FileName),
        [
            new(ActorUidKey, origin.ActorUid.ToString("D", CultureInfo.InvariantCulture)),
            // A name is one line in the note; a line break inside it becomes a space.
            new(ActorNameKey, origin.ActorName.Replace('\r', ' ').Replace('\n', ' ')),
            new(RequestedKey, KeyValueNote.FormatInstant(origin.RequestedUtc)),
            new(DeletedBackupsKey, origin.DeletedBackups ? "1" : "0"),
        ]);
    }

    /// <summary>
    /// The note in <paramref name="folder"/>; <see langword="null"/> when it is absent, unreadable
    /// or lacks the uid or the request instant.
    /// </summary>
    public static FactoryResetOrigin? Read(string folder)
    {
        ArgumentNullException.ThrowIfNull(folder);
        var fields = KeyValueNote.Read(Path.Combine(folder, FileName));
        if (fields is null
            || !fields.TryGetValue(ActorUidKey, out var uidText)
            || !Guid.TryParseExact(uidText, "D", out var actorUid)
            || !fields.TryGetValue(RequestedKey, out var requestedText)
            || !KeyValueNote.TryParseInstant(requestedText, out var requested))
        {
            return null;
        }

        return new FactoryResetOrigin(
            actorUid,
            fields.GetValueOrDefault(ActorNameKey) ?? string.Empty,
            requested,
            fields.GetValueOrDefault(DeletedBackupsKey) == "1");
    }

    /// <summary>Removes the note together with its atomic-write leftover.</summary>
    public static void Delete(string folder)
    {
        ArgumentNullException.ThrowIfNull(folder);
        var path = Path.Combine(folder, FileName);
        File.Delete(path + ".tmp");
        File.Delete(path);
    }
}
