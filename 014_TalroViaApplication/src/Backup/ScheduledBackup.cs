using TalroVia.Application.Security;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Backup;

/// <summary>
/// Takes a backup through <see cref="TakeBackupOperation"/> whenever the last verified one is a
/// day old. It runs as a SYSTEM actor every time: a service that could only run when its operator
/// happened to be logged in would not be a safeguard.
/// </summary>
[EditionFeature(Feature.BackupRestore)]
public sealed class ScheduledBackup
{
    /// <summary>How often the question is asked - and so, at worst, how stale the record gets.</summary>
    public static readonly TimeSpan TickInterval = TimeSpan.FromMinutes(15);

    /// <summary>
    /// One pass a day.
    /// </summary>
    public static readonly TimeSpan Period = TimeSpan.FromHours(24);

    private readonly IBackupHistoryStore history;
    private readonly TakeBackupOperation take;
    private readonly IClock clock;
    private readonly Guid systemActorUid;

    public ScheduledBackup(
        IBackupHistoryStore history,
        TakeBackupOperation take,
        IClock clock,
        Guid systemActorUid)
    {
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(take);
        ArgumentNullException.ThrowIfNull(clock);

        this.history = history;
        this.take = take;
        this.clock = clock;
        this.systemActorUid = systemActorUid;
    }

    public bool IsDue()
    {
        var lastVerified = history.LastVerified();
        if (lastVerified is null)
        {
            return true;
        }

        // Both sides are Unix seconds. Example: a record started 86,000 s ago is not due; at
        // 86,400 s it is.
        var age = clock.Effective.ToUnixTimeSeconds() - lastVerified.StartedAtUtc;

        // A clock moved backwards leaves a record "in the future"; that is not a reason to never
        // back up again.
        return age < 0 || age >= Period.TotalSeconds;
    }

    /// <summary>
    /// Dispose the returned handle to stop the ticks. Each tick only asks IsDue, so a 15-minute
    /// tick still yields one backup a day.
    /// </summary>
    public IAsyncDisposable Start(IScheduler scheduler, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scheduler);
        return scheduler.SchedulePeriodic(TickInterval, RunIfDueAsync, cancellationToken);
    }

    public async Task RunIfDueAsync(CancellationToken cancellationToken = default)
    {
        if (!IsDue())
        {
            return;
        }

        // A fresh actor per run holding only BackupManage, unbounded; no logged-in user is needed.
        var actor = new UserActor(
            systemActorUid,
            EffectivePermissionSet.Of([KeyValuePair.Create(Permissions.BackupManage, PermissionLimit.Unbounded)]),
            null);

        // The outcome is not inspected; a failed run leaves the last verified record unchanged, so
        // the next tick tries again.
        await take.InvokeAsync(actor, new BackupRequest(BackupTrigger.Scheduled), cancellationToken).ConfigureAwait(false);
    }
}
