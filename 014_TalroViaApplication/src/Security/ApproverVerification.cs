using System;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Domain.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Security;

namespace TalroVia.Application.Security;

/// <summary>
/// The application service over <see cref="IApprovalProof"/> — identifies
/// who an approval was given by, and says so only when proven.
/// </summary>
/// <remarks>
/// <para>Every failed claim and locked rejection is audited
/// (<see cref="AuditAction.LoginFailed"/>).</para>
/// <para>This is the single seam both the engine (destructive actions) and
/// the back-office (every supervised surface) reach. A cloud identity can
/// fill the same seam later with no engine change — the caller holds an
/// approver uid either way.</para>
/// </remarks>
public sealed class ApproverVerification : IApproverVerification
{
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

    /// <summary>
    /// A null pepper throws here, before delegating, so the other constructor never sees a
    /// collection built around null.
    /// </summary>
    public ApproverVerification(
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
        : this(users, credentials, failures, policies, kdf, new CredentialPeppers(pepper ?? throw new ArgumentNullException(nameof(pepper))), clock, audit, branchUid, registerUid)
    {
    }

    /// <param name="peppers">Looks each stored credential's own pepper up
    /// by its version. A single-pepper store passes a single-entry
    /// collection.</param>
    public ApproverVerification(
        IUserStore users,
        ICredentialStore credentials,
        IAuthFailureStore failures,
        ICredentialPolicyStore policies,
        IMemoryHardKdf kdf,
        CredentialPeppers peppers,
        IClock clock,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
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
    }

    /// <summary>
    /// When the credential carries an approver uid, that uid decides the account and the username
    /// is not consulted. Only without a uid does the username lookup run.
    /// </summary>
    public Task<Guid?> IdentifyAsync(ApprovalCredential credential, CancellationToken cancellationToken = default)
        => credential.Method switch
        {
            ApprovalMethod.Password when credential.ApproverUid is Guid chosen
                => IdentifyChosenByPasswordAsync(chosen, credential.Secret, cancellationToken),
            ApprovalMethod.Password
                => IdentifyByPasswordAsync(credential.Username, credential.Secret, cancellationToken),

            // Refused until the
            // hardware proof capabilities exist.
            _ => RefuseUnsupportedAsync(cancellationToken),
        };

    /// <summary>
    /// Unsupported methods are refused without looking up any account, so the audit carries neither
    /// actor nor attempted name.
    /// </summary>
    private async Task<Guid?> RefuseUnsupportedAsync(CancellationToken cancellationToken)
    {
        await AuditAsync(AuditAction.LoginFailed, actorUid: null, attempted: null, cancellationToken)
            .ConfigureAwait(false);
        return null;
    }

    private async Task<Guid?> IdentifyChosenByPasswordAsync(
        Guid chosen,
        ReadOnlyMemory<char> password,
        CancellationToken cancellationToken)
    {
        User? user = users.Find(chosen);
        if (user is null)
        {
            // An unknown uid — the same honest refusal, no existence signal.
            await AuditAsync(AuditAction.LoginFailed, actorUid: null, attempted: null, cancellationToken)
                .ConfigureAwait(false);
            return null;
        }

        // The entered secret is checked against THIS user's credential only
        // — a colliding number never reaches another account.
        return await IdentifyUserByPasswordAsync(user, user.Username.Display, password, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<Guid?> IdentifyByPasswordAsync(
        string? username,
        ReadOnlyMemory<char> password,
        CancellationToken cancellationToken)
    {
        // A username that fails validation falls through to the same refusal and audit as one that
        // is valid but unknown.
        if (Username.TryCreate(username, out Username parsed) == UsernameVerdict.Valid)
        {
            User? user = users.FindByUsername(parsed.Normalised);
            if (user is not null)
            {
                // The username as typed is passed on, not the normalised form, so the audit
                // records what was entered.
                return await IdentifyUserByPasswordAsync(user, username, password, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        // Unknown username: the same honest refusal, no existence signal.
        await AuditAsync(AuditAction.LoginFailed, actorUid: null, attempted: username, cancellationToken)
            .ConfigureAwait(false);
        return null;
    }

    private async Task<Guid?> IdentifyUserByPasswordAsync(
        User user,
        string? username,
        ReadOnlyMemory<char> password,
        CancellationToken cancellationToken)
    {
        // This refusal happens before any hashing and writes nothing to the failure store, so
        // device-only accounts never accumulate lockout state from approval attempts.
        if (!user.HasAppAccess)
        {
            // Device-only — can open the till, cannot approve anything
            // The same honest refusal as unknown, no signal.
            await AuditAsync(AuditAction.LoginFailed, actorUid: null, attempted: username, cancellationToken)
                .ConfigureAwait(false);
            return null;
        }

        StoredCredential? credential = credentials.Find(user.Uid, CredentialMethod.Password);
        DevicePepper? pepper = credential is null ? null : peppers.For(credential);
        // A missing password credential and a credential whose pepper version has no entry both
        // count as a mismatch. They take the same failure path as a wrong secret, so the lockout
        // counter still advances.
        bool matches = credential is not null && pepper is not null
            && credential.Verifier.Matches(kdf, pepper, password.Span);
        if (!matches)
        {
            // A wrong secret counts against the attempted account — it
            // walks the same lockout ladder a password login does, so an
            // approval cannot be tried online past the login lockout's
            // protection.
            await RecordFailureAsync(user, username, cancellationToken).ConfigureAwait(false);
            return null;
        }

        return await AdmitAsync(user.Uid, cancellationToken).ConfigureAwait(false);
    }

    private async Task<Guid?> AdmitAsync(Guid userUid, CancellationToken cancellationToken)
    {
        // Re-read the user at admit time — the credential matched, but the
        // account's status/access may have changed since.
        User? user = users.Find(userUid);
        // Reaching here means the user was found moments earlier. A null now means the account
        // vanished between matching and admitting, so it is refused and audited under the matched
        // uid.
        if (user is null)
        {
            await AuditAsync(AuditAction.LoginFailed, userUid, attempted: null, cancellationToken)
                .ConfigureAwait(false);
            return null;
        }

        // One clock reading is used for the lockout decision so the check is made against a single
        // instant.
        DateTimeOffset now = clock.Effective;
        LockoutState failure = failures.Read(user.Uid);
        CredentialPolicy policy = policies.Read();
        // Lockout is checked only after the secret has matched. A correct password on a locked
        // account is still refused, and the success below is never recorded, so a right guess does
        // not clear the counter while locked.
        if (failure.IsLockedAt(now, policy))
        {
            // The same locked state a login would refuse under — an
            // approval must not sidestep the login lockout.
            await AuditAsync(AuditAction.LoginFailed, user.Uid, user.Username.Display, cancellationToken)
                .ConfigureAwait(false);
            return null;
        }

        // This repeats the access check from before matching, against the freshly read user. An
        // account made device-only or inactive during verification is still refused.
        if (user.Status != UserStatus.Active || !user.HasAppAccess)
        {
            // Device-only (HasAppAccess is false) or not Active — not an
            // identifiable approver either way. The failure
            // counter is untouched: a genuine wrong secret already counted.
            await AuditAsync(AuditAction.LoginFailed, user.Uid, user.Username.Display, cancellationToken)
                .ConfigureAwait(false);
            return null;
        }

        // The counter is reset only here, after the match, the lockout check and the status check
        // have all passed. Any earlier refusal leaves the stored lockout state as it was.
        failures.Write(user.Uid, failure.RecordSuccess());
        return user.Uid;
    }

    private async Task RecordFailureAsync(User user, string? attempted, CancellationToken cancellationToken)
    {
        CredentialPolicy policy = policies.Read();
        DateTimeOffset now = clock.Effective;
        LockoutState failure = failures.Read(user.Uid);
        // The new failure state is written before the audit is awaited. A cancelled or failing
        // audit write therefore does not undo the count.
        failures.Write(user.Uid, failure.RecordFailure(policy, now));
        await AuditAsync(AuditAction.LoginFailed, user.Uid, attempted, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Every refusal writes one event of this shape; only the actor and attempted text differ
    /// between them.
    /// </summary>
    private Task AuditAsync(AuditAction action, Guid? actorUid, string? attempted, CancellationToken cancellationToken)
    {
        return audit.WriteAsync(new AuditEvent
        {
            Action = action,
            EntityType = AuditEntityType.User,
            EntityUid = null,
            ActorUid = actorUid ?? Guid.Empty,
            AfterValue = attempted is null
                ? AuditValue.Absent
                : AuditValue.FromText(attempted),
            BranchUid = branchUid,
            RegisterUid = registerUid,
            OnlineState = AuditOnlineState.Unknown,
        }, cancellationToken);
    }
}
