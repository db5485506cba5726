/*
 * Chooses the backup folder by running the set-backup-folder use case through Guard. The use case
 * gets callbacks instead of values: whether the practice datastore exists, the current backup
 * folder, the data-location folder and its setter, the system clock, and whether this is a live
 * session.
 */
using TalroVia.Application.Backup;
using TalroVia.Persistence.Location;

namespace TalroVia.Composition;

/// <summary>
/// Choosing the backup folder.
/// </summary>
public sealed partial class ApplicationHost
{
    private void SetBackupFolder()
    {
        var practiceDatastorePath = Path.Combine(AppDataFolder(), DataLocation.PracticeFileName);
        // This is computed once, before Guard runs. It is true only when a datastore is open and
        // its path is the practice file.
        var isLiveSession = opened && datastorePath == practiceDatastorePath;
        // Copying the field into a local ties the callbacks to this location object, even if the
        // field is reassigned later.
        var location = dataLocation;

        Guard(
            uc.SetBackupFolder.Run,
            new SetBackupFolderArguments(
                () => File.Exists(practiceDatastorePath),
                () => BackupFolder,
                () => BackupFolder,
                () => location.Folder,
                folder => location.UseBackupFolder(folder),
                () => clock.SystemUtc,
                () => isLiveSession,
                () => BackupFolder));
    }
}
