namespace TalroVia.Application.Security;

/// <summary>
/// Standard entitlement locks.
/// </summary>
public static class EntitlementLock
{
    /// <returns>
    /// A lock that never refuses, for places where no refusal surface is wired.
    /// </returns>
    public static IEntitlementLock Never { get; } = new NeverLocked();

    private sealed class NeverLocked : IEntitlementLock
    {
        /// <summary>
        /// Always false: callers given this lock perform blocked actions without refusal.
        /// </summary>
        public bool RefusesBlockedAction() => false;
    }
}
