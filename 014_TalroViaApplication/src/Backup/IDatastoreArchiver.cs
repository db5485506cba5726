using TalroVia.Core.Editions;

namespace TalroVia.Application.Backup;

/// <summary>
/// Takes a copy of the datastore to a file and reads it back before reporting it.
/// </summary>
[EditionFeature(Feature.Backup)]
public interface IDatastoreArchiver
{
    /// <summary>
    /// Writes the copy to <paramref name="artifactPath"/>. A failure is reported as the outcome,
    /// not thrown.
    /// </summary>
    ArchiveOutcome Archive(string artifactPath);
}
