using TalroVia.Application.Network;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Security;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>
/// The sign-in checks, always run in the same fixed order.
/// </summary>
/// <remarks>
/// <para><b>WHY</b> a fixed order: the verdict a caller sees must not depend on which governance row was
/// edited last. A locked account with a changed password is still locked.</para>
/// </remarks>
public sealed class AuthenticationService : IAuthenticationService
{
    /// <summary>
    /// Fixed salt used only by the timing derivation. Its output is thrown away, so it never has to
    /// match any stored verifier; it only has to cost the same work.
    /// </summary>
    private static readonly byte[] TimingEqualisationSalt = "TalroVia/timing/"u8.ToArray();
    private readonly IUserStore users;
    private readonly ICredentialStore credentials;
    private readonly IAuthFailureStore failures;
    private readonly ICredentialPolicyStore policies;
    private readonly IMemoryHardKdf kdf;
    private readonly CredentialPeppers peppers;
    private readonly IClock clock;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;
    private readonly BranchRoleSource? branchRole;
    private readonly IScheduler? scheduler;

    public AuthenticationService(
        IUserStore users,
        ICredentialStore credentials,
        IAuthFailureStore failures,
        ICredentialPolicyStore policies,
        IMemoryHardKdf kdf,
        DevicePepper pepper,
        IClock clock,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : this(users, credentials, failures, policies, kdf, new CredentialPeppers(pepper ?? throw new ArgumentNullException(nameof(pepper)), null), clock, audit, branchUid, registerUid)
    {
    }

    /// <param name="scheduler">
    /// Runs every verifier derivation a sign-in touches off the calling thread; when null, derivations run inline.
    /// </param>
    public AuthenticationService(
        IUserStore users,
        ICredentialStore credentials,
        IAuthFailureStore failures,
        ICredentialPolicyStore policies,
        IMemoryHardKdf kdf,
        CredentialPeppers peppers,
        IClock clock,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null,
        IScheduler? scheduler = null)
    {
        ArgumentNullException.ThrowIfNull(users);
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(failures);
        ArgumentNullException.ThrowIfNull(policies);
        ArgumentNullException.ThrowIfNull(kdf);
        ArgumentNullException.ThrowIfNull(peppers);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(audit);

        this.users = users;
        this.credentials = credentials;
        this.failures = failures;
        this.policies = policies;
        this.kdf = kdf;
        this.peppers = peppers;
        this.clock = clock;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
        this.branchRole = branchRole;
        this.scheduler = scheduler;
    }

    public AuthenticationSession Session { get; } = new();

    public async Task<AuthenticationOutcome> AuthenticateWithPasswordAsync(
        string username,
        ReadOnlyMemory<char> password,
        CancellationToken cancellationToken = default)
    {
        // The policy is read once, so lockout, failure counting and the reported window all use
        // the same threshold and window for this attempt.
        var policy = this.policies.Read();

        // A name that fails validation is refused as an unknown account, with the same cost, so a
        // malformed name cannot be told apart from a missing one.
        if (Username.TryCreate(username, out var name) != UsernameVerdict.Valid)
        {
            return await this.RefuseUnknownAsync(username, password, policy, cancellationToken).ConfigureAwait(false);
        }

        var user = this.users.FindByUsername(name.Normalised);

        // No account, or one without app access, is refused the SAME way and costs the SAME as a
        // valid account with a wrong password — otherwise the failure tells you which names exist.
        if (user is null || !user.HasAppAccess)
        {
            return await this.RefuseUnknownAsync(username, password, policy, cancellationToken).ConfigureAwait(false);
        }

        var lockout = this.failures.Read(user.Uid);
        // Lockout and expiry are judged on the effective clock, and this one value is used for the
        // rest of the attempt, so every check sees the same instant.
        var now = this.clock.Effective;

        if (lockout.IsLockedAt(now, policy))
        {
            // The verifier is NOT evaluated here — that is the whole point of a lockout.
            await this.AuditAsync(AuditAction.Lockout, user.Uid, username, cancellationToken).ConfigureAwait(false);

            return new AuthenticationOutcome(
                AuthenticationVerdict.Locked,
                default, default,
                lockout.LockedUntilEffectiveUtc,
                null, policy.LockoutWindow);
        }

        var credential = this.credentials.Find(user.Uid, CredentialMethod.Password);

        // A credential that cannot be checked against a held pepper is an account that cannot be proven:
        // refused like any other unknown, rather than treated as "does not match" (which would waste one
        // good failure on an account the user never had a chance at).
        if (credential is null || this.peppers.For(credential) is null)
        {
            return await this.RefuseUnknownAsync(username, password, policy, cancellationToken).ConfigureAwait(false);
        }

        // Only the pepper this row names is tried. A wrong secret here counts as a real failure
        // against the account.
        if (!await this.MatchesAsync(credential, this.peppers.For(credential)!, password).ConfigureAwait(true))
        {
            return await this.RecordFailureAsync(user, username, policy, now, cancellationToken).ConfigureAwait(false);
        }

        var refusal = RefusalForStatus(user);

        if (refusal is not null)
        {
            // A correct password proves WHO they are, so this does not widen account enumeration — it tells
            // a person who already owns the account exactly why it will not open.
            await this.AuditAsync(AuditAction.LoginFailed, user.Uid, username, cancellationToken).ConfigureAwait(false);

            return new AuthenticationOutcome(refusal.Value, default, default, default, null, null);
        }

        if (await this.ChangeBelongsToMasterPcAsync(credential, now, cancellationToken).ConfigureAwait(false))
        {
            // The password was right, but the change it needs belongs to a Master PC and has not reached
            // this Client yet.
            this.failures.Write(user.Uid, lockout.RecordSuccess());

            await this.AuditAsync(AuditAction.LoginFailed, user.Uid, username, cancellationToken).ConfigureAwait(false);

            return new AuthenticationOutcome(
                AuthenticationVerdict.ChangeImportedOutsideScope,
                default, default, default, null, null);
        }

        var verdict = VerdictForCredential(credential, now);

        // A successful proof attempt ALWAYS resets the failure counter — including one that then turns out
        // to be expired or in need of a change. Otherwise a person locked at count three who proves the
        // right password late is walked straight back into a lockout on every later wrong guess.
        this.failures.Write(user.Uid, lockout.RecordSuccess());

        // Raising the session to password level is what later allows SwitchUserWithPinAsync.
        this.Session.RecordPasswordAuthentication(user.Uid);
        this.users.RecordLogin(user.Uid, now);

        await this.AuditAsync(AuditAction.Login, user.Uid, username, cancellationToken).ConfigureAwait(false);

        return new AuthenticationOutcome(verdict, user.Uid, CredentialMethod.Password, default, null, null);
    }

    public async Task<AuthenticationOutcome> SwitchUserWithPinAsync(
        ReadOnlyMemory<char> pin,
        CancellationToken cancellationToken = default)
    {
        // A PIN switch needs a session that a password opened first.
        if (this.Session.Level != AuthenticationLevel.Password)
        {
            await this.AuditAsync(AuditAction.LoginFailed, default, default, cancellationToken).ConfigureAwait(false);

            return new AuthenticationOutcome(AuthenticationVerdict.PasswordRequired, default, default, default, null, null);
        }

        // A PIN that identifies no one counts against the account holding the session, on the same
        // lockout a wrong password walks, so other users' PINs cannot be tried without limit.
        var holder = this.users.Find(this.Session.PrincipalUid.GetValueOrDefault());
        var holderLockout = holder is null ? LockoutState.None : this.failures.Read(holder.Uid);
        var holderPolicy = this.policies.Read();

        if (holder is not null && holderLockout.IsLockedAt(this.clock.Effective, holderPolicy))
        {
            await this.AuditAsync(AuditAction.Lockout, holder.Uid, holder.Username.Display, cancellationToken).ConfigureAwait(false);

            return new AuthenticationOutcome(
                AuthenticationVerdict.Locked,
                default, default,
                holderLockout.LockedUntilEffectiveUtc,
                null, holderPolicy.LockoutWindow);
        }

        // The PIN salt is per branch, not per user, so the same PIN gives the same verifier for
        // every user in the branch. That is what lets a PIN be looked up by its verifier alone.
        var saltOutcome = this.credentials.PinSalt(this.branchUid);

        if (saltOutcome.Verdict != PinSaltVerdict.Available)
        {
            await this.AuditAsync(AuditAction.LoginFailed, default, default, cancellationToken).ConfigureAwait(false);

            return new AuthenticationOutcome(AuthenticationVerdict.TransferRequired, default, default, default, null, null);
        }

        var peppers = this.peppers.All();
        var saltBytes = saltOutcome.Value!;
        // One candidate verifier per held pepper, so a PIN stored under any held pepper can be
        // found without knowing the user first.
        var candidates = await this.OffThreadAsync(
            () => CredentialVerifier.CreateForEach(this.kdf, peppers, pin.Span, saltBytes, Argon2idParameters.Adr0020)).ConfigureAwait(true);
        // A set, so one user matched under two peppers counts once and is not mistaken for two
        // holders.
        var holders = new HashSet<Guid>();

        foreach (var candidate in candidates)
        {
            foreach (var uid in this.credentials.FindActiveUsersByPinVerifier(candidate.Value))
            {
                holders.Add(uid);
            }
        }

        // Only exactly one holder identifies a user; zero or two or more both yield null.
        var matchedUser = holders.Count == 1 ? holders.First() : (Guid?)null;

        if (matchedUser is null)
        {
            // No match, SEVERAL matches, and a match on a credential of an account that is itself no
            // longer active are all answered alike: the POS knows nothing about any of them.
            if (holder is not null)
            {
                return await this.RecordFailureAsync(holder, holder.Username.Display, holderPolicy, this.clock.Effective, cancellationToken).ConfigureAwait(false);
            }

            await this.AuditAsync(AuditAction.LoginFailed, default, default, cancellationToken).ConfigureAwait(false);

            return new AuthenticationOutcome(AuthenticationVerdict.InvalidCredentials, default, default, default, null, null);
        }

        // The user row is re-read by uid because the verifier lookup returns only ids. A row that
        // has since gone, or lost app access, is refused like no match.
        var user = this.users.Find(matchedUser.Value);

        if (user is null || !user.HasAppAccess)
        {
            await this.AuditAsync(AuditAction.LoginFailed, default, default, cancellationToken).ConfigureAwait(false);

            return new AuthenticationOutcome(AuthenticationVerdict.InvalidCredentials, default, default, default, null, null);
        }

        var now = this.clock.Effective;
        // The matched account's own lockout is checked only after the PIN has matched; a wrong PIN
        // counts against the session's holder above.
        var lockout = this.failures.Read(user.Uid);
        var policy = this.policies.Read();

        if (lockout.IsLockedAt(now, policy))
        {
            await this.AuditAsync(AuditAction.Lockout, user.Uid, user.Username.Display, cancellationToken).ConfigureAwait(false);

            return new AuthenticationOutcome(
                AuthenticationVerdict.Locked,
                default, default,
                lockout.LockedUntilEffectiveUtc,
                null, policy.LockoutWindow);
        }

        var refusal = RefusalForStatus(user);

        if (refusal is not null)
        {
            await this.AuditAsync(AuditAction.LoginFailed, user.Uid, user.Username.Display, cancellationToken).ConfigureAwait(false);

            return new AuthenticationOutcome(refusal.Value, default, default, default, null, null);
        }

        // The PIN credential row is needed for its must-change and expiry flags. Without one the
        // switch is refused even though a verifier matched.
        var credential = this.credentials.Find(user.Uid, CredentialMethod.Pin);

        if (credential is null)
        {
            await this.AuditAsync(AuditAction.LoginFailed, user.Uid, user.Username.Display, cancellationToken).ConfigureAwait(false);

            return new AuthenticationOutcome(AuthenticationVerdict.InvalidCredentials, default, default, default, null, null);
        }

        // Same rule as the password path: a proven PIN resets the failure counter.
        this.failures.Write(user.Uid, lockout.RecordSuccess());

        this.Session.RecordPinSwitch(user.Uid);
        this.users.RecordLogin(user.Uid, now);

        await this.AuditAsync(AuditAction.UserSwitched, user.Uid, user.Username.Display, cancellationToken).ConfigureAwait(false);

        return new AuthenticationOutcome(VerdictForCredential(credential, now), user.Uid, CredentialMethod.Pin, default, null, null);
    }

    /// <summary>
    /// Signs in a user known by uid with the given method — the gate a remote client goes through, with
    /// the same checks as the local paths.
    /// </summary>
    public async Task<AuthenticationOutcome> SignInAsync(
        Guid userUid,
        CredentialMethod method,
        ReadOnlyMemory<char> secret,
        CancellationToken cancellationToken = default)
    {
        var policy = this.policies.Read();
        var user = this.users.Find(userUid);

        if (user is null)
        {
            // Parity with AuthenticateWithPasswordAsync's unknown-account path: never reveals WHICH
            // proof failed vs the account not existing at all.
            return await this.RefuseUnknownAsync(null, secret, policy, cancellationToken).ConfigureAwait(false);
        }

        if (!user.HasAppAccess)
        {
            // Refused the same way AuthenticateWithPasswordAsync/SwitchUserWithPinAsync already refuse
            // this exact account, not special-cased for SignIn.
            var unknown = this.RefuseUnknownAsync(user.Username.Display, secret, policy, cancellationToken).ConfigureAwait(false);

            return await unknown;
        }

        var lockout = this.failures.Read(user.Uid);
        var now = this.clock.Effective;

        if (lockout.IsLockedAt(now, policy))
        {
            await this.AuditAsync(AuditAction.Lockout, user.Uid, user.Username.Display, cancellationToken).ConfigureAwait(false);

            return new AuthenticationOutcome(
                AuthenticationVerdict.Locked,
                default, default,
                lockout.LockedUntilEffectiveUtc,
                null, policy.LockoutWindow);
        }

        // Checked before any credential lookup, so a PIN attempt on a password-default account
        // costs one derivation and counts as a failure, just like a wrong secret.
        if (method == CredentialMethod.Pin && !user.PinAsDefault)
        {
            // A PIN is accepted here only for an account whose default method is the PIN; anything else
            // is a failure that costs a derivation like any other.
            await this.SpendTimingDerivationAsync(secret).ConfigureAwait(true);

            return await this.RecordFailureAsync(user, user.Username.Display, policy, now, cancellationToken).ConfigureAwait(false);
        }

        var credential = this.credentials.Find(user.Uid, method);

        // A missing credential for this method, or one whose pepper is not held, is refused as
        // unknown and not counted, matching the password path.
        if (credential is null || this.peppers.For(credential) is not { } pepper)
        {
            return await this.RefuseUnknownAsync(user.Username.Display, secret, policy, cancellationToken).ConfigureAwait(false);
        }

        if (!await this.MatchesAsync(credential, pepper, secret).ConfigureAwait(true))
        {
            return await this.RecordFailureAsync(user, user.Username.Display, policy, now, cancellationToken).ConfigureAwait(false);
        }

        var refusal = RefusalForStatus(user);

        if (refusal is not null)
        {
            await this.AuditAsync(AuditAction.LoginFailed, user.Uid, user.Username.Display, cancellationToken).ConfigureAwait(false);

            return new AuthenticationOutcome(refusal.Value, default, default, default, null, null);
        }

        if (await this.ChangeBelongsToMasterPcAsync(credential, now, cancellationToken).ConfigureAwait(false))
        {
            this.failures.Write(user.Uid, lockout.RecordSuccess());

            await this.AuditAsync(AuditAction.LoginFailed, user.Uid, user.Username.Display, cancellationToken).ConfigureAwait(false);

            return new AuthenticationOutcome(
                AuthenticationVerdict.ChangeImportedOutsideScope,
                default, default, default, null, null);
        }

        var verdict = VerdictForCredential(credential, now);

        // Read before the session is updated below, so it compares against the principal who held
        // the session before this sign-in. An empty session is never a switch.
        var switchedUser = this.Session.PrincipalUid is { } principal && principal != user.Uid;

        this.failures.Write(user.Uid, lockout.RecordSuccess());

        if (method == CredentialMethod.Pin)
        {
            this.Session.RecordPinAuthentication(user.Uid);
        }
        else
        {
            this.Session.RecordPasswordAuthentication(user.Uid);
        }

        this.users.RecordLogin(user.Uid, now);

        // A different user joining the session is audited as a switch.
        await this.AuditAsync(
            switchedUser ? AuditAction.UserSwitched : AuditAction.Login,
            user.Uid, user.Username.Display, cancellationToken).ConfigureAwait(false);

        return new AuthenticationOutcome(verdict, user.Uid, method, default, null, null);
    }

    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        var endedUser = this.Session.PrincipalUid;
        // The principal is captured before SignOut so the audit can name who ended the session.
        this.Session.SignOut();

        if (endedUser is not null)
        {
            // Deliberately recorded even though it changes nothing an attacker could abuse: an audit trail
            // that only ever records sign-INS cannot tell a sales register where one cashier ended and the
            // next began.
            await this.AuditAsync(AuditAction.Logout, endedUser, default, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Status is checked only after a successful proof (see callers), so these distinct verdicts
    /// reach only someone who already owns the account.
    /// </summary>
    private static AuthenticationVerdict? RefusalForStatus(User user) => user.Status switch
    {
        UserStatus.Active => null,
        UserStatus.Disabled => AuthenticationVerdict.Disabled,
        UserStatus.Archived => AuthenticationVerdict.UnauthorizedDevice,

        // Any other status is refused rather than trusted — safe, never fail-open.
        _ => AuthenticationVerdict.UnauthorizedDevice,
    };

    private async Task<bool> ChangeBelongsToMasterPcAsync(
        StoredCredential credential,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // The local checks come first, so the role source is only awaited when a change is
        // actually due and a role source exists.
        if (this.branchRole is null ||
            VerdictForCredential(credential, now) != AuthenticationVerdict.MustChangePassword)
        {
            // No role gate supplied (there is nothing to distinguish a Client from), or the credential
            // needs no change at all — neither needs asking the role.
            return false;
        }

        // Only a Client defers the change. Any other role lets the caller go on to the must-change
        // verdict.
        return await this.branchRole(cancellationToken).ConfigureAwait(false) == BranchRole.Client;
    }

    /// <summary>
    /// Folds one credential's flags into an authentication verdict.
    /// </summary>
    private static AuthenticationVerdict VerdictForCredential(StoredCredential credential, DateTimeOffset now)
    {
        // MustChange takes precedence, but expiry gives the same verdict, so the order only
        // matters if the two ever need different verdicts.
        if (credential.MustChange)
        {
            return AuthenticationVerdict.MustChangePassword;
        }

        // Expiry is inclusive: at now equal to the expiry instant the credential already counts as
        // expired. No expiry set means it never expires.
        if (credential.ExpiresAtEffectiveUtc is { } expiry && now >= expiry)
        {
            return AuthenticationVerdict.MustChangePassword;
        }

        return AuthenticationVerdict.Succeeded;
    }

    private async Task<AuthenticationOutcome> RefuseUnknownAsync(
        string? attemptedUsername,
        ReadOnlyMemory<char> secret,
        CredentialPolicy policy,
        CancellationToken cancellationToken)
    {
        // Spend about what a real derivation costs, and discard the answer — a caller that can tell the two
        // paths apart by timing has recovered the very enumeration this method exists to prevent. Nothing
        // about the failure is recorded or counted: there is no account to lock.
        await this.SpendTimingDerivationAsync(secret).ConfigureAwait(true);

        await this.AuditAsync(AuditAction.LoginFailed, default, attemptedUsername, cancellationToken).ConfigureAwait(false);

        return new AuthenticationOutcome(AuthenticationVerdict.InvalidCredentials, default, default, default, null, null);
    }

    /// <summary>
    /// Compares a secret against a stored verifier WITH <paramref name="pepper"/> — the specific held pepper
    /// this credential's row claims its hash was derived under (<see cref="CredentialPeppers.For"/>) — not
    /// "any held pepper". Off the scheduler when one is supplied, inline otherwise.
    /// </summary>
    private async Task<bool> MatchesAsync(StoredCredential credential, DevicePepper pepper, ReadOnlyMemory<char> secret)
        => await this.OffThreadAsync(
            () => credential.Verifier.Matches(this.kdf, pepper, secret.Span)).ConfigureAwait(false);

    private Task SpendTimingDerivationAsync(ReadOnlyMemory<char> secret) => this.OffThread(() =>
    {
        // 32 bytes, the size the derivation writes into; the result is never read.
        var discarded = new byte[32];

        CredentialDerivation.DeriveOfflineVerifier(
            this.kdf,
            secret.Span,
            TimingEqualisationSalt,
            Argon2idParameters.Adr0020,
            discarded);
    });

    private Task<T> OffThreadAsync<T>(Func<T> derivation) =>
        this.scheduler is null ? Task.FromResult(derivation()) : this.scheduler.Run(_ => Task.FromResult(derivation()));

    private Task OffThread(Action derivation)
    {
        if (this.scheduler is null)
        {
            derivation();

            return Task.CompletedTask;
        }

        return this.scheduler.Run(_ =>
        {
            derivation();

            return Task.CompletedTask;
        });
    }

    private async Task<AuthenticationOutcome> RecordFailureAsync(
        User user,
        string? attemptedUsername,
        CredentialPolicy policy,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // The failure state is re-read here instead of reusing the caller's copy, so the count
        // builds on whatever the store holds now.
        var before = this.failures.Read(user.Uid);
        var after = before.RecordFailure(policy, now);

        this.failures.Write(user.Uid, after);

        // Lock is audited only on the transition into the locked state; further failures while
        // already locked are audited as plain failures.
        var lockedNow = after.IsLockedAt(now, policy) && !before.IsLockedAt(now, policy);

        await this.AuditAsync(
            lockedNow ? AuditAction.Lockout : AuditAction.LoginFailed,
            user.Uid, attemptedUsername, cancellationToken).ConfigureAwait(false);

        if (lockedNow)
        {
            return new AuthenticationOutcome(
                AuthenticationVerdict.Locked,
                default, default,
                after.LockedUntilEffectiveUtc,
                null, policy.LockoutWindow);
        }

        return new AuthenticationOutcome(
            AuthenticationVerdict.InvalidCredentials,
            default, default, default,
            Math.Max(1, policy.LockoutThreshold - after.ConsecutiveFailures),
            policy.LockoutWindow);
    }

    private Task AuditAsync(AuditAction action, Guid? actorUid, string? attemptedUsername, CancellationToken cancellationToken)
    {
        var evt = new AuditEvent
        {
            Action = action,

            // An unknown account has no entity to attach the record to and no actor worth naming — the
            // attempted name is the whole point of the record.
            EntityType = actorUid is null ? AuditEntityType.None : AuditEntityType.User,
            EntityUid = actorUid,
            ActorUid = actorUid ?? Guid.Empty,
            AfterValue = attemptedUsername is null ? AuditValue.Absent : AuditValue.FromText(attemptedUsername),
            BranchUid = this.branchUid,
            RegisterUid = this.registerUid,
            OnlineState = AuditOnlineState.Unknown,
        };

        return this.audit.WriteAsync(evt, cancellationToken);
    }
}
