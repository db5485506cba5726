namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// Why this check-in is being asked now.
///
/// Two reasons because the account must be refused within a day after
/// trial_ends_at (issue #109, AC 4), and "a day" binds while the client is
/// actually running. A four-week interval with "once in twenty-eight days"
/// as the test would mean a client started at 09:00 could still be
/// operating at 09:00 the next day, which is the bypass the window exists
/// to close.
/// </summary>
public enum CheckInReason
{
    /// <summary>
    /// First successful run against a logged_out account still within its
    /// server trial. The moment anybody can switch this machine off.
    /// </summary>
    Scheduled = 1,

    /// <summary>
    /// One time, as trial_ends_at falls: a cached timestamp never stopping
    /// the software is why the trial has a window at all.
    /// </summary>
    CheckNow = 2,
}
