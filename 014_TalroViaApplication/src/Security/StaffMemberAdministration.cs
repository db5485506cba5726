using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Security;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>
/// One place for everything an owner or an administrator does to the STAFF.
///
/// <para>
/// It composes the operations that already exist and adds none of its own. The constructor
/// refuses a missing collaborator rather than accepting it nullable.
/// </para>
/// </summary>
[EditionFeature(Feature.StockExceptions)]
public sealed class StaffMemberAdministration
{
    /// <summary>The PIN is four digits and no other length is accepted.</summary>
    public const int PinLength = 4;

    private readonly IUserStore users;
    private readonly IUserRoleStore assignments;
    private readonly ICredentialStore credentials;
    private readonly UserAdministrationService administration;
    private readonly RoleAdministration roleAdministration;
    private readonly IStaffArchiveCheck? archiveCheck;

    public StaffMemberAdministration(
        IUserStore users,
        IUsernameReservationStore reservations,
        IRoleStore roles,
        IUserRoleStore assignments,
        ICredentialStore credentials,
        IAuthFailureStore failures,
        UserAdministrationService administration,
        RoleAdministration roleAdministration,
        IIdGenerator ids,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null,
        IStaffArchiveCheck? archiveCheck = null)
    {
        ArgumentNullException.ThrowIfNull(users);
        ArgumentNullException.ThrowIfNull(assignments);
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(administration);
        ArgumentNullException.ThrowIfNull(roleAdministration);
        // The archive check may be missing; without it archiving never looks at outstanding pay.
        this.archiveCheck = archiveCheck;
        this.users = users;
        this.assignments = assignments;
        this.credentials = credentials;
        this.administration = administration;
        this.roleAdministration = roleAdministration;

        Create = new CreateStaffMemberOperation(users, reservations, ids, audit, branchUid, registerUid, branchRole);
        EditDetails = new EditStaffDetailsOperation(users, audit, branchUid, registerUid, branchRole);
        GiveAccess = new GiveAppAccessOperation(users, roles, assignments, audit, branchUid, registerUid, branchRole);
        RemoveAccess = new RemoveAppAccessOperation(users, assignments, credentials, audit,
            branchUid, registerUid, branchRole);
        Unlock = new UnlockStaffMemberOperation(users, failures, audit, branchUid, registerUid);
    }

    public CreateStaffMemberOperation Create { get; }
    public EditStaffDetailsOperation EditDetails { get; }
    public GiveAppAccessOperation GiveAccess { get; }
    public RemoveAppAccessOperation RemoveAccess { get; }
    public UnlockStaffMemberOperation Unlock { get; }

    /// <summary>Whether saving this person needs a password as well as a PIN.</summary>
    public bool NeedsPassword(Guid userUid, Guid? roleUid = null)
    {
        // A role passed in stands for the role about to be given; without one, the person's stored
        // flag and current roles decide. A person who cannot be found counts as not an
        // administrator.
        bool isAdministrator = roleUid is { } role
            ? role == ShippedRoles.AdministratorUid
            : users.Find(userUid)?.IsAdministrator == true;
        IEnumerable<Guid> roles = roleUid is { } chosen
            ? [chosen]
            : assignments.RolesOf(userUid).Select(each => each.Uid);
        bool startsWithPin = SignInMethodDefaults.StartsWithPin(isAdministrator, roles);
        return !startsWithPin;
    }

    /// <summary>
    /// Whether the person may open the handover at all: an active administrator.
    ///
    /// <para>
    /// The administration service re-checks on every save, so this is a courtesy rather than the
    /// rule.
    /// </para>
    /// </summary>
    public bool MayHandOver(UserActor actor)
    {
        ArgumentNullException.ThrowIfNull(actor);

        User? self = users.Find(actor.UserUid);
        return self is not null && self.IsAdministrator && self.Status == UserStatus.Active;
    }

    /// <summary>
    /// Give someone app access in the same breath as their first PIN and, where one is needed,
    /// their password.
    /// </summary>
    public async Task<HandOverOutcome> GiveAccessAsync(
        UserActor actor, Guid userUid, Guid roleUid, HandOverSecrets secrets,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        if (!MayHandOver(actor))
        {
            return new HandOverOutcome(HandOverVerdict.NotAdministrator);
        }

        bool needsPassword = NeedsPassword(userUid, roleUid);

        // Everything the caller typed is judged before anything is sent, so a PIN that was wrong
        // does not leave app access behind it.
        if (Typed(secrets, needsPassword) is { } refused)
        {
            return new HandOverOutcome(refused);
        }

        // Access is given only after every typed entry has been judged. If the PIN or the password
        // is refused further on, app access has already been given and is not taken back.
        StaffMemberOutcome access = StaffMemberOutcome.Settle(
            await GiveAccess.InvokeAsync(actor, new GiveAppAccessRequest(userUid, roleUid), cancellationToken).ConfigureAwait(false),
            userUid);
        if (!access.Applied)
        {
            return new HandOverOutcome(HandOverVerdict.AccessRefused, access.Verdict);
        }

        return await SetCredentialsAsync(actor, userUid, secrets, needsPassword, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reset a person's PIN and, where one is needed, their password without changing anything
    /// else about them.
    /// </summary>
    public Task<HandOverOutcome> ResetAsync(
        UserActor actor, Guid userUid, HandOverSecrets secrets,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // The same administrator check as a fresh hand-over, returned as a completed task so that
        // no credential is touched when it fails.
        if (!MayHandOver(actor))
        {
            return Task.FromResult(new HandOverOutcome(HandOverVerdict.NotAdministrator));
        }

        bool needsPassword = NeedsPassword(userUid);

        // The same judgement as a fresh hand-over: nothing is sent until both entries are consistent,
        // so a wrong PIN does not leave the password set behind it.
        if (Typed(secrets, needsPassword) is { } refused)
        {
            return Task.FromResult(new HandOverOutcome(refused));
        }

        return SetCredentialsAsync(actor, userUid, secrets, needsPassword, cancellationToken);
    }

    /// <summary>
    /// Change what the person is inside the app. When the administrator band is part of what
    /// moves, promotion and demotion go through the administration service.
    /// </summary>
    public async Task<RoleChangeOutcome> ChangeRoleAsync(
        UserActor actor, Guid userUid, Guid roleUid,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        User? person = users.Find(userUid);
        if (person is null)
        {
            return new RoleChangeOutcome(StaffMemberVerdict.UnknownPerson);
        }

        // Archived is reported ahead of no app access, because an archived person can be in both
        // states at once.
        if (!person.HasAppAccess || person.Status == UserStatus.Archived)
        {
            return new RoleChangeOutcome(person.Status == UserStatus.Archived
                ? StaffMemberVerdict.Archived
                : StaffMemberVerdict.NotInTheApp);
        }

        IReadOnlyList<Role> held = assignments.RolesOf(userUid);
        bool becomesOwner = roleUid == ShippedRoles.AdministratorUid;
        // NoChange needs exactly one role that is already the chosen one and an administrator flag
        // that already matches it; a person holding two roles, one of them the chosen one, still
        // goes on so the extra role is removed.
        if (held.Count == 1 && held[0].Uid == roleUid && person.IsAdministrator == becomesOwner)
        {
            return new RoleChangeOutcome(StaffMemberVerdict.NoChange);
        }

        // Demotion goes first because it refuses the last remaining administrator, so nothing
        // else is changed when it is refused.
        if (person.IsAdministrator && !becomesOwner)
        {
            UserAdministrationOutcome demoted = await administration.DemoteAdministratorAsync(
                actor, userUid, cancellationToken).ConfigureAwait(false);
            if (demoted.Verdict != UserAdministrationVerdict.Accepted)
            {
                return new RoleChangeOutcome(VerdictOf(demoted.Verdict));
            }
        }

        // Promotion goes before any role moves, so a refusal leaves the person's roles as they
        // were; refused for someone else, it says that only an owner makes an owner.
        if (becomesOwner && !person.IsAdministrator)
        {
            UserAdministrationOutcome promoted = await administration.PromoteToAdministratorAsync(
                actor, userUid, cancellationToken).ConfigureAwait(false);
            if (promoted.Verdict != UserAdministrationVerdict.Accepted)
            {
                return new RoleChangeOutcome(promoted.Verdict == UserAdministrationVerdict.SelfElevation && actor.UserUid != userUid
                    ? StaffMemberVerdict.NotAdministrator
                    : VerdictOf(promoted.Verdict));
            }
        }

        // Every other role is removed before the new one is added, so the person never holds the
        // old role and the new one together; the first refusal stops the loop and leaves earlier
        // removals in place.
        foreach (Role old in held.Where(each => each.Uid != roleUid))
        {
            StaffMemberVerdict? verdict = VerdictOf(await roleAdministration.Unassign.InvokeAsync(
                actor, new RoleAssignment(userUid, old.Uid), cancellationToken).ConfigureAwait(false));
            if (verdict is { } stopped)
            {
                return new RoleChangeOutcome(stopped);
            }
        }

        // Assign is skipped when the chosen role is already held, so a person who kept it among
        // several roles only loses the others.
        if (held.All(each => each.Uid != roleUid))
        {
            StaffMemberVerdict? verdict = VerdictOf(await roleAdministration.Assign.InvokeAsync(
                actor, new RoleAssignment(userUid, roleUid), cancellationToken).ConfigureAwait(false));
            if (verdict is { } stopped)
            {
                return new RoleChangeOutcome(stopped);
            }
        }

        // Whether the person still needs a password is read after the last change, so a move into
        // a role that starts with a password is reported even though no password was asked for
        // here.
        bool needsPassword = await AlignSignInMethodAsync(actor, userUid, cancellationToken).ConfigureAwait(false);
        return new RoleChangeOutcome(StaffMemberVerdict.Accepted, needsPassword);
    }

    /// <summary>Take someone out of active use, by the record's own door.</summary>
    public Task<StaffMemberOutcome> ArchiveAsync(
        UserActor actor, Guid userUid, string? reason, CancellationToken cancellationToken = default)
    {
        return ArchiveAsync(actor, userUid, reason, lastDay: null, cancellationToken);
    }

    /// <summary>
    /// Take someone out of active use, by the record's own door, recording when their work ended.
    ///
    /// <para>
    /// <paramref name="lastDay"/> is the day their work stopped, not the day this event happens,
    /// and is passed to the administration service as given.
    /// </para>
    /// </summary>
    public async Task<StaffMemberOutcome> ArchiveAsync(UserActor actor, Guid userUid, string? reason, DateOnly? lastDay, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // For an actor who manages staff, the archive is refused while pay is owed, earned but not
        // paid, or an advance or loan is still held.
        if (archiveCheck is not null && actor.Permissions.Has(Permissions.UserManage))
        {
            StaffArchiveRefusal? refusal = archiveCheck.Refusal(userUid);
            if (refusal is not null)
            {
                // Any refusal other than owed pay or earned-but-unpaid is reported as still
                // holding an advance or loan.
                StaffMemberVerdict verdict = refusal.Value switch
                {
                    StaffArchiveRefusal.OwedPay => StaffMemberVerdict.StillOwedPay,
                    StaffArchiveRefusal.EarnedNotPaid => StaffMemberVerdict.StillEarnedNotPaid,
                    _ => StaffMemberVerdict.StillHoldsAdvanceOrLoan,
                };
                return new StaffMemberOutcome(verdict, userUid);
            }
        }

        UserAdministrationOutcome archive = await administration.ArchiveUserAsync(
            actor, userUid, reason ?? string.Empty, lastDay, cancellationToken).ConfigureAwait(false);
        return new StaffMemberOutcome(VerdictOf(archive.Verdict), userUid);
    }

    private HandOverVerdict? Typed(HandOverSecrets secrets, bool needsPassword)
    {
        ReadOnlySpan<char> pin = secrets.Pin.Span;
        // Exactly four characters, each in the range '0' to '9'; "12a4" and "123" are both refused
        // before the PINs are compared.
        if (pin.Length != PinLength || pin.ContainsAnyExceptInRange('0', '9'))
        {
            return HandOverVerdict.PinNotFourDigits;
        }

        if (!pin.SequenceEqual(secrets.PinAgain.Span))
        {
            return HandOverVerdict.PinsDiffer;
        }

        if (!needsPassword)
        {
            return null;
        }

        // The password pair is only checked when the role needs one, so passwords typed for a
        // PIN-only role are ignored rather than refused.
        if (secrets.Password.Length < administration.PasswordMinimumLength)
        {
            return HandOverVerdict.PasswordTooShort;
        }

        // The password length is checked before the two entries are compared, so a short password
        // is reported as too short even when the two entries also differ.
        return secrets.Password.Span.SequenceEqual(secrets.PasswordAgain.Span) ? null : HandOverVerdict.PasswordsDiffer;
    }

    private async Task<HandOverOutcome> SetCredentialsAsync(
        UserActor actor, Guid userUid, HandOverSecrets secrets,
        bool needsPassword, CancellationToken cancellationToken)
    {
        // The PIN is set before the password, so when the password is refused the new PIN has
        // already been saved and stays in place.
        UserAdministrationOutcome pin = await administration.SetPinAsync(
            actor, userUid, secrets.Pin, cancellationToken).ConfigureAwait(false);
        if (pin.Verdict != UserAdministrationVerdict.Accepted)
        {
            return new HandOverOutcome(HandOverVerdictOf(pin.Verdict, isPassword: false));
        }

        if (needsPassword)
        {
            UserAdministrationOutcome password = await administration.SetPasswordChosenByHolderAsync(
                actor, userUid, secrets.Password, cancellationToken).ConfigureAwait(false);
            if (password.Verdict != UserAdministrationVerdict.Accepted)
            {
                return new HandOverOutcome(HandOverVerdictOf(password.Verdict, isPassword: true));
            }
        }

        // A profile still pointing at the other method is turned round rather than left to show
        // a way in that does not exist.
        await AlignSignInMethodAsync(actor, userUid, cancellationToken).ConfigureAwait(false);
        return new HandOverOutcome(HandOverVerdict.Saved);
    }

    /// <summary>
    /// Keep which method the login screen offers in step with which credentials exist, and
    /// report whether the person still needs a password.
    ///
    /// <para>
    /// The default is only moved to a method whose credential exists, so the login screen never
    /// names a way in that does not exist.
    /// </para>
    /// </summary>
    private async Task<bool> AlignSignInMethodAsync(UserActor actor, Guid userUid, CancellationToken cancellationToken)
    {
        User? person = users.Find(userUid);
        if (person is null)
        {
            return false;
        }

        bool startsWithPin = SignInMethodDefaults.StartsWithPin(
            person.IsAdministrator,
            assignments.RolesOf(userUid).Select(role => role.Uid));
        bool hasPassword = credentials.Find(userUid, CredentialMethod.Password) is not null;
        bool hasPin = credentials.Find(userUid, CredentialMethod.Pin) is not null;

        // The flag is turned only when the credential for the new method already exists; otherwise
        // it is left as it is and the return value reports the missing password instead.
        if (person.PinAsDefault != startsWithPin && (startsWithPin ? hasPin : hasPassword))
        {
            await administration.SetPinAsDefaultAsync(actor, userUid, startsWithPin, cancellationToken).ConfigureAwait(false);
        }

        // True only when the person's roles start them on a password and no password credential is
        // stored yet, for example after a move from a PIN role.
        return !startsWithPin && !hasPassword;
    }

    /// <summary>
    /// Permission denied and an attempt to raise one's own rights both show as not an
    /// administrator; a rejected credential is reported against the PIN or the password according
    /// to which step failed.
    /// </summary>
    private static HandOverVerdict HandOverVerdictOf(UserAdministrationVerdict verdict, bool isPassword) => verdict switch
    {
        UserAdministrationVerdict.PermissionDenied or UserAdministrationVerdict.SelfElevation => HandOverVerdict.NotAdministrator,
        UserAdministrationVerdict.NotCoordinator => HandOverVerdict.NotCoordinator,
        UserAdministrationVerdict.PinSaltNotGranted => HandOverVerdict.PinSaltNotGranted,
        UserAdministrationVerdict.CredentialRejected => isPassword ? HandOverVerdict.PasswordRefused : HandOverVerdict.Refused,
        _ => HandOverVerdict.Refused,
    };

    /// <summary>
    /// The administration service's verdicts folded into the staff verdicts. Any refusal not named
    /// here is reported as permission denied.
    /// </summary>
    private static StaffMemberVerdict VerdictOf(UserAdministrationVerdict verdict) => verdict switch
    {
        UserAdministrationVerdict.Accepted => StaffMemberVerdict.Accepted,
        UserAdministrationVerdict.LastActiveAdministrator => StaffMemberVerdict.LastActiveAdministrator,
        UserAdministrationVerdict.SelfElevation => StaffMemberVerdict.OwnRecord,
        UserAdministrationVerdict.UnknownUser => StaffMemberVerdict.UnknownPerson,
        UserAdministrationVerdict.TransitionNotAvailable => StaffMemberVerdict.Archived,
        UserAdministrationVerdict.NotCoordinator => StaffMemberVerdict.NotCoordinator,
        _ => StaffMemberVerdict.PermissionDenied,
    };

    /// <summary>
    /// Null means the step went through or changed nothing, so the role change carries on; any
    /// verdict returned stops the whole change.
    /// </summary>
    private static StaffMemberVerdict? VerdictOf(GuardedOutcome<RoleEditOutcome> outcome) => outcome.Verdict switch
    {
        GuardVerdict.Executed => outcome.Result.Verdict switch
        {
            RoleEditVerdict.Applied or RoleEditVerdict.NoChange => null,
            RoleEditVerdict.SelfElevation => StaffMemberVerdict.OwnRecord,
            RoleEditVerdict.UnknownRole => StaffMemberVerdict.UnknownRole,
            _ => StaffMemberVerdict.PermissionDenied,
        },
        GuardVerdict.NotCoordinator => StaffMemberVerdict.NotCoordinator,
        GuardVerdict.LicenceLocked => StaffMemberVerdict.LicenceLocked,
        _ => StaffMemberVerdict.PermissionDenied,
    };
}

/// <summary>
/// Everything a hand-over needs the administrator to type, as memory the caller can overwrite.
///
/// <para>
/// All four fields are always supplied; <see cref="StaffMemberAdministration.NeedsPassword"/>
/// decides whether the password pair is used.
/// </para>
/// </summary>
[EditionFeature(Feature.StockExceptions)]
public readonly record struct HandOverSecrets(
    ReadOnlyMemory<char> Pin,
    ReadOnlyMemory<char> PinAgain,
    ReadOnlyMemory<char> Password,
    ReadOnlyMemory<char> PasswordAgain);

/// <param name="NeedsPassword">Whether the person now signs in with a password, which decides what the caller must tell them.</param>
[EditionFeature(Feature.StockExceptions)]
public readonly record struct RoleChangeOutcome(StaffMemberVerdict Verdict, bool NeedsPassword = false);

/// <summary>
/// What became of an operation on a staff member.
///
/// <para>
/// <see cref="UserUid"/> is the person the outcome is reported against.
/// </para>
/// </summary>
[EditionFeature(Feature.StockExceptions)]
public readonly record struct StaffMemberOutcome(StaffMemberVerdict Verdict, Guid? UserUid)
{
    /// <summary>
    /// NoChange counts as applied, so giving access to someone who already has it still goes on to
    /// set their PIN.
    /// </summary>
    public bool Applied => Verdict is StaffMemberVerdict.Accepted or StaffMemberVerdict.NoChange;

    /// <summary>
    /// The guard's own refusals carry the given person; only an executed operation passes its own
    /// outcome on unchanged.
    /// </summary>
    public static StaffMemberOutcome Settle(GuardedOutcome<StaffMemberOutcome> outcome, Guid? userUid) => outcome.Verdict switch
    {
        GuardVerdict.Executed => outcome.Result,
        GuardVerdict.NotCoordinator => new StaffMemberOutcome(StaffMemberVerdict.NotCoordinator, userUid),
        GuardVerdict.LicenceLocked => new StaffMemberOutcome(StaffMemberVerdict.LicenceLocked, userUid),
        _ => new StaffMemberOutcome(StaffMemberVerdict.PermissionDenied, userUid),
    };
}
