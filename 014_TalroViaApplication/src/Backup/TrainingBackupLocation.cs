using TalroVia.Core.Editions;

namespace TalroVia.Application.Backup;

/// <summary>
/// Where practice backups live: the same folder layout, one folder down.
/// </summary>
[EditionFeature(Feature.BackupRestore)]
public static class TrainingBackupLocation
{
    /// <summary>One place, so the switch and anything that reads it cannot drift apart.</summary>
    public const string FolderName = "training";

    /// <summary>
    /// The practice folder beneath the given backup folder.
    /// </summary>
    public static string FolderFor(string backupFolder)
    {
        // Throws on null, empty or whitespace, unlike IsPracticeArtifact, which returns false for
        // those.
        ArgumentException.ThrowIfNullOrWhiteSpace(backupFolder);
        return Path.Combine(backupFolder, FolderName);
    }

    /// <summary>
    /// Whether this ARTIFACT sits under the practice folder. LOCATION is the only discriminator
    /// used.
    /// </summary>
    public static bool IsPracticeArtifact(string artifactPath, string backupFolder)
    {
        // Missing input is treated as "not practice" rather than as an error.
        if (string.IsNullOrWhiteSpace(artifactPath) || string.IsNullOrWhiteSpace(backupFolder))
        {
            return false;
        }

        return ResolvesUnder(artifactPath, FolderFor(backupFolder));
    }

    private static bool ResolvesUnder(string candidatePath, string folder)
    {
        string full;
        string root;

        try
        {
            // Resolves relative segments such as "..", so a path that walks out of the practice
            // folder is not counted as inside it.
            full = Path.GetFullPath(candidatePath);
            root = Path.GetFullPath(folder);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path that cannot be resolved is treated as outside the folder.
            return false;
        }

        // Ordinal and case-insensitive, on windows and linux: F:\Backups and f:\backups are the
        // same folder. The trailing separator is what stops /data/backups from accepting
        // /data/backups-evil as "under" it.
        root = Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar;
        // The folder itself, without a trailing separator, does not count as under it; only
        // entries inside do.
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
}
