using TalroVia.Core.Editions;

namespace TalroVia.Application.Backup;

/// <summary>
/// How a request to restore a backup ended. The numbering is the datastore's own restore verdict,
/// so the store's answer passes through unchanged; only <see cref="Staged"/> leaves a replacement
/// waiting for the next launch.
/// </summary>
[EditionFeature(Feature.BackupRestore)]
public enum RestoreStagingVerdict
{
    /// <summary>The replacement is staged for the next launch.</summary>
    Staged = 0,

    /// <summary>The file is not a backup this register can read.</summary>
    Unreadable = 1,

    /// <summary>The backup was made by a newer version than this one.</summary>
    NotRestorable = 2,

    /// <summary>The backup did not pass verification.</summary>
    NotVerified = 3,

    /// <summary>The confirmation word was not typed.</summary>
    NotConfirmed = 4,

    /// <summary>The safety copy taken before a restore could not be made.</summary>
    NoSafetyBackup = 5,

    /// <summary>The replacement could not be staged.</summary>
    Failed = 6,

    /// <summary>The file is a practice backup, and those never replace the live data.</summary>
    TrainingArtifact = 7,
}
