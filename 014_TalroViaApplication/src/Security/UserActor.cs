using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using TalroVia.Application.Procurement;
using TalroVia.Core.Auditing;
using TalroVia.Core.Security;

namespace TalroVia.Application.Security;

/// <summary>
/// The actor a mutation administers through: who is acting, the rights
/// they hold, and whether they are entitlement-locked.
/// </summary>
public sealed class UserActor
{
    public UserActor(Guid userUid, IPermissionSet permissions,
        IEntitlementLock? entitlementLock = null)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        UserUid = userUid;
        Permissions = permissions;
        // A missing lock is replaced with EntitlementLock.Never, so EntitlementLock is never null
        // and callers need no null check before asking whether the actor is locked.
        EntitlementLock = entitlementLock ?? Security.EntitlementLock.Never;
    }

    public Guid UserUid { get; }

    public IEntitlementLock EntitlementLock { get; }

    public IPermissionSet Permissions { get; }
}
