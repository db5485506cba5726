using System;
using System.IO;
using TalroVia.Application.Backup;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Backup;

/// <summary>
/// What the restore wizard talks to once it has an artifact and an actor. It
/// does not speak <see cref="RestoreOrigin"/>: that record is the storage
/// layer's own, and the application module cannot see it.
/// </summary>
[EditionFeature(Feature.CompanyCopyBackupRestore)]
public sealed class StagedRestoreAdapter : IRestoreStaging
{
    private readonly long _expectedSchemaVersion;
    private readonly string? _runningVersion;
    private readonly Func<DateTimeOffset> _now;
    private readonly string folder;

    public StagedRestoreAdapter(
        string folder, long expectedSchemaVersion, string? runningVersion, Func<DateTimeOffset> now)
    {
        _expectedSchemaVersion = expectedSchemaVersion;
        _runningVersion = runningVersion;
        _now = now;
        this.folder = folder ?? throw new ArgumentNullException(nameof(folder));
    }

    public RestoreStagingVerdict Stage(string artifactPath, RestoreStagingTrace trace)
    {
        ArgumentNullException.ThrowIfNull(artifactPath);
        ArgumentNullException.ThrowIfNull(trace);

        var safety = trace.SafetyBackup;
        // Only the file name of the artifact is recorded, not its folder. The schema hash is left
        // empty and the app version is this build's, not one read from the backup.
        var origin = new RestoreOrigin(
            Source: RestoreOrigin.BackupPage,
            BackupFileName: Path.GetFileName(artifactPath),
            RunningVersion: _runningVersion ?? string.Empty,
            NewerVersion: string.Empty,
            StagedUtc: _now(),
            SignedInUid: trace.ActorUid,
            SafetyBackup: new SafetyBackupFacts(
                safety.Uid, safety.StartedAtUtc, safety.FinishedAtUtc, safety.ArtifactPath,
                safety.ArtifactBytes, safety.Detail, safety.ControlTotals, safety.SchemaVersion));

        // Both verdicts share one numbering (0 to 7), so the cast carries the meaning across.
        return (RestoreStagingVerdict)DatastoreRestore.Stage(folder, artifactPath, _expectedSchemaVersion, origin);
    }
}
