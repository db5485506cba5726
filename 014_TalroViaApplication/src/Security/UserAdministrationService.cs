/*
 * Manages a branch's user accounts and their sign-in credentials on top of user, reservation,
 * credential and policy stores, and writes an audit event for each change and for most refusals.
 * Creation, suspension, reinstatement, archiving, promotion, demotion and the default sign-in
 * choice are handed to guarded operation objects built in the constructor, and Settle maps the
 * guard's verdict back to an outcome. Credential changes run their checks inline and ask the
 * branch role source whether this device is a client. Secrets are judged against the stored
 * credential policy, or an administrator floor of at least eight characters, before a verifier is
 * derived with the memory-hard KDF and the device pepper. PIN verifiers also need the branch's PIN
 * salt. The first administrator can be made in two calls: PrepareFirstAdministratorCredentials
 * derives both verifiers, then CreateAdministratorFromHashesAsync stores them after checking the
 * PIN salt still matches.
 */
using TalroVia.Application.Network;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Security;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>
/// User administration: creating, suspending, reinstating, archiving, promoting, demoting and
/// credential changes. Every action is audited under its actor, and refusals are audited too.
/// </summary>
public sealed class UserAdministrationService
{
    /// <summary>
    /// The shape of a status change applied by TransitionAsync. It takes the stored user and
    /// whether that user is the last active administrator, returns a verdict and hands back a
    /// changed copy through changed. The copy is stored only when the verdict is Accepted.
    /// </summary>
    private delegate UserTransitionVerdict Transition(User user, bool isLastActiveAdministrator, out User changed);

    private readonly IUserStore users;
    /// <summary>
    /// Normalised usernames held by users. Creation checks it alongside FindByUsername and writes
    /// to it right after the user is added.
    /// </summary>
    private readonly IUsernameReservationStore reservations;
    private readonly ICredentialStore credentials;
    private readonly ICredentialPolicyStore policies;
    private readonly IMemoryHardKdf kdf;
    /// <summary>
    /// Passed together with the KDF to every verifier derivation and every history match in this
    /// class.
    /// </summary>
    private readonly DevicePepper pepper;
    /// <summary>
    /// Used only for the effective time from which password expiry is counted.
    /// </summary>
    private readonly IClock clock;
    /// <summary>
    /// Supplies the uid of each newly created user.
    /// </summary>
    private readonly IIdGenerator ids;
    private readonly IAuditWriter audit;
    /// <summary>
    /// Stamped on new users and on every audit event, and used as the key for the PIN salt lookup.
    /// </summary>
    private readonly Guid branchUid;
    /// <summary>
    /// May be null, and is copied into every audit event as it is.
    /// </summary>
    private readonly Guid? registerUid;
    /// <summary>
    /// One guarded operation per action that goes through a guard. The matching public method calls
    /// InvokeAsync on it and passes the result to Settle.
    /// </summary>
    private readonly CreateUserOperation createUser;
    private readonly SuspendUserOperation suspendUser;
    private readonly ReinstateUserOperation reinstateUser;
    private readonly ArchiveUserOperation archiveUser;
    private readonly PromoteToAdministratorOperation promoteUser;
    private readonly DemoteAdministratorOperation demoteUser;
    private readonly SetPinAsDefaultOperation setPinAsDefault;
    /// <summary>
    /// Invoked afresh on each credential change rather than read once, so the role at the time of
    /// the call decides.
    /// </summary>
    private readonly BranchRoleSource? branchRole;

    /// <param name="branchRole">
    /// Reads this device's branch role. Where it reports a client, credential changes are refused
    /// with <see cref="UserAdministrationVerdict.NotCoordinator"/>, audited. <c>null</c> is a coordinator.
    /// </param>
    public UserAdministrationService(
        IUserStore users,
        IUsernameReservationStore reservations,
        ICredentialStore credentials,
        ICredentialPolicyStore policies,
        IMemoryHardKdf kdf,
        DevicePepper pepper,
        IClock clock,
        IIdGenerator ids,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
    {
        // Missing dependencies fail at construction rather than on first use. branchRole is
        // optional and is not checked.
        ArgumentNullException.ThrowIfNull(users);
        ArgumentNullException.ThrowIfNull(reservations);
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(policies);
        ArgumentNullException.ThrowIfNull(kdf);
        ArgumentNullException.ThrowIfNull(pepper);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(audit);

        this.users = users;
        this.reservations = reservations;
        this.credentials = credentials;
        this.policies = policies;
        this.kdf = kdf;
        this.pepper = pepper;
        this.clock = clock;
        this.ids = ids;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
        this.branchRole = branchRole;
        // Built last, once every field above is assigned. Each operation receives this instance
        // together with the same audit writer, uids and role source.
        createUser = new CreateUserOperation(this, this.audit, branchUid, registerUid, branchRole);
        suspendUser = new SuspendUserOperation(this, this.audit, branchUid, registerUid, branchRole);
        reinstateUser = new ReinstateUserOperation(this, this.audit, branchUid, registerUid, branchRole);
        archiveUser = new ArchiveUserOperation(this, this.audit, branchUid, registerUid, branchRole);
        promoteUser = new PromoteToAdministratorOperation(this, this.audit, branchUid, registerUid, branchRole);
        demoteUser = new DemoteAdministratorOperation(this, this.audit, branchUid, registerUid, branchRole);
        setPinAsDefault = new SetPinAsDefaultOperation(this, this.audit, branchUid, registerUid, branchRole);
    }

    /// <summary>The shop's password minimum, as stored in its credential policy.</summary>
    public int PasswordMinimumLength => policies.Read().PasswordMinimumLength;

    /// <summary>
    /// The minimum an administrator's password - and so the first one's - must meet: the stored
    /// policy's minimum, never below eight.
    /// </summary>
    public int FirstAdministratorPasswordMinimumLength => AdministratorFloorPolicy(policies.Read()).PasswordMinimumLength;

    /// <summary>
    /// Raises the shop's password minimum to <see cref="FirstAdministratorPasswordMinimumLength"/>
    /// and writes the raised policy back when it differs from the stored one.
    /// </summary>
    private async Task<CredentialPolicy> RaiseNewShopPasswordMinimumAsync(
        UserActor actor,
        CredentialPolicy stored,
        CancellationToken cancellationToken)
    {
        // Example: a stored minimum of 6 is raised to 8, so the raised policy is written and
        // audited. A stored 10 stays 10, so the stored policy is returned with nothing written or
        // audited.
        var raised = AdministratorFloorPolicy(stored);
        if (raised.PasswordMinimumLength == stored.PasswordMinimumLength)
        {
            return stored;
        }

        // The policy is written before the audit event, so an audit write that throws still leaves
        // the raised minimum stored.
        policies.Write(raised);

        // Recorded under the actor whose action raised it, with the old and the new minimum.
        await audit.WriteAsync(
            new AuditEvent
            {
                Action = AuditAction.SettingChanged,
                EntityType = AuditEntityType.Branch,
                EntityUid = null,
                ActorUid = actor.UserUid,
                BeforeValue = AuditValue.FromText(PasswordMinimumAuditText(stored.PasswordMinimumLength)),
                AfterValue = AuditValue.FromText(PasswordMinimumAuditText(raised.PasswordMinimumLength)),
                BranchUid = branchUid,
                RegisterUid = registerUid,
                OnlineState = AuditOnlineState.Offline,
            },
            cancellationToken).ConfigureAwait(false);
        // The caller saves the credential under this policy, so its expiry and reuse depth match
        // what was written back.
        return raised;
    }

    /// <summary>
    /// The text the minimum is recorded under, e.g. <c>credential_policy.password_min_length=8</c>.
    /// </summary>
    private static string PasswordMinimumAuditText(int length) =>
        FormattableString.Invariant($"credential_policy.password_min_length={length}");

    /// <summary>
    /// The policy a password an administrator will hold is judged under: the stored one, never
    /// below eight. See <see cref="FirstAdministratorPasswordMinimumLength"/>.
    /// </summary>
    private static CredentialPolicy AdministratorFloorPolicy(CredentialPolicy stored) =>
        stored with { PasswordMinimumLength = Math.Max(stored.PasswordMinimumLength, 8) };

    /// <summary>Creates a user with a password credential. First-user bootstrap needs no permission.</summary>
    public Task<UserAdministrationOutcome> CreateUserAsync(
        UserActor actor,
        NewUser request,
        ReadOnlyMemory<char> password,
        CancellationToken cancellationToken = default) =>
        CreateAsync(actor, request, CredentialMethod.Password, password, cancellationToken);

    /// <summary>Creates a user with a PIN credential. First-user bootstrap needs no permission.</summary>
    public Task<UserAdministrationOutcome> CreateUserWithPinAsync(
        UserActor actor,
        NewUser request,
        ReadOnlyMemory<char> pin,
        CancellationToken cancellationToken = default) =>
        CreateAsync(actor, request, CredentialMethod.Pin, pin, cancellationToken);

    /// <summary>
    /// Judges the first administrator's password and PIN against the administrator floor and
    /// derives both verifiers, without creating anyone. Both methods are judged before either
    /// verifier is derived.
    /// </summary>
    public PreparedCredentialOutcome PrepareFirstAdministratorCredentials(
        ReadOnlySpan<char> password,
        ReadOnlySpan<char> pin)
    {
        // Read once, so the password and the PIN are judged under the same snapshot. Only the
        // password minimum is raised; every other value is the stored one.
        var policy = AdministratorFloorPolicy(policies.Read());

        // The password is judged first. If both secrets fail, only the password's verdict is
        // returned.
        var passwordVerdict = policy.Judge(CredentialMethod.Password, password);
        if (passwordVerdict != CredentialVerdict.Valid)
        {
            return new PreparedCredentialOutcome(
                UserAdministrationVerdict.CredentialRejected,
                passwordVerdict,
                Credentials: null);
        }

        var pinVerdict = policy.Judge(CredentialMethod.Pin, pin);
        if (pinVerdict != CredentialVerdict.Valid)
        {
            return new PreparedCredentialOutcome(
                UserAdministrationVerdict.CredentialRejected,
                pinVerdict,
                Credentials: null);
        }

        // The PIN verifier is derived before the password one. A missing branch salt is therefore
        // found before any password derivation runs, and the method returns PinSaltNotGranted.
        var pinVerifier = PinVerifierOrRefusal(pin);
        if (pinVerifier is null)
        {
            return new PreparedCredentialOutcome(
                UserAdministrationVerdict.PinSaltNotGranted,
                CredentialVerdict: null,
                Credentials: null);
        }

        // Unlike the PIN, the password verifier is created without a salt argument here.
        var passwordVerifier = CredentialVerifier.Create(
            kdf, pepper, password, Argon2idParameters.Adr0020);
        // Nothing is stored by this method. The caller passes these verifiers to
        // CreateAdministratorFromHashesAsync.
        return new PreparedCredentialOutcome(
            UserAdministrationVerdict.Accepted,
            CredentialVerdict: null,
            new PreparedAdministratorCredentials(passwordVerifier, pinVerifier));
    }

    /// <summary>
    /// Creates the first administrator from credentials already derived by
    /// <see cref="PrepareFirstAdministratorCredentials"/>. Refused once any user exists, and when
    /// the PIN was derived under another salt than the branch's.
    /// </summary>
    public async Task<UserAdministrationOutcome> CreateAdministratorFromHashesAsync(
        UserActor actor,
        NewUser request,
        PreparedAdministratorCredentials prepared,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(prepared);

        // Allowed only while the user store is empty. Otherwise the call is refused as
        // PermissionDenied and audited with no target uid.
        if (users.List().Count > 0)
        {
            await AuditRefusalAsync(actor, entityUid: null, cancellationToken).ConfigureAwait(false);
            return new UserAdministrationOutcome(UserAdministrationVerdict.PermissionDenied, null);
        }

        // Refusals for the username, the salt and a mismatched salt return without an audit event,
        // unlike the permission refusal above.
        if (Username.TryCreate(request.Username, out var username) != UsernameVerdict.Valid)
        {
            return new UserAdministrationOutcome(UserAdministrationVerdict.UsernameInvalid, null);
        }
        // A name counts as taken if it is reserved or already held by a user, compared in
        // normalised form.
        if (reservations.IsReserved(username.Normalised) || users.FindByUsername(username.Normalised) is not null)
        {
            return new UserAdministrationOutcome(UserAdministrationVerdict.UsernameTaken, null);
        }

        // The branch salt is read again and compared byte for byte with the salt the prepared PIN
        // verifier carries. A verifier derived under any other salt is refused as
        // CredentialRejected.
        var pinSalt = credentials.PinSalt(branchUid);
        if (pinSalt.Verdict != PinSaltVerdict.Available)
        {
            return new UserAdministrationOutcome(UserAdministrationVerdict.PinSaltNotGranted, null);
        }
        if (!pinSalt.Value.AsSpan().SequenceEqual(prepared.Pin.Salt))
        {
            return new UserAdministrationOutcome(UserAdministrationVerdict.CredentialRejected, null);
        }

        // The raised floor the credentials were judged under, written back the first time.
        var policy = await RaiseNewShopPasswordMinimumAsync(actor, policies.Read(), cancellationToken).ConfigureAwait(false);

        // IsAdministrator is set directly here; this path never reads request.IsAdministrator.
        var user = new User
        {
            Uid = ids.NewId(),
            Username = username,
            BranchUid = branchUid,
            IsAdministrator = true,
            // Only reachable with no user at all (enforced above): the caller's choice if given,
            // otherwise the default for a first user.
            PinAsDefault = request.PinAsDefault ?? SignInMethodDefaults.StartsWithPin(true, []),
            Status = UserStatus.Active,
            FullName = request.FullName,
            DisplayName = request.DisplayName,
            EmployeeCode = request.EmployeeCode,
            Phone = request.Phone,
            Email = request.Email,
            LanguageTag = request.LanguageTag,
            Notes = request.Notes,
        };
        // The user is added first, then its reservation, then both credentials keyed by the new
        // uid, and only then is the creation audited with the display name.
        users.Add(user);
        reservations.Reserve(username.Normalised, user.Uid);
        // mustChange is false because this is the administrator's own chosen password. Expiry and
        // history depth come from the raised policy returned above.
        SavePasswordVerifier(user.Uid, prepared.Password, policy, mustChange: false);
        SavePinCredential(user.Uid, prepared.Pin);

        await AuditAsync(AuditAction.UserCreated, actor, user.Uid, AuditValue.Absent, AuditValue.FromText(username.Display), cancellationToken)
            .ConfigureAwait(false);
        return new UserAdministrationOutcome(UserAdministrationVerdict.Accepted, user.Uid);
    }

    /// <summary>
    /// Shared by the two public creation entry points: with no users yet, the first user is created
    /// directly, since no one could hold <see cref="Permissions.UserManage"/>. Everyone after that
    /// goes through <see cref="CreateUserOperation"/>.
    /// </summary>
    private async Task<UserAdministrationOutcome> CreateAsync(
        UserActor actor,
        NewUser request,
        CredentialMethod method,
        ReadOnlyMemory<char> secret,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // An empty store means no one can hold UserManage, so the guard is skipped. isFirstUser:
        // true makes the new user an administrator whatever the request says.
        if (users.List().Count == 0)
        {
            return await CreateCoreAsync(actor, request, method, secret, isFirstUser: true, cancellationToken)
                .ConfigureAwait(false);
        }

        // The secret goes to the guarded operation inside the request. Settle is given no uid, so
        // a guard refusal reports none, since no user was created.
        var outcome = await createUser.InvokeAsync(actor, new CreateUserRequest(request, method, secret), cancellationToken)
            .ConfigureAwait(false);
        return Settle(outcome, userUid: null);
    }

    internal async Task<UserAdministrationOutcome> CreateCoreAsync(
        UserActor actor,
        NewUser request,
        CredentialMethod method,
        ReadOnlyMemory<char> secret,
        bool isFirstUser,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Past the first user, only an active administrator may create another administrator.
        if (!isFirstUser)
        {
            // Standing is read from the stored user, not from the permissions the actor carries. A
            // missing actor, a non-administrator or a user who is not active counts as not an
            // administrator.
            var user = users.Find(actor.UserUid);
            var isAdministrator = user is not null
                && user.IsAdministrator
                && user.Status == UserStatus.Active;

            // Creating an ordinary user needs no administrator standing here. The audited refusal
            // applies only when the request asks for an administrator.
            if (request.IsAdministrator && !isAdministrator)
            {
                await AuditRefusalAsync(actor, entityUid: null, cancellationToken).ConfigureAwait(false);
                return new UserAdministrationOutcome(UserAdministrationVerdict.SelfElevation, null);
            }
        }

        // Username refusals return without an audit event.
        if (Username.TryCreate(request.Username, out var username) != UsernameVerdict.Valid)
        {
            return new UserAdministrationOutcome(UserAdministrationVerdict.UsernameInvalid, null);
        }
        if (reservations.IsReserved(username.Normalised) || users.FindByUsername(username.Normalised) is not null)
        {
            return new UserAdministrationOutcome(UserAdministrationVerdict.UsernameTaken, null);
        }

        // An administrator's password is judged under the administrator floor.
        var policy = isFirstUser || request.IsAdministrator
            ? AdministratorFloorPolicy(policies.Read())
            : policies.Read();
        // Whatever non-Valid verdict Judge gives is returned as the outcome's third value, so the
        // caller can tell which rule failed.
        var credentialVerdict = policy.Judge(method, secret.Span);
        if (credentialVerdict != CredentialVerdict.Valid)
        {
            return new UserAdministrationOutcome(UserAdministrationVerdict.CredentialRejected, null, credentialVerdict);
        }

        // Derived before anything is written, so a missing PIN salt leaves no user behind.
        CredentialVerifier? pinVerifier = null;
        if (method == CredentialMethod.Pin)
        {
            pinVerifier = PinVerifierOrRefusal(secret.Span);
            if (pinVerifier is null)
            {
                return new UserAdministrationOutcome(UserAdministrationVerdict.PinSaltNotGranted, null);
            }
        }

        // The request's sign-in method if it settled one, otherwise the default for the role.
        var pinAsDefault = request.PinAsDefault ?? SignInMethodDefaults.StartsWithPin(
            isFirstUser || request.IsAdministrator,
            []);

        // IsAdministrator uses the same condition that chose the floor policy, so the user judged
        // under the floor is exactly the one made administrator.
        var newUser = new User
        {
            Uid = ids.NewId(),
            Username = username,
            BranchUid = branchUid,
            IsAdministrator = isFirstUser || request.IsAdministrator,
            PinAsDefault = pinAsDefault,
            Status = UserStatus.Active,
            FullName = request.FullName,
            DisplayName = request.DisplayName,
            EmployeeCode = request.EmployeeCode,
            Phone = request.Phone,
            Email = request.Email,
            LanguageTag = request.LanguageTag,
            Notes = request.Notes,
        };
        // The user row and reservation are written only after every check above has passed,
        // including the PIN salt.
        users.Add(newUser);
        reservations.Reserve(username.Normalised, newUser.Uid);
        // Exactly one credential is written: either the PIN verifier derived above, or a password
        // verifier derived now from the secret under the chosen policy.
        if (pinVerifier is not null) SavePinCredential(newUser.Uid, pinVerifier);
        else SetPasswordCredential(newUser.Uid, secret.Span, policy, mustChange: false);

        await AuditAsync(AuditAction.UserCreated, actor, newUser.Uid, AuditValue.Absent, AuditValue.FromText(username.Display), cancellationToken)
            .ConfigureAwait(false);

        return new UserAdministrationOutcome(UserAdministrationVerdict.Accepted, newUser.Uid);
    }

    /// <summary>Suspends a user. Refuses suspending the last administrator able to act.</summary>
    public async Task<UserAdministrationOutcome> SuspendUserAsync(
        UserActor actor,
        Guid userUid,
        CancellationToken cancellationToken = default)
    {
        // On a guard refusal, Settle keeps the target uid in the outcome.
        var outcome = await suspendUser.InvokeAsync(actor, userUid, cancellationToken).ConfigureAwait(false);
        return Settle(outcome, userUid);
    }

    /// <summary>
    /// The last-administrator flag goes to TrySuspend, which decides whether suspension is refused.
    /// The lambda is static, so it captures nothing.
    /// </summary>
    internal Task<UserAdministrationOutcome> SuspendCoreAsync(UserActor actor, Guid userUid, CancellationToken cancellationToken) =>
        TransitionAsync(actor, userUid, AuditAction.UserEdited, static (User user, bool isLast, out User changed) => user.TrySuspend(isLast, out changed), cancellationToken);

    /// <summary>Reinstates a suspended user.</summary>
    public async Task<UserAdministrationOutcome> ReinstateUserAsync(
        UserActor actor,
        Guid userUid,
        CancellationToken cancellationToken = default)
    {
        var outcome = await reinstateUser.InvokeAsync(actor, userUid, cancellationToken).ConfigureAwait(false);
        return Settle(outcome, userUid);
    }

    /// <summary>
    /// Reinstatement ignores the last-administrator flag.
    /// </summary>
    internal Task<UserAdministrationOutcome> ReinstateCoreAsync(UserActor actor, Guid userUid, CancellationToken cancellationToken) =>
        TransitionAsync(actor, userUid, AuditAction.UserEdited, static (User user, bool _, out User changed) => user.TryReinstate(out changed), cancellationToken);

    /// <summary>Archives a user, with no reason given.</summary>
    public Task<UserAdministrationOutcome> ArchiveUserAsync(
        UserActor actor,
        Guid userUid,
        CancellationToken cancellationToken = default) => ArchiveUserAsync(actor, userUid, string.Empty, cancellationToken);

    /// <summary>Archives a user, recording the given reason, trimmed.</summary>
    public Task<UserAdministrationOutcome> ArchiveUserAsync(
        UserActor actor,
        Guid userUid,
        string reason,
        CancellationToken cancellationToken = default) =>
        ArchiveUserAsync(actor, userUid, reason, lastDay: null, cancellationToken);

    /// <summary>Archives a user, records the reason and, when given, the user's last working day.</summary>
    public async Task<UserAdministrationOutcome> ArchiveUserAsync(
        UserActor actor,
        Guid userUid,
        string reason,
        DateOnly? lastDay,
        CancellationToken cancellationToken = default)
    {
        // Checked here so that Trim has a value. The no-reason overload passes an empty string,
        // which trims to empty.
        ArgumentNullException.ThrowIfNull(reason);

        // The trimmed reason and the optional last day travel in the request. The reason ends up
        // in the audit event through ArchiveCoreAsync.
        var outcome = await archiveUser.InvokeAsync(actor, new ArchiveUserRequest(userUid, reason.Trim(), lastDay), cancellationToken).ConfigureAwait(false);
        return Settle(outcome, userUid);
    }

    /// <summary>
    /// Not static because it captures lastDay. The end day is applied only to the copy from an
    /// accepted transition, before TransitionAsync stores it.
    /// </summary>
    internal Task<UserAdministrationOutcome> ArchiveCoreAsync(UserActor actor, Guid userUid, string reason, DateOnly? lastDay, CancellationToken cancellationToken) =>
        TransitionAsync(actor, userUid, AuditAction.UserArchived, (User user, bool isLast, out User changed) =>
        {
            var transition = user.TryArchive(isLast, out changed);
            if (transition == UserTransitionVerdict.Accepted && lastDay is { } date)
            {
                // EndsOn holds DateOnly.DayNumber, the count of days since DateOnly.MinValue. No
                // last day leaves EndsOn as TryArchive set it.
                changed = changed with { EndsOn = date.DayNumber };
            }

            return transition;
        }, cancellationToken, reason);

    /// <summary>Takes administrator rights from a user. An actor cannot demote themselves.</summary>
    public async Task<UserAdministrationOutcome> DemoteAdministratorAsync(
        UserActor actor,
        Guid userUid,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var outcome = await demoteUser.InvokeAsync(actor, userUid, cancellationToken).ConfigureAwait(false);
        return Settle(outcome, userUid);
    }

    internal async Task<UserAdministrationOutcome> DemoteCoreAsync(UserActor actor, Guid userUid, CancellationToken cancellationToken)
    {
        // Self-demotion is refused before the permission check in TransitionAsync. It is therefore
        // audited and reported as SelfElevation even for an actor without UserManage.
        if (actor.UserUid == userUid)
        {
            await AuditRefusalAsync(actor, userUid, cancellationToken).ConfigureAwait(false);
            return new UserAdministrationOutcome(UserAdministrationVerdict.SelfElevation, userUid);
        }

        // Recorded as a role change. As with every TransitionAsync call, the values audited are
        // the status numbers before and after.
        return await TransitionAsync(actor, userUid, AuditAction.RoleChanged, static (User user, bool isLast, out User changed) => user.TryDemote(isLast, out changed), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Gives a user administrator rights. Only another active administrator may.</summary>
    public async Task<UserAdministrationOutcome> PromoteToAdministratorAsync(
        UserActor actor,
        Guid userUid,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var outcome = await promoteUser.InvokeAsync(actor, userUid, cancellationToken).ConfigureAwait(false);
        return Settle(outcome, userUid);
    }

    internal async Task<UserAdministrationOutcome> PromoteCoreAsync(UserActor actor, Guid userUid, CancellationToken cancellationToken)
    {
        // Three refusals share this branch. No UserManage gives PermissionDenied. Holding
        // UserManage while not being an active administrator, or targeting oneself, gives
        // SelfElevation.
        if (!actor.Permissions.Has(Permissions.UserManage) || !ActorIsAdministrator(actor) || actor.UserUid == userUid)
        {
            await AuditRefusalAsync(actor, userUid, cancellationToken).ConfigureAwait(false);
            return new UserAdministrationOutcome(
                actor.Permissions.Has(Permissions.UserManage)
                    ? UserAdministrationVerdict.SelfElevation
                    : UserAdministrationVerdict.PermissionDenied,
                userUid);
        }

        // Existence is checked only after the permission checks, so an unknown uid from an actor
        // without standing is reported as a refusal.
        var user = users.Find(userUid);
        if (user is null)
        {
            return new UserAdministrationOutcome(UserAdministrationVerdict.UnknownUser, userUid);
        }
        // Promoting a user who is already an administrator gives TransitionNotAvailable and,
        // unlike the refusal above, is not audited.
        if (user.IsAdministrator)
        {
            return new UserAdministrationOutcome(UserAdministrationVerdict.TransitionNotAvailable, userUid);
        }

        // Only the flag changes; the stored status is left as it is. The audit records the flag
        // going from false to true.
        users.Update(user with { IsAdministrator = true });
        await AuditAsync(AuditAction.RoleChanged, actor, userUid, AuditValue.FromFlag(false), AuditValue.FromFlag(true), cancellationToken)
            .ConfigureAwait(false);
        return new UserAdministrationOutcome(UserAdministrationVerdict.Accepted, userUid);
    }

    /// <summary>Changes the actor's own password under the shop's policy.</summary>
    public Task<UserAdministrationOutcome> ChangeOwnPasswordAsync(
        UserActor actor,
        ReadOnlyMemory<char> newPassword,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // Judged under the stored shop policy as it stands, without the administrator floor.
        return ChangeOwnPasswordCoreAsync(actor, newPassword, policies.Read(), cancellationToken);
    }

    /// <summary>Changes the actor's own password under the administrator floor.</summary>
    public Task<UserAdministrationOutcome> ChangeOwnAdministratorPasswordAsync(
        UserActor actor,
        ReadOnlyMemory<char> newPassword,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // The same path as ChangeOwnPasswordAsync, but judged and saved under the floor, so expiry
        // and reuse depth also come from the floored policy.
        return ChangeOwnPasswordCoreAsync(actor, newPassword, AdministratorFloorPolicy(policies.Read()), cancellationToken);
    }

    private async Task<UserAdministrationOutcome> ChangeOwnPasswordCoreAsync(
        UserActor actor,
        ReadOnlyMemory<char> newPassword,
        CredentialPolicy policy,
        CancellationToken cancellationToken)
    {
        // Checked against the actor's own uid. An active administrator passes, and so does anyone
        // while the store holds at most one user.
        if (!MayAdministerCredentialOf(actor, actor.UserUid))
        {
            await AuditRefusalAsync(actor, actor.UserUid, cancellationToken).ConfigureAwait(false);
            // The target here is the actor, so CredentialRefusalVerdict returns PermissionDenied.
            return new UserAdministrationOutcome(CredentialRefusalVerdict(actor, actor.UserUid), actor.UserUid);
        }

        // The client-role check comes after the standing check and before any judging or
        // derivation. A client therefore refuses without deriving anything.
        if (await RefusedOnClientAsync(actor, actor.UserUid, cancellationToken).ConfigureAwait(false) is { } refused)
        {
            return refused;
        }

        var verdict = policy.Judge(CredentialMethod.Password, newPassword.Span);
        if (verdict != CredentialVerdict.Valid)
        {
            return new UserAdministrationOutcome(UserAdministrationVerdict.CredentialRejected, actor.UserUid, verdict);
        }
        // Reuse is checked only after the rules pass. Each history entry up to the reuse depth is
        // matched with the KDF and the pepper.
        if (IsReusedPassword(actor.UserUid, newPassword.Span, policy))
        {
            return new UserAdministrationOutcome(UserAdministrationVerdict.CredentialRejected, actor.UserUid, CredentialVerdict.Reused);
        }

        // Saved without a change mark. Expiry is counted from the clock's effective time when the
        // policy sets it.
        SetPasswordCredential(actor.UserUid, newPassword.Span, policy, mustChange: false);
        // Before and after are absent, so no secret or verifier reaches the audit log.
        await AuditAsync(AuditAction.PasswordChanged, actor, actor.UserUid, AuditValue.Absent, AuditValue.Absent, cancellationToken)
            .ConfigureAwait(false);
        return new UserAdministrationOutcome(UserAdministrationVerdict.Accepted, actor.UserUid);
    }

    /// <summary>
    /// Replaces a password that must be changed, for a user who has just proven the old one.
    /// Refused when the stored password is not marked for change.
    /// </summary>
    public async Task<UserAdministrationOutcome> ChangeCredentialAfterForcedResetAsync(
        Guid provenUserUid,
        ReadOnlyMemory<char> newPassword,
        CancellationToken cancellationToken = default)
    {
        // The caller supplies the uid as already proven; this method checks only that the user
        // exists.
        if (users.Find(provenUserUid) is null)
        {
            return new UserAdministrationOutcome(UserAdministrationVerdict.UnknownUser, provenUserUid);
        }

        // An actor built for the holder, with no permissions. The client-role refusal and the
        // audit event then name the holder as actor.
        var holder = new UserActor(provenUserUid, EffectivePermissionSet.None, null);
        if (await RefusedOnClientAsync(holder, provenUserUid, cancellationToken).ConfigureAwait(false) is { } refused)
        {
            return refused;
        }

        // Only a password row marked MustChange, as ResetPasswordAsync saves it, can be replaced
        // here. A missing or unmarked row gives TransitionNotAvailable.
        var stored = credentials.Find(provenUserUid, CredentialMethod.Password);
        if (stored is null || !stored.MustChange)
        {
            return new UserAdministrationOutcome(UserAdministrationVerdict.TransitionNotAvailable, provenUserUid);
        }

        // The shop policy applies even when the holder is an administrator; the floor is not used
        // on this path.
        var policy = policies.Read();
        var verdict = policy.Judge(CredentialMethod.Password, newPassword.Span);
        if (verdict != CredentialVerdict.Valid)
        {
            return new UserAdministrationOutcome(UserAdministrationVerdict.CredentialRejected, provenUserUid, verdict);
        }
        if (IsReusedPassword(provenUserUid, newPassword.Span, policy))
        {
            return new UserAdministrationOutcome(UserAdministrationVerdict.CredentialRejected, provenUserUid, CredentialVerdict.Reused);
        }

        // Saved with mustChange false, so the same call can't succeed twice in a row for this
        // user.
        SetPasswordCredential(provenUserUid, newPassword.Span, policy, mustChange: false);
        await AuditAsync(AuditAction.PasswordChanged, holder, provenUserUid, AuditValue.Absent, AuditValue.Absent, cancellationToken)
            .ConfigureAwait(false);
        return new UserAdministrationOutcome(UserAdministrationVerdict.Accepted, provenUserUid);
    }

    /// <summary>Sets a temporary password on another user, which must be changed at the next sign-in.</summary>
    public async Task<UserAdministrationOutcome> ResetPasswordAsync(
        UserActor actor,
        Guid userUid,
        ReadOnlyMemory<char> temporaryPassword,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // UserManage is checked first, then administrator standing through
        // MayAdministerCredentialOf. Each refusal is audited with the target uid.
        if (!actor.Permissions.Has(Permissions.UserManage))
        {
            await AuditRefusalAsync(actor, userUid, cancellationToken).ConfigureAwait(false);
            return new UserAdministrationOutcome(UserAdministrationVerdict.PermissionDenied, userUid);
        }
        if (!MayAdministerCredentialOf(actor, userUid))
        {
            await AuditRefusalAsync(actor, userUid, cancellationToken).ConfigureAwait(false);
            // For a target other than the actor, CredentialRefusalVerdict reports SelfElevation.
            return new UserAdministrationOutcome(CredentialRefusalVerdict(actor, userUid), userUid);
        }

        if (await RefusedOnClientAsync(actor, userUid, cancellationToken).ConfigureAwait(false) is { } refused)
        {
            return refused;
        }

        // Existence is checked after the permission and role checks, so an unknown uid from an
        // actor without standing gets a refusal, not UnknownUser.
        if (users.Find(userUid) is null)
        {
            return new UserAdministrationOutcome(UserAdministrationVerdict.UnknownUser, userUid);
        }

        // Temporary passwords are judged under the shop policy, without the floor, and are not
        // checked against the history.
        var policy = policies.Read();
        var verdict = policy.Judge(CredentialMethod.Password, temporaryPassword.Span);
        if (verdict != CredentialVerdict.Valid)
        {
            return new UserAdministrationOutcome(UserAdministrationVerdict.CredentialRejected, userUid, verdict);
        }

        // mustChange true is what lets ChangeCredentialAfterForcedResetAsync accept the holder's
        // replacement later.
        SetPasswordCredential(userUid, temporaryPassword.Span, policy, mustChange: true);
        await AuditAsync(AuditAction.PasswordChanged, actor, userUid, AuditValue.Absent, AuditValue.Absent, cancellationToken)
            .ConfigureAwait(false);
        return new UserAdministrationOutcome(UserAdministrationVerdict.Accepted, userUid);
    }

    /// <summary>Sets a user's PIN; the actor's own, or another user's with <see cref="Permissions.UserManage"/>.</summary>
    public async Task<UserAdministrationOutcome> SetPinAsync(
        UserActor actor,
        Guid userUid,
        ReadOnlyMemory<char> pin,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Setting one's own PIN needs no UserManage; setting anyone else's does.
        if (actor.UserUid != userUid && !actor.Permissions.Has(Permissions.UserManage))
        {
            await AuditRefusalAsync(actor, userUid, cancellationToken).ConfigureAwait(false);
            return new UserAdministrationOutcome(UserAdministrationVerdict.PermissionDenied, userUid);
        }
        // Even for one's own PIN the actor must be an active administrator, unless the store holds
        // at most one user.
        if (!MayAdministerCredentialOf(actor, userUid))
        {
            await AuditRefusalAsync(actor, userUid, cancellationToken).ConfigureAwait(false);
            return new UserAdministrationOutcome(CredentialRefusalVerdict(actor, userUid), userUid);
        }

        if (await RefusedOnClientAsync(actor, userUid, cancellationToken).ConfigureAwait(false) is { } refused)
        {
            return refused;
        }

        if (users.Find(userUid) is null)
        {
            return new UserAdministrationOutcome(UserAdministrationVerdict.UnknownUser, userUid);
        }

        var policy = policies.Read();
        var verdict = policy.Judge(CredentialMethod.Pin, pin.Span);
        if (verdict != CredentialVerdict.Valid)
        {
            return new UserAdministrationOutcome(UserAdministrationVerdict.CredentialRejected, userUid, verdict);
        }

        // The branch salt is looked up only after the PIN passes the policy. Without a granted
        // salt the call returns PinSaltNotGranted and nothing is written.
        var verifier = PinVerifierOrRefusal(pin.Span);
        if (verifier is null)
        {
            return new UserAdministrationOutcome(UserAdministrationVerdict.PinSaltNotGranted, userUid);
        }

        SavePinCredential(userUid, verifier);
        // PIN changes are audited under PasswordChanged, with no values.
        await AuditAsync(AuditAction.PasswordChanged, actor, userUid, AuditValue.Absent, AuditValue.Absent, cancellationToken)
            .ConfigureAwait(false);
        return new UserAdministrationOutcome(UserAdministrationVerdict.Accepted, userUid);
    }

    /// <summary>
    /// Sets a password the holder chose themselves, entered by an administrator; it need not be
    /// changed at the next sign-in. An administrator's is judged under the administrator floor.
    /// </summary>
    public async Task<UserAdministrationOutcome> SetPasswordChosenByHolderAsync(
        UserActor actor,
        Guid userUid,
        ReadOnlyMemory<char> password,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        if (!actor.Permissions.Has(Permissions.UserManage))
        {
            await AuditRefusalAsync(actor, userUid, cancellationToken).ConfigureAwait(false);
            return new UserAdministrationOutcome(UserAdministrationVerdict.PermissionDenied, userUid);
        }
        if (!MayAdministerCredentialOf(actor, userUid))
        {
            await AuditRefusalAsync(actor, userUid, cancellationToken).ConfigureAwait(false);
            return new UserAdministrationOutcome(CredentialRefusalVerdict(actor, userUid), userUid);
        }

        if (await RefusedOnClientAsync(actor, userUid, cancellationToken).ConfigureAwait(false) is { } refused)
        {
            return refused;
        }

        var user = users.Find(userUid);
        if (user is null)
        {
            return new UserAdministrationOutcome(UserAdministrationVerdict.UnknownUser, userUid);
        }

        // The floor follows the target's stored role, not the actor's. Example: with a stored
        // minimum of 6, an administrator target is judged against 8 and an ordinary user against
        // 6.
        var policy = user.IsAdministrator
            ? AdministratorFloorPolicy(policies.Read())
            : policies.Read();
        var verdict = policy.Judge(CredentialMethod.Password, password.Span);
        if (verdict != CredentialVerdict.Valid)
        {
            return new UserAdministrationOutcome(UserAdministrationVerdict.CredentialRejected, userUid, verdict);
        }
        // The reuse check uses the same policy's depth, so an administrator target's history is
        // read under the floored policy.
        if (IsReusedPassword(userUid, password.Span, policy))
        {
            return new UserAdministrationOutcome(UserAdministrationVerdict.CredentialRejected, userUid, CredentialVerdict.Reused);
        }

        SetPasswordCredential(userUid, password.Span, policy, mustChange: false);
        await AuditAsync(AuditAction.PasswordChanged, actor, userUid, AuditValue.Absent, AuditValue.Absent, cancellationToken)
            .ConfigureAwait(false);
        return new UserAdministrationOutcome(UserAdministrationVerdict.Accepted, userUid);
    }

    /// <summary>Chooses whether a user signs in with the PIN or the password by default.</summary>
    public async Task<UserAdministrationOutcome> SetPinAsDefaultAsync(
        UserActor actor,
        Guid userUid,
        bool pinAsDefault,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The target uid and the chosen method travel in one request. Settle keeps the uid if the
        // guard refuses.
        var outcome = await setPinAsDefault.InvokeAsync(actor, new SetPinAsDefaultRequest(userUid, pinAsDefault), cancellationToken).ConfigureAwait(false);
        return Settle(outcome, userUid);
    }

    internal async Task<UserAdministrationOutcome> SetPinAsDefaultCoreAsync(UserActor actor, SetPinAsDefaultRequest request, CancellationToken cancellationToken)
    {
        var user = users.Find(request.UserUid);
        if (user is null)
        {
            return new UserAdministrationOutcome(UserAdministrationVerdict.UnknownUser, request.UserUid);
        }
        // An archived user's default can't be changed; the refusal is audited.
        if (user.Status == UserStatus.Archived)
        {
            await AuditRefusalAsync(actor, request.UserUid, cancellationToken).ConfigureAwait(false);
            return new UserAdministrationOutcome(UserAdministrationVerdict.TransitionNotAvailable, request.UserUid);
        }
        // Asking for the value already stored returns Accepted with nothing written and no audit
        // event.
        if (user.PinAsDefault == request.PinAsDefault)
        {
            return new UserAdministrationOutcome(UserAdministrationVerdict.Accepted, request.UserUid);
        }

        // The method made the default must already exist for the user.
        var method = request.PinAsDefault ? CredentialMethod.Pin : CredentialMethod.Password;
        // Example: switching to PIN for a user with only a password finds no PIN row, so
        // PinRequired is returned and audited. Switching back needs a password row, or
        // PasswordRequired is returned.
        if (credentials.Find(request.UserUid, method) is null)
        {
            await AuditRefusalAsync(actor, request.UserUid, cancellationToken).ConfigureAwait(false);
            return new UserAdministrationOutcome(
                request.PinAsDefault
                    ? UserAdministrationVerdict.PinRequired
                    : UserAdministrationVerdict.PasswordRequired,
                request.UserUid);
        }

        // The before and after values are the old and new flags, so the audit shows which way the
        // default moved.
        users.Update(user with { PinAsDefault = request.PinAsDefault });
        // Recorded as a user edit, with the before and after flags rather than a
        // status number.
        await AuditAsync(AuditAction.UserEdited, actor, request.UserUid, AuditValue.FromFlag(user.PinAsDefault), AuditValue.FromFlag(request.PinAsDefault), cancellationToken)
            .ConfigureAwait(false);
        return new UserAdministrationOutcome(UserAdministrationVerdict.Accepted, request.UserUid);
    }

    /// <summary>
    /// The PIN verifier for this branch, or <see langword="null"/> with nothing written when the
    /// branch has no PIN salt.
    /// </summary>
    private CredentialVerifier? PinVerifierOrRefusal(ReadOnlySpan<char> pin)
    {
        // Read on each call, so the current grant state of the branch's salt decides.
        var pinSalt = credentials.PinSalt(branchUid);
        if (pinSalt.Verdict != PinSaltVerdict.Available)
        {
            return null;
        }

        // Derived under the branch salt. CreateAdministratorFromHashesAsync later compares this
        // same salt against the branch's.
        return CredentialVerifier.Create(kdf, pepper, pin, pinSalt.Value.AsSpan(), Argon2idParameters.Adr0020);
    }

    /// <summary>Writes one PIN credential row, which never expires and need not be changed.</summary>
    private void SavePinCredential(Guid userUid, CredentialVerifier verifier)
    {
        // ExpiresAtEffectiveUtc is null, so the PIN row takes no expiry from the policy.
        credentials.Save(new StoredCredential
        {
            UserUid = userUid,
            Method = CredentialMethod.Pin,
            Verifier = verifier,
            MustChange = false,
            ExpiresAtEffectiveUtc = null,
        });
    }

    /// <summary>
    /// Turns a guarded operation's result into a plain outcome. Executed passes the inner outcome
    /// through unchanged. NotCoordinator and every other guard verdict become an outcome carrying
    /// only the given uid, which is null for creation.
    /// </summary>
    private static UserAdministrationOutcome Settle(
        GuardedOutcome<UserAdministrationOutcome> outcome,
        Guid? userUid)
    {
        return outcome.Verdict switch
        {
            GuardVerdict.Executed => outcome.Result,
            // A refusal by the guard carries the target uid, if there was one.
            GuardVerdict.NotCoordinator => new UserAdministrationOutcome(UserAdministrationVerdict.NotCoordinator, userUid),
            _ => new UserAdministrationOutcome(UserAdministrationVerdict.PermissionDenied, userUid),
        };
    }

    /// <summary>
    /// Reads the actor from the store. An actor who is missing, suspended, archived or not an
    /// administrator fails here, whatever permissions they carry.
    /// </summary>
    private bool ActorIsAdministrator(UserActor actor)
    {
        var user = users.Find(actor.UserUid);
        return user is not null && user.IsAdministrator && user.Status == UserStatus.Active;
    }

    /// <summary>
    /// An active administrator may administer credentials; anyone may while the shop has no more
    /// than one user.
    /// </summary>
    private bool MayAdministerCredentialOf(UserActor actor, Guid userUid) =>
        ActorIsAdministrator(actor) || users.List().Count <= 1;

    /// <summary>
    /// Only the equality of the two uids decides. A different target gives SelfElevation; the
    /// actor's own uid gives PermissionDenied.
    /// </summary>
    private static UserAdministrationVerdict CredentialRefusalVerdict(UserActor actor, Guid userUid) =>
        actor.UserUid != userUid
            ? UserAdministrationVerdict.SelfElevation
            : UserAdministrationVerdict.PermissionDenied;

    /// <summary>
    /// Applies a status transition to a user, refusing without <see cref="Permissions.UserManage"/>,
    /// and audits the status before and after.
    /// </summary>
    private async Task<UserAdministrationOutcome> TransitionAsync(
        UserActor actor,
        Guid userUid,
        AuditAction action,
        Transition transition,
        CancellationToken cancellationToken,
        string reason = "")
    {
        ArgumentNullException.ThrowIfNull(actor);

        // UserManage is checked here for every transition, after any check the caller ran first,
        // such as the self-demotion refusal.
        if (!actor.Permissions.Has(Permissions.UserManage))
        {
            await AuditRefusalAsync(actor, userUid, cancellationToken).ConfigureAwait(false);
            return new UserAdministrationOutcome(UserAdministrationVerdict.PermissionDenied, userUid);
        }

        // An unknown target returns UnknownUser without an audit event.
        var user = users.Find(userUid);
        if (user is null)
        {
            return new UserAdministrationOutcome(UserAdministrationVerdict.UnknownUser, userUid);
        }

        // The status is captured from the record as read, before the transition, so the audit can
        // show where it started.
        var before = user.Status;
        // The last-active-administrator flag is computed for the target and handed to the
        // transition, which decides what it means. ReinstateCoreAsync ignores it.
        var verdict = transition(user, users.IsLastActiveAdministrator(userUid), out var changed);
        // Every non-Accepted verdict is audited. LastActiveAdministrator keeps its own outcome;
        // every other refusal becomes TransitionNotAvailable.
        if (verdict != UserTransitionVerdict.Accepted)
        {
            await AuditRefusalAsync(actor, userUid, cancellationToken).ConfigureAwait(false);
            return new UserAdministrationOutcome(
                verdict == UserTransitionVerdict.LastActiveAdministrator
                    ? UserAdministrationVerdict.LastActiveAdministrator
                    : UserAdministrationVerdict.TransitionNotAvailable,
                userUid);
        }

        // Only the changed copy returned by the transition is stored.
        users.Update(changed);
        // Before and after are the status enum's numeric values, with the reason when one was
        // given and an empty one otherwise.
        await AuditAsync(action, actor, userUid, AuditValue.FromNumber((int)before), AuditValue.FromNumber((int)changed.Status), cancellationToken, reason)
            .ConfigureAwait(false);
        return new UserAdministrationOutcome(UserAdministrationVerdict.Accepted, userUid);
    }

    /// <summary>Whether the password matches one within the policy's reuse depth.</summary>
    private bool IsReusedPassword(Guid userUid, ReadOnlySpan<char> password, CredentialPolicy policy)
    {
        // A depth of zero turns the check off without reading any history.
        if (policy.PasswordReuseDepth == 0)
        {
            return false;
        }

        // Asks the store for history up to the reuse depth and stops at the first entry that
        // matches.
        foreach (var previous in credentials.ReadPasswordHistory(userUid, policy.PasswordReuseDepth))
        {
            if (previous.Matches(kdf, pepper, password))
            {
                return true;
            }
        }

        return false;
    }

    private void SetPasswordCredential(Guid userUid, ReadOnlySpan<char> password, CredentialPolicy policy, bool mustChange)
    {
        // A fresh verifier is derived from the plain secret on each call and then saved with the
        // policy's expiry and depth.
        var verifier = CredentialVerifier.Create(kdf, pepper, password, Argon2idParameters.Adr0020);
        SavePasswordVerifier(userUid, verifier, policy, mustChange);
    }

    /// <summary>
    /// Writes the password credential, expiring after the policy's days when it sets any, and
    /// appends it to the password history.
    /// </summary>
    private void SavePasswordVerifier(Guid userUid, CredentialVerifier verifier, CredentialPolicy policy, bool mustChange)
    {
        // Example: an expiry of 90 days makes the row expire 90 days after clock.Effective; 0
        // means the row never expires.
        credentials.Save(new StoredCredential
        {
            UserUid = userUid,
            Method = CredentialMethod.Password,
            Verifier = verifier,
            MustChange = mustChange,
            ExpiresAtEffectiveUtc = policy.PasswordExpiryDays != 0
                ? clock.Effective.AddDays(policy.PasswordExpiryDays)
                : null,
        });
        // The new verifier joins the history straight away. Setting the same password again
        // therefore counts as reuse whenever the depth is above zero.
        credentials.AppendPasswordHistory(userUid, verifier, policy.PasswordReuseDepth);
    }

    /// <summary>
    /// A <see cref="UserAdministrationVerdict.NotCoordinator"/> outcome, audited, when this device
    /// is a client; otherwise <see langword="null"/>.
    /// </summary>
    private async Task<UserAdministrationOutcome?> RefusedOnClientAsync(UserActor actor, Guid userUid, CancellationToken cancellationToken)
    {
        // A missing role source, or any role other than Client, lets the change go ahead.
        if (branchRole is null
            || await branchRole(cancellationToken).ConfigureAwait(false) != BranchRole.Client)
        {
            return null;
        }

        // Audited as a NotCoordinator refusal with no values, separate from OperationRefused.
        await AuditAsync(AuditAction.OperationRefusedNotCoordinator, actor, userUid, AuditValue.Absent, AuditValue.Absent, cancellationToken)
            .ConfigureAwait(false);
        return new UserAdministrationOutcome(UserAdministrationVerdict.NotCoordinator, userUid);
    }

    /// <summary>
    /// Refusals are recorded as OperationRefused with no values. A null entityUid marks the event
    /// as having no entity.
    /// </summary>
    private Task AuditRefusalAsync(UserActor actor, Guid? entityUid, CancellationToken cancellationToken) =>
        AuditAsync(AuditAction.OperationRefused, actor, entityUid, AuditValue.Absent, AuditValue.Absent, cancellationToken);

    private Task AuditAsync(
        AuditAction action,
        UserActor actor,
        Guid? entityUid,
        AuditValue before,
        AuditValue after,
        CancellationToken cancellationToken,
        string reason = "")
    {
        // EntityType follows entityUid: a uid makes it a user event and null makes it None. The
        // online state is always recorded as offline.
        var auditEvent = new AuditEvent
        {
            Action = action,
            EntityType = entityUid.HasValue ? AuditEntityType.User : AuditEntityType.None,
            EntityUid = entityUid,
            ActorUid = actor.UserUid,
            BeforeValue = before,
            AfterValue = after,
            Reason = reason,
            BranchUid = branchUid,
            RegisterUid = registerUid,
            OnlineState = AuditOnlineState.Offline,
        };
        // The writer's task is returned rather than awaited here, so the caller's await covers the
        // write and any failure it raises.
        return audit.WriteAsync(auditEvent, cancellationToken);
    }
}
