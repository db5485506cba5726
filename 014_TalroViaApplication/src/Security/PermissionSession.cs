namespace TalroVia.Application.Security;

/// <summary>
/// The signed-in person's computed effective permission set, the one object every UI surface's
/// gating reads instead of calling the resolver — and the single seam every operation checks
/// through before it spends anything.
/// </summary>
public sealed class PermissionSession : IPermissionSet, IPermissionLimits, IActorSource
{
    /// <summary>
    /// Injected so the session holds no storage dependency; it is called on sign-in and on each
    /// stale BeginAction, and may throw.
    /// </summary>
    private readonly Func<Guid, EffectivePermissionSet> resolve;
    private readonly IEntitlementLock entitlementLock;
    private Guid? userUid;
    /// <summary>
    /// Volatile because Invalidate can be called from another thread than the one running actions;
    /// only this flag is volatile, userUid and current are not.
    /// </summary>
    private volatile bool stale;
    /// <summary>
    /// Starts as None so Has and LimitFor answer "not held" before anyone signs in.
    /// </summary>
    private EffectivePermissionSet current = EffectivePermissionSet.None;

    public PermissionSession(Func<Guid, EffectivePermissionSet> resolve, IEntitlementLock? entitlementLock = null)
    {
        ArgumentNullException.ThrowIfNull(resolve);
        this.resolve = resolve;
        // When no lock is supplied, EntitlementLock.Never is used, so every UserActor still
        // carries a non-null lock.
        this.entitlementLock = entitlementLock ?? EntitlementLock.Never;
    }

    /// <summary>Who is signed in; null when nobody is.</summary>
    public Guid? UserUid => userUid;

    /// <summary>The set as of the last sign-in or re-evaluation.</summary>
    public EffectivePermissionSet Current => current;

    /// <summary>True when a change elsewhere means <see cref="Current"/> may no longer match reality.</summary>
    public bool IsStale => stale;

    /// <summary>Whether the signed-in person holds the permission. False when nobody is signed in.</summary>
    public bool Has(PermissionKey permission) => current.Has(permission);

    /// <summary>What the signed-in person's limit for the permission is; nothing held when nobody is signed in.</summary>
    public PermissionLimit LimitFor(PermissionKey permission) => current.LimitFor(permission);

    /// <summary>Record that a person has signed in, and evaluate their set at this moment.</summary>
    public EffectivePermissionSet SignIn(Guid signedInUserUid)
    {
        userUid = signedInUserUid;
        current = EffectivePermissionSet.None;
        stale = false;
        // A resolver exception here propagates and leaves userUid set, stale cleared and current
        // as None.
        current = resolve(signedInUserUid);
        return current;
    }

    /// <summary>Forget the signed-in person. A terminal with nobody on it can do nothing.</summary>
    public void SignOut()
    {
        userUid = null;
        // Cleared together with userUid so a signed-out terminal keeps no permissions from the
        // last person.
        current = EffectivePermissionSet.None;
        stale = false;
    }

    /// <summary>
    /// Note that something affecting the signed-in person's permissions has changed, so that the
    /// next <see cref="BeginAction"/> re-evaluates before anything runs.
    ///
    /// Deliberately re-evaluates rather than signing the person out.
    /// </summary>
    public void Invalidate() => stale = true;

    /// <summary>
    /// Re-evaluate if anything has been invalidated since the set was last computed, then return
    /// the set that must be used for the action about to run.
    ///
    /// The whole of the revocation behaviour is in calling this at the start of
    /// every guarded action, and returning what it returns rather than <see cref="Current"/>, so
    /// the decision of whether to proceed and the permissions the action carries come out of the
    /// same evaluation rather than two that can disagree.
    /// </summary>
    public EffectivePermissionSet BeginAction()
    {
        // Without a signed-in user the stale flag is left set and None is returned; nothing is
        // resolved.
        if (stale && userUid is { } uid)
        {
            // Cleared before resolving, so an invalidation raised while we are resolving is not
            // lost: the next action re-evaluates it rather than one that raced the flag.
            stale = false;
            try
            {
                // On failure the previous set stays in current but is not returned; the action gets
                // None, and the stale flag records that current may be out of date.
                current = resolve(uid);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // A failed read must not mark the session current, so the next action retries
                // rather than trusting a set the last attempt could not produce.
                stale = true;
                return EffectivePermissionSet.None;
            }
        }

        return current;
    }

    /// <summary>
    /// <see cref="BeginAction"/>, and the actor carrying its result; throws when nobody is signed in.
    ///
    /// Throwing rather than falling back to a nil actor is the point: a nil actor uid reads as a
    /// system action, which is exactly wrong for a till with nobody on it.
    /// </summary>
    /// <exception cref="InvalidOperationException">No user is signed in, so there is no actor.</exception>
    public UserActor BeginActionAs()
    {
        // Evaluated first, so the actor and the returned set come from the same check; the set is
        // already refreshed if the throw below follows.
        var checkedOut = BeginAction();
        if (userUid is not { } uid)
        {
            throw new InvalidOperationException(
                "No user is signed in, so no operation can be attributed. Every audit entry " +
                "requires an actor (X-AUD-02); sign in before invoking an operation.");
        }

        // The actor carries the set this call produced, not Current read again, so a concurrent
        // re-evaluation cannot split the two.
        return new UserActor(uid, checkedOut, entitlementLock);
    }
}
