using TalroVia.Core.Editions;

namespace TalroVia.Application.Backup;

/// <summary>
/// Decides whether the practice datastore is taken along with a backup.
/// </summary>
[EditionFeature(Feature.BackupRestore)]
public sealed class PracticeBackupSource
{
    public PracticeBackupSource(
        Func<bool> included,
        Func<bool> practiceDataExists,
        IDatastoreArchiver archiver)
    {
        ArgumentNullException.ThrowIfNull(included);
        ArgumentNullException.ThrowIfNull(practiceDataExists);
        ArgumentNullException.ThrowIfNull(archiver);

        this.included = included;
        exists = practiceDataExists;
        Archiver = archiver;
    }

    private readonly Func<bool> included;
    private readonly Func<bool> exists;

    public IDatastoreArchiver Archiver { get; }

    /// <summary>
    /// Taken only when it is included and there is practice data to take.
    /// </summary>
    public bool ShouldTake()
    {
        // included is checked first, so the existence probe is skipped when practice data is not
        // included.
        return included() && exists();
    }
}
