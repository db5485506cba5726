/*
 * Keeps a page that appears after the service could not be reached: it counts down to the next
 * automatic attempt, lets the user retry at once, and navigates away once an attempt ends in
 * anything other than an unreachable or rate-limited failure. Begin starts either an immediate
 * attempt or a one-second timer, and each Tick lowers remainingSeconds until it reaches zero and
 * calls TryNowAsync. A further reachability failure raises the failure count, waits for the longer
 * of the scheduled delay and the server's requested wait, and restarts the countdown. The gate
 * lock guards the timer and the moved flag, so Move and Dispose stop the countdown and nothing
 * restarts it afterwards.
 */
namespace TalroVia.Presentation.Access;

using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Formatting;
using TalroVia.Core.Support;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

/// <summary>P1b — every attempt to reach the service has failed. It keeps
/// trying in the background meanwhile, and moves on to Sign In the moment one succeeds.</summary>
public sealed class CannotReachTelmeZoViewModel : LocalisedViewModel, IAccessPageStart, IDisposable
{
    /// <summary>
    /// The raw digits go to the chat link, and a grouped form of them is shown as Number.
    /// </summary>
    private const string SupportPhoneDigits = "+15550100123";

    private readonly ILocaliser localiser;
    private readonly IAccessPageNavigator navigator;
    private readonly AccessSignIn signIn;
    private readonly IValueFormatter formatter;
    private readonly TimeProvider time;
    private readonly RetrySchedule schedule;
    private readonly IExternalLauncher launcher;
    private readonly IClipboardWriter clipboard;
    private readonly bool retryAtOnce;
    /// <summary>
    /// Timer callbacks reach Tick only through post.Run, never directly from the timer.
    /// </summary>
    private readonly UiPost post = new();
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Guards the timer and the moved flag, which TryNowAsync, StartCountdown, Move and Dispose all
    /// touch.
    /// </summary>
    private readonly Lock gate = new();

    private ITimer? timer;
    /// <summary>
    /// Starts at 1, so the first countdown uses schedule.DelayAfter(1). Each later reachability
    /// failure increments it before the next delay is looked up.
    /// </summary>
    private int failures = 1;
    private int remainingSeconds;
    private bool trying;
    /// <summary>
    /// Set once by Move. After that, no attempt, tick or countdown goes ahead.
    /// </summary>
    private bool moved;

    public CannotReachTelmeZoViewModel(ILocaliser localiser, IAccessPageNavigator navigator,
        AccessSignIn signIn, IValueFormatter formatter, TimeProvider time, RetrySchedule schedule,
        IExternalLauncher launcher, IClipboardWriter clipboard, bool retryAtOnce)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(navigator);
        ArgumentNullException.ThrowIfNull(signIn);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(schedule);
        ArgumentNullException.ThrowIfNull(launcher);
        ArgumentNullException.ThrowIfNull(clipboard);
        this.localiser = localiser;
        this.navigator = navigator;
        this.signIn = signIn;
        this.formatter = formatter;
        this.time = time;
        this.schedule = schedule;
        this.launcher = launcher;
        this.clipboard = clipboard;
        this.retryAtOnce = retryAtOnce;
        // The cast truncates, so a 4.9 s delay shows as 4. Later delays use Math.Ceiling instead.
        remainingSeconds = (int)schedule.DelayAfter(failures).TotalSeconds;
        Steps = [];
        // These are placeholders until Resolve fills them on the next line.
        StepsName = Heading = Lede = TryNowLabel = CountdownText = StillStuck = WhatsAppLabel = CopyLabel = DifferentAccountLabel = string.Empty;
        Number = TelmeZoSupport.Grouped(SupportPhoneDigits);
        Resolve();
    }

    public int CurrentStep => 1;

    public IReadOnlyList<string> Steps { get; private set; }

    public string StepsName { get; private set; }

    public string Heading { get; private set; }

    public string Lede { get; private set; }

    public string TryNowLabel { get; private set; }

    public string CountdownText { get; private set; }

    public bool IsTrying => trying;

    public string StillStuck { get; private set; }

    public string Number { get; }

    public string WhatsAppLabel { get; private set; }

    public string CopyLabel { get; private set; }

    public string DifferentAccountLabel { get; private set; }

    public int RemainingSeconds => remainingSeconds;

    public int Failures => failures;

    /// <summary>
    /// Holds the latest attempt started by Begin or Tick so callers can await it. Until then it is
    /// already completed.
    /// </summary>
    public Task Running { get; private set; } = Task.CompletedTask;

    public void Begin()
    {
        if (retryAtOnce)
        {
            Running = TryNowAsync();
            return;
        }
        StartCountdown();
    }

    /// <summary>Identify the device now. A failure waiting longer is honoured and the count restarts.</summary>
    public async Task TryNowAsync()
    {
        using (gate.EnterScope())
        {
            // Rejects overlapping attempts. Disposing the timer here stops ticks while the call is
            // in flight.
            if (trying || moved) return;
            trying = true;
            timer?.Dispose();
            timer = null;
        }
        Refresh();
        Notify(nameof(IsTrying));
        AccessSignInAttempt attempt;
        // Dispose cancels this token, and the attempt then ends without navigating.
        try { attempt = await signIn.IdentifyAsync(cancellation.Token); }
        catch (OperationCanceledException) { return; }
        trying = false;
        Notify(nameof(IsTrying));
        // Only Unreachable or RateLimited keeps the user on this page. Any other result, success
        // or another failure, moves on.
        if (attempt.Event is AccessFlowEvent.IdentifyFailed { Failure: { } failure }
            && failure.Kind is AccessCallFailureKind.Unreachable or AccessCallFailureKind.RateLimited)
        {
            failures++;
            // For example, with a scheduled 10 s and RetryAfter 12.3 s, the wait is 13. With
            // RetryAfter null, it is 10.
            remainingSeconds = (int)Math.Ceiling(Longest(schedule.DelayAfter(failures), failure.RetryAfter).TotalSeconds);
            Refresh();
            StartCountdown();
            return;
        }
        MoveOn(attempt);
    }

    /// <summary>Forgets the identifier and goes back to choosing an account.</summary>
    public bool UseDifferentAccount()
    {
        // The identifier is forgotten before navigating, so the next page starts without it.
        signIn.Identifier.Forget();
        return Move(new AccessFlowEvent.UseDifferentAccount());
    }

    public Task<bool> OpenWhatsAppAsync() =>
        SignUpSupport.OpenChatAsync(launcher, SupportPhoneDigits,
            localiser.Text(SignUpStringKeys.SupportMessageStuck));

    public async Task CopyNumberAsync()
    {
        // The copy is announced only when the write reports success.
        if (await clipboard.WriteAsync(Number).ConfigureAwait(true))
            navigator.Session.Announce(localiser.Text(AccessStringKeys.NumberCopied));
    }

    protected override void Resolve()
    {
        Steps = SignUpSupport.Steps(localiser);
        StepsName = SignUpSupport.StepsName(localiser, Steps);
        Heading = localiser.Text(SignUpStringKeys.P1bHeading);
        Lede = localiser.Text(SignUpStringKeys.P1bLede);
        TryNowLabel = localiser.Text(AccessStringKeys.TryNow);
        StillStuck = localiser.Text(SignUpStringKeys.P1bStillStuck);
        WhatsAppLabel = localiser.Text(AccessStringKeys.MessageOnWhatsApp);
        CopyLabel = localiser.Text(AccessStringKeys.CopyNumber);
        DifferentAccountLabel = localiser.Text(SignUpStringKeys.P1DifferentAccount);
        // While an attempt runs, a "trying" text replaces the countdown. Otherwise the formatted
        // remaining time fills the "time" placeholder.
        CountdownText = trying
            ? localiser.Text(SignUpStringKeys.P1bTrying)
            : localiser.Text(AccessStringKeys.RetryingIn,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["time"] = formatter.Countdown(TimeSpan.FromSeconds(remainingSeconds)) });
    }

    /// <summary>
    /// A null or shorter requested wait falls back to the scheduled delay.
    /// </summary>
    private static TimeSpan Longest(TimeSpan scheduled, TimeSpan? asked) => asked is { } wait && wait > scheduled ? wait : scheduled;

    private void StartCountdown()
    {
        using (gate.EnterScope())
        {
            if (moved) return;
            timer?.Dispose();
            // Any running timer is replaced. The first tick comes after one second, then one every
            // second.
            timer = time.CreateTimer(_ => post.Run(Tick), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }
    }

    private void Tick()
    {
        // Ticks that arrive during an attempt or after navigation are ignored.
        if (trying || moved) return;
        remainingSeconds = Math.Max(0, remainingSeconds - 1);
        // At zero the attempt starts and disposes the timer itself.
        if (remainingSeconds == 0) Running = TryNowAsync();
        else Refresh();
    }

    private void MoveOn(AccessSignInAttempt attempt)
    {
        // A notice is left for the next page only when the verdict is not None (a failure).
        if (attempt.Verdict != SignInVerdict.None)
            navigator.Session.LeaveNotice(new SignInNotice(attempt.Verdict, attempt.Code));
        Move(attempt.Event);
    }

    private bool Move(AccessFlowEvent accessEvent)
    {
        // moved is set under the lock before Apply, so no later tick or failure can restart the
        // countdown.
        using (gate.EnterScope()) { moved = true; timer?.Dispose(); timer = null; }
        // Returns whether the navigator accepted the event.
        return navigator.Apply(accessEvent).Accepted;
    }

    public void Dispose()
    {
        // The timer is stopped first, then the token is cancelled so that any in-flight
        // IdentifyAsync ends.
        using (gate.EnterScope()) { timer?.Dispose(); timer = null; }
        cancellation.Cancel();
        cancellation.Dispose();
    }
}
