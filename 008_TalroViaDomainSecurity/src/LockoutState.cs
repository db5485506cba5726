namespace TalroVia.Domain.Security;

/// <summary>
/// The lockout-relevant state of one user, persisted so that the count of consecutive failed
/// attempts survives a restart. Immutable: each change produces a new state.
/// </summary>
/// <param name="ConsecutiveFailures">Failed attempts since the last success or cleared lockout; never negative.</param>
/// <param name="LockedUntilEffectiveUtc">When the current lockout ends, or <c>null</c> if it has ended or never began.</param>
/// <param name="LastFailureAtEffectiveUtc">
/// When the last failure was recorded. The lockout window is measured from here.
/// </param>
public readonly record struct LockoutState(
    int ConsecutiveFailures,
    DateTimeOffset? LockedUntilEffectiveUtc,
    DateTimeOffset? LastFailureAtEffectiveUtc)
{
    /// <summary>The state of an account that has failed nothing since it began.</summary>
    public static LockoutState None { get; } = new(
        ConsecutiveFailures: 0,
        LockedUntilEffectiveUtc: null,
        LastFailureAtEffectiveUtc: null);

    /// <summary>
    /// Whether the account is locked at <paramref name="effectiveUtc"/>: a lockout end is set and
    /// still in the future, and it lies no later than the window measured from the last failure.
    /// </summary>
    public bool IsLockedAt(DateTimeOffset effectiveUtc, CredentialPolicy policy)
    {
        // A lockout whose end has passed is reported unlocked, even though the end time stays
        // stored until a success clears it.
        if (LockedUntilEffectiveUtc is not { } until || effectiveUtc >= until)
        {
            return false;
        }

        // With no recorded failure, the window is measured from now. A lockout end later than the
        // last failure plus the window is treated as unlocked, so a stored end that is too far out
        // cannot lock the account for longer than the window.
        var windowEnd = LastFailureAtEffectiveUtc.GetValueOrDefault(effectiveUtc) + policy.LockoutWindow;
        return until <= windowEnd;
    }

    /// <summary>The state after a failed attempt recorded at <paramref name="effectiveUtc"/>.</summary>
    public LockoutState RecordFailure(CredentialPolicy policy, DateTimeOffset effectiveUtc)
    {
        var failures = ConsecutiveFailures + 1;
        // Once the threshold is reached, every further failure moves the end forward. With a
        // threshold of 20 and a 15-minute window, failure 21 at 10:05 locks the account until
        // 10:20.
        var lockedUntil = failures >= policy.LockoutThreshold
            ? effectiveUtc + policy.LockoutWindow
            : LockedUntilEffectiveUtc;

        // The last-failure time is always updated, which keeps the check in IsLockedAt in step
        // with lockedUntil.
        return new LockoutState(failures, lockedUntil, effectiveUtc);
    }

    /// <summary>
    /// The state after a successful attempt, which clears the count and any lockout.
    /// A state with no failures and no lockout is returned unchanged so a successful login writes
    /// nothing it need not.
    /// </summary>
    public LockoutState RecordSuccess() =>
        ConsecutiveFailures != 0 || LockedUntilEffectiveUtc.HasValue ? None : this;
}
