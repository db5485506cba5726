namespace TalroVia.Persistence.Backup;

/// <summary>
/// Outcome of a verifying restore. Only Staged leaves a replacement waiting for the next launch;
/// every other value is a refusal that stages nothing.
/// </summary>
public enum RestoreVerdict
{
    /// <summary>
    /// The backup file opened, the source licence still covers it (grace aside) and it
    /// carries a record of this very backup's own taking, so the replacement is safe to
    /// stage for the next launch.
    /// </summary>
    Staged = 0,

    /// <summary>
    /// The file is not a <c>.spb</c> envelope this register can read.
    /// </summary>
    RefusedUnreadable = 1,

    /// <summary>
    /// The manifest names a format, a datastore shape or a protection version newer than
    /// this build implements. The datastore is never read in that state.
    /// </summary>
    RefusedNewerVersion = 2,

    /// <summary>
    /// The stored device record matches neither the presenting device nor any current
    /// signature of it, which says the file was taken on different hardware.
    /// </summary>
    RefusedNotVerified = 3,

    /// <summary>
    /// The acting user did not confirm the replacement, which it must before a file will
    /// be staged.
    /// </summary>
    RefusedNotConfirmed = 4,

    /// <summary>
    /// No record of this backup's own taking is anywhere in it, so there is no single
    /// cancel step to offer and the replacement is refused.
    /// </summary>
    RefusedNoPreRestoreBackup = 5,

    /// <summary>
    /// The rows could not be staged as this backup's own wire shape.
    /// </summary>
    RefusedStagingFailed = 6,

    /// <summary>
    /// The file is a training backup, and those are never restored: a training store shares
    /// no identity with the register it would replace, and the system's own takings are
    /// never cancelled, which a replacement would require. Reported as its own refusal
    /// rather than as a licence problem, because on a valid licence naming the right device
    /// it would stage and then reverse on the next launch.
    /// </summary>
    RefusedTrainingArtifact = 7,
}

/// <summary>
/// Why a backup taken before a change failed. Values start at one, and each one means the change
/// must not run.
/// </summary>
public enum PreChangeBackupFailure
{
    /// <summary>
    /// The backup folder had no room for another copy and the eviction could not free
    /// enough: the change must not run with no restore point behind it.
    /// </summary>
    NoRoom = 1,

    /// <summary>
    /// The destination was reachable but the own-identifier copy could not be written there:
    /// the change must not run with no restore point behind it.
    /// </summary>
    NotTaken = 2,

    /// <summary>
    /// The copy was written but did not reopen under its own name: the change must not run
    /// against a backup the register could not read back.
    /// </summary>
    NotVerified = 3,
}
