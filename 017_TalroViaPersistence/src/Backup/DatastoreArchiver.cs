using System;
using TalroVia.Application.Backup;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Backup;

/// <summary>
/// The glue the backup scheduler needs: a snapshot taken now, then
/// <em>verified</em> before it is reported. Kept apart from the scheduler
/// itself so the scheduler never learns what a datastore is.
/// </summary>
[EditionFeature(Feature.CompanyCopyBackupRestore)]
public sealed class DatastoreArchiver : IDatastoreArchiver
{
    private readonly string _datastorePath;
    private readonly IMonotonicTime _monotonicTime;
    private readonly long _expectedSchemaVersion;

    public DatastoreArchiver(
        string datastorePath, IMonotonicTime monotonicTime, long expectedSchemaVersion)
    {
        _datastorePath = datastorePath;
        _monotonicTime = monotonicTime;
        _expectedSchemaVersion = expectedSchemaVersion;
    }

    /// <summary>
    /// A snapshot that is not taken reports Failed with zero bytes; one that is taken but fails
    /// verification reports VerificationFailed with its real byte count, so the two cases stay
    /// apart.
    /// </summary>
    public ArchiveOutcome Archive(string artifactPath)
    {
        ArgumentNullException.ThrowIfNull(artifactPath);

        var snapshot = DatastoreSnapshot.Take(_datastorePath, artifactPath, _monotonicTime);
        if (!snapshot.Taken)
            return new ArchiveOutcome(
                BackupOutcome.Failed, 0, snapshot.Failure, string.Empty, 0);

        // Reading the artifact back is what turns a file that happens to exist
        // into one that can be promised.
        var verification = SnapshotVerification.Verify(artifactPath, _expectedSchemaVersion);
        return new ArchiveOutcome(
            verification.Verified ? BackupOutcome.Verified : BackupOutcome.VerificationFailed,
            snapshot.Bytes,
            verification.Detail,
            verification.ControlTotals,
            verification.SchemaVersion);
    }
}
