using TalroVia.Core.Auditing;
using TalroVia.Persistence.Backup;

namespace TalroVia.Persistence.Startup;

/// <summary>
/// Writes, into the database that has just been opened, the record that the datastore
/// was replaced underneath it. The restore predates this process, so this is the only
/// chance at an account of it. It belongs on the audit log and not only on the console:
/// the console leaves with the operator, and the next person in the branch needs to know
/// why the counter has no history before Tuesday morning.
/// </summary>
public static class RestoreAudit
{
    /// <summary>
    /// Records the restore that preceded this launch, or records nothing when there was none.
    /// </summary>
    /// <returns>The number of events written: 1 when a restore stands behind this launch, 0 otherwise.</returns>
    public static int TryWrite(IAuditWriter audit, LaunchResult result, Guid actorUid, Guid branchUid)
    {
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(result);

        var restoreOrigin = result.RestoreOrigin;
        // All three conditions must hold: no restore, no known location, or a launch that cannot
        // be audited each write nothing and return 0, so the count tells the caller whether the
        // event was queued.
        if (restoreOrigin is null || result.Location is not { } location || !LaunchAudit.CanRecord(result))
            return 0;

        // A restore performed with nobody signed in is written as "none" rather than an empty
        // field, so the after-value always has the same shape.
        var attributedTo = restoreOrigin.SignedInUid is { } uid
            ? $"{uid}"
            : "none";
        // An empty newer version becomes "unknown" so the key=value text never ends in a bare
        // "newer=".
        var newer = restoreOrigin.NewerVersion.Length == 0
            ? "unknown"
            : restoreOrigin.NewerVersion;

        // The displaced datastore is named by a fixed file name inside the datastore folder; the
        // safety backup is appended only when one was made.
        var keptPath = $"kept={Path.Combine(location.Folder, "restore.displaced")}";
        var before = restoreOrigin.SafetyBackup is { } safety
            ? $"{keptPath}; safety_backup={safety.ArtifactPath}"
            : keptPath;

        var @event = new AuditEvent
        {
            Action = AuditAction.BackupRestoredAtLaunch,
            EntityType = AuditEntityType.Backup,
            EntityUid = null,
            ActorUid = actorUid,
            BeforeValue = AuditValue.FromText(before),
            AfterValue = AuditValue.FromText(
                $"backup={restoreOrigin.BackupFileName} source={restoreOrigin.Source} signed_in={attributedTo} " +
                $"running={restoreOrigin.RunningVersion} newer={newer}"),
            Reason = restoreOrigin.Source,
            BranchUid = branchUid,
            RegisterUid = null,
            OnlineState = AuditOnlineState.Offline,
        };

        // The event is queued, not written here; returning 1 means it was handed to the writer,
        // not that it has reached disk.
        audit.Enqueue(@event);
        return 1;
    }
}
