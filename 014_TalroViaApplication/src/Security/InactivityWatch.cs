using TalroVia.Core.Time;

namespace TalroVia.Application.Security;

/// <summary>
/// What the idle watch does at a moment, per the authentication and sessions rules:
/// sessions time out after an idle interval (five minutes by default) with a warning,
/// the checkout protecting itself by confirming cash handling with PIN/password.
/// </summary>
public enum InactivityVerdict
{
    /// <summary>Not idle long enough to warn — keep watching.</summary>
    Idle,
    /// <summary>Inside the warning window before the lock — surfaces warn the person working.</summary>
    Warn,
    /// <summary>The timeout elapsed — lock the workspace.</summary>
    Lock,
}

/// <summary>
/// The inactivity decision, pure: given how long the sign-in has sat idle and the
/// configured timeout, whether to warn, lock, or do nothing — the five-minute
/// default with a warning (the inactivity lock). Pure in the
/// application's sense: no clock, no UI, no state — the
/// presentation host reads the idle interval from the shell's monotonic clock and asks
/// this, so the policy is unit-tested without Avalonia.
/// </summary>
/// <remarks>
/// Disabled — never warning, never locking — when the timeout is zero (the setting's
/// documented opt-out), when the sign-in is blocked (a forced credential change, an
/// applied remote lockout — the clerk must reach the change, and a lock would only snap
/// the screen back up behind it), or when the workspace is already on the login screen
/// (a lock marker already current: the overlay is up, there is nothing to lock).
/// </remarks>
public static class InactivityWatch
{
    /// <summary>How long before the timeout the warning surfaces (30 seconds by default).</summary>
    public static TimeSpan WarningLead { get; } = TimeSpan.FromSeconds(30);

    /// <summary>The sign-in's no-timeout opt-out: zero in <c>app_settings</c> disables locking entirely.</summary>
    public const long Disabled = 0;

    /// <summary>
    /// The verdict at one point. A sign-in with no last activity on the shell's
    /// monotonic clock — losing or changing the sign-in clears it — is idle: there is
    /// nothing to lock and nothing to warn about.
    /// </summary>
    public static InactivityVerdict Decide(
        TimeSpan? sinceActivity, long timeoutMinutes, bool blocked, bool alreadyLocked)
    {
        // Any disabled case answers Idle, never Warn or Lock: a zero or negative timeout, a
        // blocked sign-in, a screen already locked, or no recorded activity.
        if (timeoutMinutes <= Disabled || blocked || alreadyLocked || sinceActivity is null)
        {
            return InactivityVerdict.Idle;
        }

        // The timeout is in whole minutes from settings; with the default five it becomes a
        // 300-second span.
        var idle = sinceActivity.Value;
        var timeout = TimeSpan.FromMinutes(timeoutMinutes);
        // The lock check comes before the warning check, so an interval past the timeout locks
        // rather than warning again.
        if (idle >= timeout)
        {
            return InactivityVerdict.Lock;
        }

        // The warning starts WarningLead before the timeout: with five minutes, idle from 4:30 up
        // to 5:00 warns. A timeout of one minute still leaves a 30-second warning window.
        return idle >= timeout - WarningLead ? InactivityVerdict.Warn : InactivityVerdict.Idle;
    }

    /// <summary>
    /// How much of the timeout remains — the warning's countdown, clamped at zero. Zero
    /// when the watch is disabled or there is no last activity (matching
    /// <see cref="Decide"/>: nothing runs, nothing counts down).
    /// </summary>
    public static TimeSpan Remaining(TimeSpan? sinceActivity, long timeoutMinutes)
    {
        // Kept in step with Decide so a disabled watch never shows a countdown; blocked and locked
        // states are not checked here.
        if (timeoutMinutes <= Disabled || sinceActivity is null)
        {
            return TimeSpan.Zero;
        }

        // Example: a five-minute timeout with 4:40 idle leaves 20 seconds; at 5:10 idle the
        // difference is negative and clamps to zero.
        var remaining = TimeSpan.FromMinutes(timeoutMinutes) - sinceActivity.Value;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    /// <summary>
    /// The idle interval between two monotonic readings — the host samples one on the
    /// kiosk's input tick and one per watch tick, and the watch never touches a clock
    /// itself (the monotonic clock the wall clock must not be: it can jump).
    /// </summary>
    public static TimeSpan? Since(MonotonicReading now, MonotonicReading lastActivity) => now.Since(lastActivity);
}
