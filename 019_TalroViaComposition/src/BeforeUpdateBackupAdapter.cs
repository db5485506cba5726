/*
 * Takes the backup before an update: ensures the location's backup folder exists, archives the
 * data store into a file named for the target version and UTC time, and turns the archiver's
 * outcome into an UpdateBackupResult. An unverified archive keeps its path so the file can still
 * be found; a failed one returns an empty path.
 */
using TalroVia.Application.Backup;
using TalroVia.Application.Updates;
using TalroVia.Core.Capabilities;
using TalroVia.Persistence.Backup;
using TalroVia.Persistence.Location;
using TalroVia.Persistence.Migrations;

namespace TalroVia.Composition;

/// <summary>
/// The backup taken just before an update installs: a verified snapshot of the data store in the
/// location's backup folder, named after the version being installed.
/// </summary>
public sealed class BeforeUpdateBackupAdapter : IUpdateBackup
{
    private readonly DataLocation location;
    private readonly IMonotonicTime monotonic;

    public BeforeUpdateBackupAdapter(DataLocation location, IMonotonicTime monotonic)
    {
        this.location = location ?? throw new ArgumentNullException(nameof(location));
        this.monotonic = monotonic ?? throw new ArgumentNullException(nameof(monotonic));
    }

    /// <inheritdoc />
    public UpdateBackupResult Take(ReleaseVersion target, DateTimeOffset utcNow)
    {
        var folder = location.BackupFolder;
        try
        {
            Directory.CreateDirectory(folder);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A folder that cannot be created ends the attempt before any archiving, with the
            // exception's type name as the detail.
            return new UpdateBackupResult(string.Empty, UpdateBackupFailure.FolderNotWritable, error.GetType().Name, 0, []);
        }

        // The timestamp runs only to whole seconds, so two backups for one version in the same
        // second share a name.
        var artifact = Path.Combine(folder, $"before-update-{target}-{utcNow.UtcDateTime:yyyyMMdd-HHmmss}.db");
        // The archiver is given the highest migration version as the schema.
        var schema = P0Migrations.All().Max(migration => migration.Version);
        var outcome = new DatastoreArchiver(location.DatastorePath, monotonic, schema).Archive(artifact);
        return outcome.Outcome switch
        {
            BackupOutcome.Verified => new UpdateBackupResult(artifact, null, outcome.Detail, 0, []),
            BackupOutcome.Failed => new UpdateBackupResult(string.Empty, UpdateBackupFailure.NotTaken, outcome.Detail, 0, []),
            _ => new UpdateBackupResult(artifact, UpdateBackupFailure.NotVerified, outcome.Detail, 0, []),
        };
    }
}
