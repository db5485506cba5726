using TalroVia.Core.Editions;

namespace TalroVia.Application.Backup;

/// <summary>
/// What started a backup. Stored as its number in the backup history, so the values never change.
/// </summary>
[EditionFeature(Feature.Backup)]
public enum BackupTrigger
{
    /// <summary>Someone asked for it.</summary>
    Manual = 1,

    /// <summary>The backup schedule took it, with no user behind it.</summary>
    Scheduled = 2,

    /// <summary>The safety copy taken before a restore replaces the data.</summary>
    BeforeRestore = 3,
}
