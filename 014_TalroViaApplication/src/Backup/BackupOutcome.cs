using TalroVia.Core.Editions;

namespace TalroVia.Application.Backup;

/// <summary>
/// How one backup attempt ended. Stored as its number in the backup history, so the values never
/// change.
/// </summary>
[EditionFeature(Feature.Backup)]
public enum BackupOutcome
{
    /// <summary>The attempt has started and not finished.</summary>
    Running = 0,

    /// <summary>No usable copy was made.</summary>
    Failed = 1,

    /// <summary>A copy was made and read back: a restore may use it.</summary>
    Verified = 2,

    /// <summary>A copy was made but could not be confirmed by reading it back.</summary>
    Unchecked = 3,

    /// <summary>The archiver's name for <see cref="Unchecked"/>: taken, but it failed verification.</summary>
    VerificationFailed = Unchecked,
}
