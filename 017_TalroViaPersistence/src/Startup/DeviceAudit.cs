/*
 * Turns a launch result into at most two device audit events, queued on the writer rather than
 * written at once: one when the device was registered, one when its install epoch advanced.
 * Nothing is queued when LaunchAudit.CanRecord refuses the result, and the returned count (0 to 2)
 * says how many were queued.
 */
using TalroVia.Core.Auditing;

namespace TalroVia.Persistence.Startup;

/// <summary>Maps a launch's device-identity outcomes onto audit obligations: registration and recovery are rows, not log lines.</summary>
public static class DeviceAudit
{
    /// <summary>Records what the launch just did to the device identity, in the same transaction as its first write.</summary>
    /// <returns>How many events were enqueued.</returns>
    public static int TryWrite(IAuditWriter audit, LaunchResult result, Guid actorUid, Guid branchUid)
    {
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(result);

        if (!LaunchAudit.CanRecord(result))
        {
            return 0;
        }

        int count = 0;

        if (result.DeviceRegistered)
        {
            // The after value is invariant-culture text such as "ordinal=3 epoch=7", so it never
            // varies with the machine's locale; a null epoch renders as empty text.
            audit.Enqueue(new AuditEvent
            {
                Action = AuditAction.DeviceRegistered,
                EntityType = AuditEntityType.Device,
                EntityUid = result.DeviceUid,
                ActorUid = actorUid,
                BeforeValue = AuditValue.Absent,
                AfterValue = AuditValue.FromText(FormattableString.Invariant($"ordinal={result.DeviceOrdinal} epoch={result.DeviceInstallEpoch}")),
                Reason = string.Empty,
                BranchUid = branchUid,
                RegisterUid = null,
                OnlineState = AuditOnlineState.Unknown,
            });
            count++;
        }

        // Independent of registration, so one launch can queue both events; an unknown new epoch
        // is recorded as Absent rather than skipped.
        if (result.DeviceEpochAdvancedFrom is { } from)
        {
            audit.Enqueue(new AuditEvent
            {
                Action = AuditAction.InstallEpochAdvanced,
                EntityType = AuditEntityType.Device,
                EntityUid = result.DeviceUid,
                ActorUid = actorUid,
                BeforeValue = AuditValue.FromNumber(from),
                AfterValue = result.DeviceInstallEpoch is { } to ? AuditValue.FromNumber(to) : AuditValue.Absent,
                Reason = string.Empty,
                BranchUid = branchUid,
                RegisterUid = null,
                OnlineState = AuditOnlineState.Unknown,
            });
            count++;
        }

        return count;
    }
}
