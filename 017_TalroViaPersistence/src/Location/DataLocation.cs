using System.IO;

namespace TalroVia.Persistence.Location;

/// <summary>
/// The one data folder a launch runs on, and the places derived from it: the datastore file, the
/// keyring, the backups and the logs. Every path is under <see cref="Folder"/>, so two instances
/// given two data folders never share a datastore, a device key or a log.
/// </summary>
/// <param name="Folder">The absolute data folder the guard accepted.</param>
public sealed record DataLocation(string Folder)
{
    /// <summary>The datastore file's name inside the data folder.</summary>
    public const string DatastoreFileName = "talrovia.db";

    /// <summary>The practice (training) datastore's file name.</summary>
    public const string PracticeFileName = "talrovia-practice.db";

    /// <summary>The keyring folder's name: device key, pepper, carried device uid, install anchor.</summary>
    public const string KeyringFolderName = "TalroVia-Keyring";

    /// <summary>The datastore file.</summary>
    public string DatastorePath => Path.Combine(Folder, DatastoreFileName);

    /// <summary>The keyring folder.</summary>
    public string KeyringFolder => Path.Combine(Folder, KeyringFolderName);

    /// <summary>The backup folder: the one named in <c>backup-folder.txt</c>, else <c>backups</c> under the data folder.</summary>
    public string BackupFolder
    {
        get
        {
            var chosen = Path.Combine(Folder, "backup-folder.txt");
            if (File.Exists(chosen))
            {
                var named = File.ReadAllText(chosen).Trim();
                if (named.Length > 0 && Path.IsPathFullyQualified(named))
                {
                    return named;
                }
            }

            return Path.Combine(Folder, "backups");
        }
    }

    /// <summary>
    /// Names <paramref name="folder"/> as the backup folder: written to <c>backup-folder.txt</c>, so
    /// the next read of <see cref="BackupFolder"/> returns it.
    /// </summary>
    public void UseBackupFolder(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, "backup-folder.txt"), Path.GetFullPath(folder));
    }

    /// <summary>The log folder.</summary>
    public string LogFolder => Path.Combine(Folder, "logs");

    /// <summary>
    /// Whether <paramref name="folder"/> is reached across the network: a UNC path, or a drive the
    /// operating system reports as a network drive.
    /// </summary>
    public static bool IsNetworkLocation(string folder)
    {
        ArgumentNullException.ThrowIfNull(folder);
        return FolderSafetyClassifier.IsUncPath(folder)
            || new MachineVolumeFacts().DriveTypeOf(folder) == DriveType.Network;
    }
}
