using System.Runtime.InteropServices;
using TalroVia.Application.Licensing;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Application.Telemetry;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Formatting;
using TalroVia.Core.Security;
using TalroVia.Domain.Licensing;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>What a Google recovery reset ended in, for which administrator, and the credential
/// verdict when the new password was refused.</summary>
public readonly record struct GoogleRecoveryResetOutcome(
    GoogleRecoveryResetVerdict Verdict,
    Guid? AdministratorUid,
    CredentialVerdict? CredentialVerdict);

/// <summary>
/// Recovery by re-proving the entitlement's Google account, and only by that
/// (§4.4 S5). Google Sign-In answers "is this person the account we linked" -
/// it answers nothing about forgetting a password, so it must never be reachable
/// before PIN-OR-PASSWORD, and nothing here reads a password or a PIN.
///
/// Proven, then discarded: the ID token, the subject, the email and every
/// consent token. What survives is a flag held in memory for ten minutes, and
/// even that does not unlock anything - the reset is still the administration
/// service's own confirmed change, attended, under every rule a user-initiated
/// credential change obeys (a signed licence token, a minimum length, both
/// blocklists, and every session signed out).
/// </summary>
public sealed class GoogleAdministratorRecovery : IGoogleAdministratorRecovery
{
    /// <summary>Ten minutes, by this machine's own effective clock.</summary>
    public static readonly TimeSpan AuthorisationLifetime = TimeSpan.FromMinutes(10);

    private readonly IGoogleReauthentication reauthentication;
    private readonly IUserStore users;
    private readonly UserAdministrationService administration;
    private readonly IAuthFailureStore failures;
    private readonly IAuditWriter audit;
    private readonly IClock clock;
    private readonly ICloudTelemetrySink? telemetry;
    private readonly Guid branchUid;
    private readonly Func<Guid?> registerUid;

    /// <summary>
    /// The gate serialises every read and write of outstanding, so issuing, redeeming, expiring and
    /// discarding a proof never interleave; only one authorisation exists at a time.
    /// </summary>
    private readonly System.Threading.Lock gate = new();
    /// <summary>
    /// The single proof that may be redeemed. A newer proof replaces it, so any earlier instance
    /// stops matching by reference and is refused.
    /// </summary>
    private GoogleRecoveryAuthorisation? outstanding;

    public GoogleAdministratorRecovery(
        IGoogleReauthentication reauthentication,
        IUserStore users,
        UserAdministrationService administration,
        IAuthFailureStore failures,
        IAuditWriter audit,
        IClock clock,
        ICloudTelemetrySink? telemetry,
        Guid branchUid,
        Func<Guid?> registerUid)
    {
        ArgumentNullException.ThrowIfNull(reauthentication);
        ArgumentNullException.ThrowIfNull(users);
        ArgumentNullException.ThrowIfNull(administration);
        ArgumentNullException.ThrowIfNull(failures);
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(registerUid);

        this.reauthentication = reauthentication;
        this.users = users;
        this.administration = administration;
        this.failures = failures;
        this.audit = audit;
        this.clock = clock;
        this.telemetry = telemetry;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    /// <inheritdoc />
    public bool IsAvailable => reauthentication.IsAvailable;

    /// <inheritdoc />
    public int PasswordMinimumLength => administration.FirstAdministratorPasswordMinimumLength;

    /// <inheritdoc />
    public async Task<GoogleRecoveryTarget?> DescribeAsync(
        Guid administratorUid, CancellationToken cancellationToken = default)
    {
        // An unknown uid, a non-administrator and an inactive account all come back as null, so
        // the caller cannot tell which one applied.
        User? target = ActiveAdministrator(administratorUid);
        if (target is null) return null;

        // Only the masked form of the stored email leaves this method. With no link stored, the
        // target carries null in place of an address.
        string? stored = await reauthentication.ReadStoredEmailAsync(cancellationToken).ConfigureAwait(false);
        return new GoogleRecoveryTarget(
            target.Uid, target.Username.Display,
            stored is null ? null : ValueFormat.MaskedEmail(stored));
    }

    /// <inheritdoc />
    public async Task<GoogleRecoveryProof> ProveAsync(
        Guid administratorUid, GoogleSignInBrowserPage callbackPage, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(callbackPage);

        // Nothing is spent proving an account for a person who could not be reset
        // if proven - the account picker and the sign-in are refused up here,
        // before any of it starts.
        if (ActiveAdministrator(administratorUid) is null)
        {
            return new GoogleRecoveryProof(GoogleRecoveryProofVerdict.NotAnActiveAdministrator, null, null,
                SignInVerdict.None, "");
        }

        GoogleReauthenticationResult result = await reauthentication.ReauthenticateAsync(
            GoogleReauthenticationPurpose.AdministratorRecovery, administratorUid, callbackPage,
            cancellationToken).ConfigureAwait(false);

        // The same masked form is used for every verdict but NoLinkStored, which has no stored
        // email to show.
        string? masked = result.StoredEmail is null ? null : ValueFormat.MaskedEmail(result.StoredEmail);
        switch (result.Verdict)
        {
            case GoogleReauthenticationVerdict.SameAccount:
                // The expiry is taken from the effective clock at the moment of proof, so a proof
                // made at 12:00 stops working at 12:10 by that same clock.
                var authorisation = new GoogleRecoveryAuthorisation(
                    administratorUid,
                    clock.Effective + AuthorisationLifetime);
                // Replacing rather than adding means a second successful proof invalidates the
                // first at once.
                lock (gate) outstanding = authorisation;
                return new GoogleRecoveryProof(GoogleRecoveryProofVerdict.Proven, authorisation, masked,
                    SignInVerdict.None, "");

            case GoogleReauthenticationVerdict.DifferentAccount:
                return new GoogleRecoveryProof(GoogleRecoveryProofVerdict.DifferentAccount, null, masked,
                    SignInVerdict.None, "");

            case GoogleReauthenticationVerdict.Cancelled:
                return new GoogleRecoveryProof(GoogleRecoveryProofVerdict.Cancelled, null, masked,
                    SignInVerdict.None, "");

            case GoogleReauthenticationVerdict.NoLinkStored:
                return new GoogleRecoveryProof(GoogleRecoveryProofVerdict.NoLinkStored, null, null,
                    SignInVerdict.None, "");

            default:
                // The account could not be confirmed, which is not the same fact as
                // "a different account was used". No such outcome may unlock
                // administrator recovery.
                return new GoogleRecoveryProof(GoogleRecoveryProofVerdict.Failed, null, masked,
                    result.Failure, result.Code);
        }
    }

    /// <inheritdoc />
    public async Task<GoogleRecoveryResetOutcome> ResetPasswordAsync(
        GoogleRecoveryAuthorisation authorisation, ReadOnlyMemory<char> newPassword,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(authorisation);

        // First, before anything else, within one lock: the proof must be the
        // outstanding one and unexpired. An expired outstanding proof is cleared
        // here, so it cannot be left waiting to meet a later moment.
        bool authorised;
        lock (gate)
        {
            // Identity comparison, not value equality: a copy or a reconstructed authorisation
            // with the same uid and expiry never matches. The expiry bound is strict, so at
            // exactly the expiry instant the proof is already refused.
            authorised = ReferenceEquals(authorisation, outstanding)
                && clock.Effective < authorisation.ExpiresAtEffectiveUtc;
            // Only the outstanding proof is cleared. A stale instance must not wipe out a newer,
            // valid proof held by someone else.
            if (!authorised && ReferenceEquals(authorisation, outstanding)) outstanding = null;
        }

        if (!authorised)
        {
            return new GoogleRecoveryResetOutcome(
                GoogleRecoveryResetVerdict.NotAuthorised, authorisation.AdministratorUid, null);
        }

        // Captured once.
        Guid administratorUid = authorisation.AdministratorUid;
        // Checked again after authorisation, because the account may have been demoted or
        // deactivated during the ten minutes.
        if (ActiveAdministrator(administratorUid) is null)
        {
            return new GoogleRecoveryResetOutcome(
                GoogleRecoveryResetVerdict.TargetNotAnActiveAdministrator, administratorUid, null);
        }

        // The administration service's confirmed own-password change, and nothing
        // beside it: every rule on the new password runs inside
        // UserAdministrationService, not here, and not in a second copy.
        UserAdministrationOutcome changed = await administration.ChangeOwnAdministratorPasswordAsync(
            new UserActor(administratorUid, EffectivePermissionSet.None, null),
            newPassword, cancellationToken).ConfigureAwait(false);

        if (changed.Verdict != UserAdministrationVerdict.Accepted)
        {
            // Any refusal other than a credential verdict is reported as the target no longer
            // being an active administrator.
            return changed.Verdict == UserAdministrationVerdict.CredentialRejected
                ? new GoogleRecoveryResetOutcome(
                    GoogleRecoveryResetVerdict.PasswordRejected, administratorUid, changed.CredentialVerdict)
                : new GoogleRecoveryResetOutcome(
                    GoogleRecoveryResetVerdict.TargetNotAnActiveAdministrator, administratorUid, null);
        }

        // Only now, when a person really was reset - a refused password must not
        // spend the anomaly signal the prevention exists to keep rare.
        lock (gate) outstanding = null;
        // Telemetry is optional; when no sink is supplied, the recovery is simply not counted.
        telemetry?.TryQueueAdministratorRecovery("google");

        // Captured before the clear, so the record names what was cleared.
        LockoutState before = failures.Read(administratorUid);

        // Recovering an account also clears its count of failed attempts: the
        // row's own reset path, nothing new. A store error must never undo an
        // accepted reset.
        bool lockoutCleared = true;
        try
        {
            // This runs after the password change has been accepted. A failure here is reported
            // and recorded in the audit, but it does not roll back the reset.
            failures.Write(administratorUid, LockoutState.None);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Faults.Report(ex, "GoogleAdministratorRecovery.ClearLockout");
            // This makes the audit's after value repeat the before count, so the row does not
            // claim a clear that never happened.
            lockoutCleared = false;
        }

        // Its own countable action - no secret anywhere on it.
        await audit.WriteAsync(new()
        {
            Action = AuditAction.AdministratorPasswordResetByGoogle,
            EntityType = AuditEntityType.User,
            EntityUid = administratorUid,
            ActorUid = administratorUid,
            BeforeValue = AuditValue.FromNumber(before.ConsecutiveFailures),
            AfterValue = AuditValue.FromNumber(lockoutCleared ? 0 : before.ConsecutiveFailures),
            Reason = "google",
            BranchUid = branchUid,
            RegisterUid = registerUid(),
            OnlineState = AuditOnlineState.Online,
        }, cancellationToken).ConfigureAwait(false);

        return new GoogleRecoveryResetOutcome(
            GoogleRecoveryResetVerdict.Accepted, administratorUid, null);
    }

    /// <inheritdoc />
    public void Discard(GoogleRecoveryAuthorisation authorisation)
    {
        ArgumentNullException.ThrowIfNull(authorisation);
        lock (gate)
        {
            // Discarding a stale or foreign instance has no effect, so a newer outstanding proof
            // survives.
            if (ReferenceEquals(authorisation, outstanding)) outstanding = null;
        }
    }

    private User? ActiveAdministrator(Guid uid)
    {
        User? user = users.Find(uid);
        // The user is returned only when all three conditions hold; any other case gives null.
        return user is not null && user.IsAdministrator && user.Status == UserStatus.Active ? user : null;
    }
}
