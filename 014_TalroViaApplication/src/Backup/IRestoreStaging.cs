using TalroVia.Core.Editions;

namespace TalroVia.Application.Backup;

/// <summary>
/// Stages a verified backup to replace the data at the next launch.
/// </summary>
[EditionFeature(Feature.BackupRestore)]
public interface IRestoreStaging
{
    /// <summary>
    /// Stages the backup at <paramref name="artifactPath"/>; <paramref name="trace"/> names who
    /// asked and the safety copy taken first.
    /// </summary>
    RestoreStagingVerdict Stage(string artifactPath, RestoreStagingTrace trace);
}
