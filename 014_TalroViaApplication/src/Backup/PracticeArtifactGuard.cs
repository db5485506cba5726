using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Backup;

/// <summary>
/// Refuses to put a practice artifact back as the live datastore.
/// </summary>
[EditionFeature(Feature.BackupRestore)]
public sealed class PracticeArtifactGuard
{
    private readonly Func<bool> targetIsLive;
    private readonly Func<string> backupFolder;

    public PracticeArtifactGuard(Func<bool> targetIsLiveFolder, Func<string> backupFolder)
    {
        ArgumentNullException.ThrowIfNull(targetIsLiveFolder);
        ArgumentNullException.ThrowIfNull(backupFolder);

        targetIsLive = targetIsLiveFolder;
        this.backupFolder = backupFolder;
    }

    /// <summary>True when the restore would put practice bytes back in real mode.</summary>
    public bool Refuses(string artifactPath)
    {
        // Only a live target is guarded; restoring into a practice target is always allowed here.
        if (!targetIsLive())
        {
            return false;
        }

        // The backup folder is read at each call, so a changed setting takes effect without
        // rebuilding the guard.
        return TrainingBackupLocation.IsPracticeArtifact(artifactPath, backupFolder());
    }
}
