using TalroVia.Core.Auditing;

namespace TalroVia.Application.Security;

/// <summary>
/// The register session lock. It holds the register for the user who locked it until that same user signs
/// back in. Each lock and each unlock is written to the audit trail.
/// </summary>
public sealed class SessionLock
{
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Guid registerUid;

    public SessionLock(IAuditWriter audit, Guid branchUid, Guid registerUid)
    {
        ArgumentNullException.ThrowIfNull(audit);
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    public bool IsLocked { get; private set; }

    /// <summary>The user whose session this is. Empty when the register is not locked.</summary>
    public Guid LockedByUid { get; private set; }

    public async Task LockAsync(Guid userUid, CancellationToken cancellationToken = default)
    {
        // A second lock is a no-op, so the original locker keeps the register and no second
        // SessionLocked event is written.
        if (IsLocked)
        {
            return;
        }

        IsLocked = true;
        LockedByUid = userUid;
        // State changes before the audit write, so if the write fails or is cancelled the register
        // still stays locked.
        await WriteAsync(AuditAction.SessionLocked, userUid, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Tries to come off the lock for the user who has just signed in.</summary>
    public async Task<UnlockVerdict> UnlockAsync(Guid signedInUid, CancellationToken cancellationToken = default)
    {
        if (!IsLocked)
        {
            return UnlockVerdict.NotLocked;
        }

        // Only the user who locked the register may unlock it; anyone else gets DifferentUser and
        // the lock stands.
        if (signedInUid != LockedByUid)
        {
            return UnlockVerdict.DifferentUser;
        }

        // Cleared before the audit write, so a failed write still leaves the register unlocked.
        IsLocked = false;
        LockedByUid = Guid.Empty;
        await WriteAsync(AuditAction.SessionUnlocked, signedInUid, cancellationToken).ConfigureAwait(false);
        return UnlockVerdict.Unlocked;
    }

    /// <summary>
    /// Lets the session lock stand down when a different user takes over the register, without emitting a
    /// <see cref="AuditAction.SessionUnlocked"/> event.
    /// </summary>
    public void ReleaseForSwitch()
    {
        // Unlike UnlockAsync, this ignores who locked the register and works even when it is not
        // locked.
        IsLocked = false;
        LockedByUid = Guid.Empty;
    }

    private Task WriteAsync(AuditAction action, Guid userUid, CancellationToken cancellationToken) =>
        audit.WriteAsync(
            new AuditEvent
            {
                Action = action,
                EntityType = AuditEntityType.User,
                EntityUid = userUid,
                ActorUid = userUid,
                BranchUid = branchUid,
                RegisterUid = registerUid == Guid.Empty ? null : registerUid,
                OnlineState = AuditOnlineState.Unknown,
            },
            cancellationToken);
}
