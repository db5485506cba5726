using TalroVia.Application.Licensing;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Access;

/// <summary>
/// Page 1a: "Finish making your POS" with the browser handoff. The app
/// never opens the browser itself: <see cref="AccessSignIn"/> displays the
/// link and listens, and this page says where the way back in shows.
///
/// Reconfirming sign-in reads the same except for the lede, which names
/// the shop when one is known.
/// </summary>
public sealed class ContinueInBrowserViewModel : LocalisedViewModel, IAccessPageStart, IDisposable
{
    private readonly ILocaliser localiser;
    private readonly IAccessPageNavigator navigator;
    private readonly AccessSignIn signIn;
    private readonly IClipboardWriter clipboard;
    private readonly bool reconfirming;
    private readonly string? shopName;
    private readonly UiPost post = new();
    private readonly CancellationTokenSource cancellation = new();
    private bool checking;
    private bool copyFailed;
    private int finished;

    public ContinueInBrowserViewModel(
        ILocaliser localiser,
        IAccessPageNavigator navigator,
        AccessSignIn signIn,
        IClipboardWriter clipboard)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(navigator);
        ArgumentNullException.ThrowIfNull(signIn);
        ArgumentNullException.ThrowIfNull(clipboard);

        this.localiser = localiser;
        this.navigator = navigator;
        this.signIn = signIn;
        this.clipboard = clipboard;

        AccessSetupState state = navigator.State;
        reconfirming = state.Reconfirming;
        // A stored profile name wins over a known business name; both may be null.
        shopName = state.Profile?.Name ?? state.KnownBusiness?.Name;

        Steps = [];
        // Everything starts empty so the properties are non-null before Resolve fills them;
        // Resolve is then called once here and again on each language change.
        StepsName = Heading = Lede = CancelLabel = CancelKey = ""; HelpQuestion = "";
        CopyLinkLabel = PasteLine = CopyFailedLine = "";
        Resolve();
    }

    public IReadOnlyList<string> Steps { get; private set; }

    /// <summary>
    /// Reconfirming shows step 6, while first sign-up is step 1.
    /// </summary>
    public int CurrentStep => reconfirming ? 6 : 1;

    public string StepsName { get; private set; }
    public string Heading { get; private set; }
    public string Lede { get; private set; }
    public string CancelLabel { get; private set; }
    public string CancelKey { get; private set; }
    public string HelpQuestion { get; private set; }
    public string CopyLinkLabel { get; private set; }
    public string PasteLine { get; private set; }
    public string CopyFailedLine { get; private set; }
    public bool CopyFailed => copyFailed;
    /// <summary>True once the link has been handed on; the lede switches.</summary>
    public bool IsChecking => checking;
    public bool IsReconfirming => reconfirming;

    /// <summary>The listener's wait.</summary>
    public Task Running { get; private set; } = Task.CompletedTask;

    /// <summary>Starts listening; the answer arrives through the navigator.</summary>
    public void Begin() => Running = RunAsync();

    /// <summary>Tells the session the page is showing, so its heading is read out once it has loaded.</summary>
    public void ReportShown() => navigator.Session.Announce(Heading);

    /// <summary>Leaves once the flow finds an answer; safe to await directly.</summary>
    public async Task RunAsync()
    {
        AccessSignInAttempt attempt;

        try
        {
            // ConfigureAwait(true) keeps Finish, and so navigator.Apply, on the captured context.
            attempt = await signIn.RunAsync(
                new GoogleSignInBrowserPage(
                    localiser.Text(SignUpStringKeys.BrowserTitle),
                    localiser.Text(SignUpStringKeys.BrowserMessage)),
                () => post.Run(() =>
                {
                    checking = true;
                    Refresh();
                }),
                cancellation.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // A cancel from the user or from Dispose carries no verdict, so no notice is left, and
            // while reconfirming it turns into Back below.
            attempt = new AccessSignInAttempt(new AccessFlowEvent.SignInAbandoned(), SignInVerdict.None, "");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            attempt = new AccessSignInAttempt(
                new AccessFlowEvent.SignInAbandoned(), SignInVerdict.TokenFailed, exception.GetType().Name);
        }

        Finish(attempt);
    }

    /// <summary>Stops listening; the flow records one abandonment.</summary>
    public void Cancel() => cancellation.Cancel();

    /// <summary>The same link, on the clipboard — never opened.</summary>
    public async Task CopyLinkAsync()
    {
        Uri? link = signIn.PendingLink;
        // A missing pending link counts as a failed copy, and the clipboard is never called for
        // it.
        bool copied = link is not null && await clipboard.WriteAsync(link.AbsoluteUri).ConfigureAwait(true);

        // The failure line tracks only the latest attempt; a later copy that succeeds hides it
        // again.
        copyFailed = !copied;
        Notify(nameof(CopyFailed));

        if (copied)
        {
            navigator.Session.Announce(localiser.Text(SignUpStringKeys.P1aLinkCopied));
        }
    }

    public void Dispose()
    {
        cancellation.Cancel();
        cancellation.Dispose();
    }

    protected override void Resolve()
    {
        Steps = SignUpSupport.Steps(localiser);
        // When reconfirming, the step list reads as done, with the total fixed at five and
        // formatted invariantly.
        StepsName = reconfirming
            ? localiser.Text(SignUpStringKeys.P1aStepsDone, new Dictionary<string, string>(StringComparer.Ordinal) { ["total"] = 5.ToString(System.Globalization.CultureInfo.InvariantCulture) })
            : SignUpSupport.StepsName(localiser, Steps);
        Heading = localiser.Text(SignUpStringKeys.P1aHeading);
        // Once the link is handed on, the checking line takes priority over both ledes.
        Lede = checking
            ? localiser.Text(SignUpStringKeys.P1aChecking)
            : reconfirming
                ? ReconfirmLine()
                : localiser.Text(SignUpStringKeys.P1aLede);
        CancelLabel = localiser.Text(SignUpStringKeys.P1aCancel);
        CancelKey = localiser.Text(StringKeys.SalesKeyEscape);
        HelpQuestion = localiser.Text(SignUpStringKeys.P1aHelpQuestion);
        CopyLinkLabel = localiser.Text(SignUpStringKeys.P1aCopyLink);
        PasteLine = localiser.Text(SignUpStringKeys.P1aPaste);
        CopyFailedLine = localiser.Text(SignUpStringKeys.P1aCopyFailed);
    }

    /// <summary>
    /// A blank or whitespace shop name falls back to the unnamed reconfirm line.
    /// </summary>
    private string ReconfirmLine() => string.IsNullOrWhiteSpace(shopName)
        ? localiser.Text(SignUpStringKeys.P1aReconfirm)
        : localiser.Text(SignUpStringKeys.P1aReconfirmNamed, new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = shopName });

    private void Finish(AccessSignInAttempt attempt)
    {
        // Only the first call gets past this exchange; a second finish, such as Dispose cancelling
        // after an answer was applied, returns without recording or navigating again.
        if (Interlocked.Exchange(ref finished, 1) != 0)
        {
            return;
        }

        AccessFlowEvent flowEvent = attempt.Event;

        // While reconfirming, abandonment means going back untouched, not
        // the flow's cancel offer.
        if (flowEvent is AccessFlowEvent.SignInAbandoned && attempt.Verdict == SignInVerdict.None && reconfirming)
        {
            flowEvent = new AccessFlowEvent.Back();
        }

        // Only attempts with a verdict leave a notice; a plain cancel leaves none.
        if (attempt.Verdict != SignInVerdict.None)
        {
            navigator.Session.LeaveNotice(new SignInNotice(attempt.Verdict, attempt.Code));
        }

        navigator.Apply(flowEvent);
    }
}
