/*
 * Backs the first access page: it reads the navigator's state to offer either the Google button or
 * continuing as the signed-in email, and turns each choice into an AccessFlowEvent applied to the
 * navigator. A notice from an earlier sign-in is taken from the session once in the constructor
 * and shapes the notice, detail and unavailable texts that Resolve builds. Connectivity changes
 * are posted to the constructing thread and refresh the page; Dispose removes that handler.
 */
using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Support;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Access;

/// <summary>
/// The first page of access set-up: sign in with Google, or, once signed in, continue as that
/// account or switch to another. A notice left by an earlier sign-in that failed is shown once.
/// </summary>
public sealed class SignInWithGoogleViewModel : LocalisedViewModel, IDisposable
{
    private readonly ILocaliser localiser;
    private readonly IAccessPageNavigator navigator;
    private readonly IConnectivityMonitor connectivity;
    private readonly IExternalLauncher launcher;
    private readonly ISystemRegion region;
    /// <summary>
    /// Read once in the constructor and kept for the model's life, so every Resolve builds the same
    /// notice texts from it.
    /// </summary>
    private readonly SignInNotice? notice;
    /// <summary>
    /// The field initialiser captures SynchronizationContext.Current of the thread that builds this
    /// model, which is where connectivity refreshes are sent.
    /// </summary>
    private readonly UiPost post = new();
    private bool detailsExpanded;

    public SignInWithGoogleViewModel(
        ILocaliser localiser,
        IAccessPageNavigator navigator,
        IConnectivityMonitor connectivity,
        IExternalLauncher launcher,
        ISystemRegion region,
        CornerAction? corner)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(navigator);
        ArgumentNullException.ThrowIfNull(connectivity);
        ArgumentNullException.ThrowIfNull(launcher);
        ArgumentNullException.ThrowIfNull(region);
        this.localiser = localiser;
        this.navigator = navigator;
        this.connectivity = connectivity;
        this.launcher = launcher;
        this.region = region;
        Corner = corner;
        // Taken before Resolve runs, because Resolve and IsUnavailable read it.
        notice = navigator.Session.TakeNotice();
        Steps = [];
        StepsName = Title = Subtitle = SignInLabel = ContinueLabel = ContinueShortcut = DifferentAccountLabel = string.Empty;
        NoticeMessage = NoticeDetail = Details = DetailsToggleText = OfflineMessage = UnavailableMessage = string.Empty;
        FooterNote = PrivacyLabel = TermsLabel = string.Empty;
        // The monitor holds this handler until Dispose removes it.
        connectivity.Changed += OnConnectivityChanged;
        Resolve();
    }

    public IReadOnlyList<string> Steps { get; private set; }

    public int CurrentStep => 1;

    public string StepsName { get; private set; }

    public string Title { get; private set; }

    public string Subtitle { get; private set; }

    public string SignInLabel { get; private set; }

    /// <summary>Signed in already: an account has been identified and is not being reconfirmed.</summary>
    public bool IsSignedIn => navigator.State.Route is not null && !navigator.State.Reconfirming;

    public bool ShowGoogleButton => !IsSignedIn;

    public bool IsOffline => !connectivity.IsOnline;

    /// <summary>This build has no Google sign-in to offer.</summary>
    public bool IsUnavailable => notice?.Verdict == SignInVerdict.NotConfigured;

    /// <summary>
    /// Either cause blocks sign-in: offline, or a notice whose verdict is NotConfigured; SignIn
    /// then returns without applying an event.
    /// </summary>
    public bool CanSignIn => !IsOffline && !IsUnavailable;

    public string ContinueLabel { get; private set; }

    public string ContinueShortcut { get; private set; }

    public string DifferentAccountLabel { get; private set; }

    public bool HasNotice => NoticeMessage.Length > 0;

    public string NoticeMessage { get; private set; }

    public string NoticeDetail { get; private set; }

    public bool HasDetails => Details.Length > 0;

    public string Details { get; private set; }

    public bool AreDetailsExpanded => detailsExpanded;

    public string DetailsToggleText { get; private set; }

    public string OfflineMessage { get; private set; }

    public string UnavailableMessage { get; private set; }

    public string FooterNote { get; private set; }

    public string PrivacyLabel { get; private set; }

    public string TermsLabel { get; private set; }

    public CornerAction? Corner { get; }

    public bool HasCorner => Corner is not null;

    /// <summary>Starts the browser sign-in, when it can be started.</summary>
    public void SignIn()
    {
        // Re-checked because the method can be called while the button's enabled state is stale.
        if (!CanSignIn) return;
        navigator.Apply(new AccessFlowEvent.SignInStarted());
    }

    public void Continue()
    {
        // Continue is meaningful only once an account has been identified and is not being
        // reconfirmed; otherwise no event is applied.
        if (!IsSignedIn) return;
        navigator.Apply(new AccessFlowEvent.ContinueSignedIn());
    }

    /// <summary>
    /// Unlike SignIn and Continue, this applies its event with no guard, whatever the sign-in
    /// state.
    /// </summary>
    public void UseDifferentAccount() => navigator.Apply(new AccessFlowEvent.UseDifferentAccount());

    public void ToggleDetails()
    {
        detailsExpanded = !detailsExpanded;
        // Each call flips the flag; Refresh then runs, just as on a connectivity change.
        Refresh();
    }

    /// <summary>
    /// The privacy link is picked from the system region's code among the shipped country presets;
    /// the task's result is the launcher's.
    /// </summary>
    public Task<bool> OpenPrivacyAsync() => launcher.LaunchAsync(TelmeZoLinks.PrivacyForRegion(region.RegionCode, TalroVia.Core.Localisation.CountryPresets.Shipped));

    public Task<bool> OpenTermsAsync() => launcher.LaunchAsync(TelmeZoLinks.Terms);

    /// <summary>
    /// Unsubscribing ends the monitor's reference to this model.
    /// </summary>
    public void Dispose() => connectivity.Changed -= OnConnectivityChanged;

    protected override void Resolve()
    {
        // StepsName below is built from this list, so the steps are resolved first; with five
        // names it reads as step 1 of 5 with the first name.
        Steps = SignUpSupport.Steps(localiser);
        StepsName = SignUpSupport.StepsName(localiser, Steps);
        Title = localiser.Text(SignUpStringKeys.P1Heading);
        // Signed in, the subtitle names the account's email, empty when the state has none;
        // otherwise it is the general lede.
        Subtitle = IsSignedIn
            ? localiser.Text(SignUpStringKeys.P1SignedInAs, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["email"] = navigator.State.GoogleEmail ?? string.Empty,
            })
            : localiser.Text(SignUpStringKeys.P1Lede);
        SignInLabel = localiser.Text(AccessStringKeys.SignInWithGoogle);
        ContinueLabel = localiser.Text(SignUpStringKeys.P1Continue);
        ContinueShortcut = localiser.Text(SignInStringKeys.KeyEnter);
        DifferentAccountLabel = localiser.Text(SignUpStringKeys.P1DifferentAccount);
        OfflineMessage = localiser.Text(SignUpStringKeys.P1Offline);
        UnavailableMessage = localiser.Text(SignUpStringKeys.P1Unavailable);
        FooterNote = localiser.Text(SignUpStringKeys.P1Disclosure);
        PrivacyLabel = localiser.Text(SignUpStringKeys.P1Privacy);
        TermsLabel = localiser.Text(SignUpStringKeys.P1Terms);
        // Empty when there is no notice or its verdict maps to no key in NoticeKey, which also
        // makes HasNotice false; a NotConfigured verdict shows no notice but sets IsUnavailable.
        NoticeMessage = notice is { } left && NoticeKey(left.Verdict) is { } key ? localiser.Text(key) : string.Empty;
        // The extra fix-it line is given only for a ClockWrong verdict.
        NoticeDetail = notice?.Verdict == SignInVerdict.ClockWrong ? localiser.Text(SignUpStringKeys.NoticeClockFix) : string.Empty;
        // Details, and so HasDetails, exist only when the notice carries a non-empty code, which
        // fills the "code" placeholder.
        Details = notice is { Code.Length: > 0 } coded
            ? localiser.Text(SignUpStringKeys.NoticeReason, new Dictionary<string, string>(StringComparer.Ordinal) { ["code"] = coded.Code })
            : string.Empty;
        DetailsToggleText = localiser.Text(SignUpStringKeys.NoticeDetails);
    }

    /// <summary>The notice a failed sign-in leaves; none for a verdict that is not a failure.</summary>
    private static ResourceKey? NoticeKey(SignInVerdict verdict) => verdict switch
    {
        SignInVerdict.EmailUnverified => SignUpStringKeys.NoticeEmailUnverified,
        SignInVerdict.TokenFailed => SignUpStringKeys.NoticeTokenFailed,
        SignInVerdict.DeviceKeyFailed => SignUpStringKeys.NoticeDeviceKey,
        SignInVerdict.BlockedOrTimedOut => SignUpStringKeys.NoticeBlocked,
        SignInVerdict.ClockWrong => SignUpStringKeys.NoticeClockWrong,
        SignInVerdict.UpdateRequired => SignUpStringKeys.NoticeUpdateRequired,
        SignInVerdict.IdentityLost => SignUpStringKeys.NoticeIdentityLost,
        _ => null,
    };

    /// <summary>The monitor may raise this off the UI thread, so the refresh is posted.</summary>
    private void OnConnectivityChanged(object? sender, EventArgs e) => post.Run(Refresh);
}
