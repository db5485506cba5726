using System;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Core.Auditing;
using TalroVia.Application.Licensing;
using TalroVia.Application.Security;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// What one Google sign-in says about the account that owns this cashier file and its
/// sync.
/// </summary>
public enum GoogleReauthenticationVerdict
{
    /// <summary>The same Google account this installation signed in with first.</summary>
    SameAccount,

    /// <summary>A different Google account. The refusal is audited.</summary>
    DifferentAccount,

    /// <summary>The person closed the browser page or declined the sign-in.</summary>
    Cancelled,

    /// <summary>Google sign-in is not available or did not complete. Nothing is
    /// implied about the account.</summary>
    Failed,

    /// <summary>The installation has no stored link — no Google account to compare with.</summary>
    NoLinkStored
}

/// <summary>
/// The outcome of <see cref="GoogleReauthentication.ReauthenticateAsync"/>, plus the one
/// raw Google ID token a successful attempt may hand to a caller that needs one.
/// </summary>
public sealed class GoogleReauthenticationResult
{
    /// <summary>
    /// Held privately so the token leaves only through TryReadRawIdToken, and only the SameAccount
    /// factory ever passes a non-null one.
    /// </summary>
    private readonly string? rawIdToken;

    /// <summary>
    /// Private so every result comes from one of the factories below, which fix which fields each
    /// verdict carries.
    /// </summary>
    private GoogleReauthenticationResult(
        GoogleReauthenticationVerdict verdict,
        string? storedEmail,
        SignInVerdict failure,
        string code,
        string? rawIdToken)
    {
        Verdict = verdict;
        StoredEmail = storedEmail;
        Failure = failure;
        Code = code;
        this.rawIdToken = rawIdToken;
    }

    public GoogleReauthenticationVerdict Verdict { get; }

    /// <summary>The email the installation has linked, for the screens to show both. Null
    /// only when <see cref="Verdict"/> is <see cref="GoogleReauthenticationVerdict.NoLinkStored"/>.</summary>
    public string? StoredEmail { get; }

    /// <summary>The broad failure class, defaulted when <see cref="Verdict"/> is not
    /// <see cref="GoogleReauthenticationVerdict.Failed"/>.</summary>
    public SignInVerdict Failure { get; }

    /// <summary>A stable diagnostic code for <see cref="Failure"/>; empty otherwise.</summary>
    public string Code { get; }

    /// <summary>True when the presented account matches the stored link.</summary>
    public bool IsSameAccount => Verdict == GoogleReauthenticationVerdict.SameAccount;

    /// <summary>
    /// The one raw Google ID token, handed back only when <see cref="Verdict"/> is
    /// <see cref="GoogleReauthenticationVerdict.SameAccount"/> — a caller that needs a
    /// fresh one to prove identity takes it here. Never logged, never stored.
    /// </summary>
    public bool TryReadRawIdToken([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? idToken)
    {
        idToken = rawIdToken;
        return idToken is not null;
    }

    /// <summary>
    /// The only path that carries a token, so a caller can never get one for a mismatched,
    /// cancelled or failed attempt.
    /// </summary>
    internal static GoogleReauthenticationResult Same(string storedEmail, string rawIdToken)
        => new(GoogleReauthenticationVerdict.SameAccount, storedEmail, SignInVerdict.None, string.Empty, rawIdToken);

    internal static GoogleReauthenticationResult Different(string storedEmail)
        => new(GoogleReauthenticationVerdict.DifferentAccount, storedEmail, SignInVerdict.None, string.Empty, null);

    internal static GoogleReauthenticationResult Cancelled(string storedEmail)
        => new(GoogleReauthenticationVerdict.Cancelled, storedEmail, SignInVerdict.None, string.Empty, null);

    internal static GoogleReauthenticationResult Failed(string storedEmail, SignInVerdict failure, string code)
        => new(GoogleReauthenticationVerdict.Failed, storedEmail, failure, code, null);

    /// <summary>
    /// The one verdict with a null StoredEmail; every other factory requires the linked email.
    /// </summary>
    internal static GoogleReauthenticationResult NoLink()
        => new(GoogleReauthenticationVerdict.NoLinkStored, null, SignInVerdict.None, string.Empty, null);

    public override string ToString() => Verdict.ToString();
}

/// <summary>
/// The one shared "is this the account that owns this installation?" check
/// every re-entry prompt uses.
///
/// Compares the presented account by Google's <c>sub</c>, never by email (that can change). A
/// different account, a failed sign-in, and a person with no link at all are three
/// distinct outcomes; only the first is ever reported as an account mismatch, and only
/// the first is audited — a Google outage must never read as a theft attempt.
/// </summary>
public sealed class GoogleReauthentication : IGoogleReauthentication
{
    /// <summary>
    /// Nullable on purpose: a missing sign-in provider is reported per call as Failed/NotConfigured
    /// instead of failing construction.
    /// </summary>
    private readonly IGoogleSignIn? google;
    private readonly IEvdeVelAccountLinkStore links;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    /// <summary>
    /// Read at audit time, not captured here, so the event records whatever register is current
    /// when a mismatch happens, including none.
    /// </summary>
    private readonly Func<Guid?> registerUid;

    public GoogleReauthentication(
        IGoogleSignIn? google,
        IEvdeVelAccountLinkStore links,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid)
    {
        ArgumentNullException.ThrowIfNull(links);
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(registerUid);

        this.google = google;
        this.links = links;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    /// <summary>Mirrors the wired <see cref="IGoogleSignIn"/> — false when no Google
    /// sign-in is available.</summary>
    public bool IsAvailable => google is not null;

    /// <summary>The email of the stored link, or null when no link is stored.</summary>
    public async Task<string?> ReadStoredEmailAsync(CancellationToken cancellationToken = default)
        => (await links.ReadAsync(cancellationToken).ConfigureAwait(false))?.Email;

    public async Task<GoogleReauthenticationResult> ReauthenticateAsync(
        GoogleReauthenticationPurpose purpose,
        Guid actorUid,
        GoogleSignInBrowserPage callbackPage,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(callbackPage);

        var stored = await links.ReadAsync(cancellationToken).ConfigureAwait(false);

        // Checked before provider availability so an installation with no link reads NoLinkStored
        // even when Google sign-in is not wired.
        if (stored is null)
        {
            return GoogleReauthenticationResult.NoLink();
        }

        // No browser round-trip is attempted; the stored email is still returned so screens can
        // show which account is expected.
        if (google is null)
        {
            return GoogleReauthenticationResult.Failed(
                stored.Email, SignInVerdict.NotConfigured, string.Empty);
        }

        var outcome = await google.SignInAsync(callbackPage, cancellationToken).ConfigureAwait(false);

        // A success without a link or a token is treated as a failure, so the subject comparison
        // below never runs on partial data.
        if (!outcome.IsSuccess
            || outcome.Link is not { } presented
            || !outcome.TryReadRawIdToken(out var rawIdToken))
        {
            // Declining is split out from other failures so a closed page shows as a cancel, not
            // as an error with a code.
            if (outcome.WasDeclined)
            {
                return GoogleReauthenticationResult.Cancelled(stored.Email);
            }

            // Failures are never audited; only a completed sign-in with another subject reaches
            // the audit below.
            var (failure, code) = SignInVerdicts.For(outcome);
            return GoogleReauthenticationResult.Failed(stored.Email, failure, code);
        }

        // Ordinal match on the subject alone; the same email with a different subject still counts
        // as a different account.
        if (string.Equals(presented.Subject, stored.Subject, StringComparison.Ordinal))
        {
            return GoogleReauthenticationResult.Same(stored.Email, rawIdToken);
        }

        // Awaited before returning, so if the audit write throws, the caller gets the exception
        // instead of a DifferentAccount result.
        await AuditDifferentAccountAsync(
            purpose, actorUid, stored, presented.Subject, presented.Email, cancellationToken)
            .ConfigureAwait(false);

        return GoogleReauthenticationResult.Different(stored.Email);
    }

    private Task AuditDifferentAccountAsync(
        GoogleReauthenticationPurpose purpose,
        Guid actorUid,
        StoredAccountLink stored,
        string presentedSubject,
        string presentedEmail,
        CancellationToken cancellationToken)
    {
        // Before holds the linked account and After holds the presented one, each as "subject
        // <email>"; the event is marked local-only.
        var @event = new AuditEvent
        {
            Action = AuditAction.GoogleReauthenticationDifferentAccount,
            EntityType = AuditEntityType.Operation,
            ActorUid = actorUid,
            BeforeValue = AuditValue.FromText(Label(stored.Subject, stored.Email)),
            AfterValue = AuditValue.FromText(Label(presentedSubject, presentedEmail)),
            Reason = purpose switch
            {
                GoogleReauthenticationPurpose.AdministratorRecovery => "administrator_recovery",
                GoogleReauthenticationPurpose.ConfirmComputer => "confirm_computer",
                _ => "unknown"
            },
            BranchUid = branchUid,
            RegisterUid = registerUid(),
            OnlineState = AuditOnlineState.Unknown
        };
        return audit.WriteAsync(@event, cancellationToken);
    }

    private static string Label(string subject, string email)
        => System.FormattableString.Invariant($"{subject} <{email}>");
}
