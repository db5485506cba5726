namespace TalroVia.Persistence.Backup;

using TalroVia.Persistence.Location;

/// <summary>
/// The carried record of why a restore was staged.
/// </summary>
/// <param name="Source">A <see cref="RestoreOrigin"/> constant naming the screen or page that staged it.</param>
/// <param name="BackupFileName">The backup file staged, under its <see cref="BackupFolders"/> bare name.</param>
/// <param name="RunningVersion">The schema version of the running build at stage time (for example <c>v11</c>).</param>
/// <param name="NewerVersion">The schema version the staged backup carries, as recorded when the screen read it.</param>
/// <param name="StagedUtc">When the operator staged it.</param>
/// <param name="SignedInUid">The operator signed in at stage time, or <see langword="null"/> for none.</param>
/// <param name="SafetyBackup">The safety backup taken immediately before staging, or <see langword="null"/> for none.</param>
public sealed record RestoreOrigin(
    string Source,
    string BackupFileName,
    string RunningVersion,
    string NewerVersion,
    DateTimeOffset StagedUtc,
    Guid? SignedInUid = null,
    SafetyBackupFacts? SafetyBackup = null)
{
    /// <summary>Staged on the restore-preview screen meeting a backup's unknown version.</summary>
    public const string NewerDataScreen = "newer_data_screen";

    /// <summary>Staged on the Backup page presenting a backup's unknown version at restore time.</summary>
    public const string BackupPage = "backup_page";
}
