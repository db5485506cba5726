/*
 * Runs the final access page, which makes one finishing call through IAccessFinishing, shows its
 * progress as a checklist of two or three stages, and turns the outcome into a flow event for the
 * navigator or into one of several page modes. Begin starts the call, or first asks the user to
 * confirm identity. A failure that may clear by itself starts a one-second countdown whose ticks
 * go through UiPost and retry at zero, and the telephone setup page is offered after enough such
 * failures. The gate lock guards trying, moved, disposed and the timer. Once Move sets moved, no
 * retry or countdown starts again.
 */
using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Access.Finishing;

/// <summary>
/// Creates the account and, for an existing signer, adds the shop. It does
/// not wait on the updated seed data: that would let a slow connection stop
/// the user.
/// </summary>
public sealed class FinishingPageViewModel
    : LocalisedViewModel, IAccessPageStart, IDisposable
{
    /// <summary>
    /// Backs off from ten seconds to one minute. DelayAfter and EscalateAfter are read from the
    /// schedule field passed to the constructor, not from this one.
    /// </summary>
    public static readonly RetrySchedule Schedule =
        RetrySchedule.Backoff(TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(1), 3);

    private readonly ILocaliser localiser;
    private readonly IAccessPageNavigator navigator;
    private readonly IAccessFinishing finishing;
    private readonly FinishingSession session;
    private readonly IValueFormatter formatter;
    private readonly TimeProvider time;
    private readonly RetrySchedule schedule;
    private readonly IExternalLauncher launcher;
    private readonly IClipboardWriter clipboard;
    /// <summary>
    /// Chooses three stages instead of two, and makes TrialUsedOnThisComputer a refusal the flow
    /// can fix.
    /// </summary>
    private readonly bool licensed;
    /// <summary>
    /// True when a known signer adds a shop rather than signing up; such a page has no step list
    /// and reports step 0.
    /// </summary>
    private readonly bool returning;
    /// <summary>
    /// Picks the middle stage's text for a licensed returning signer: StageTrial when true,
    /// StageContinuing otherwise.
    /// </summary>
    private readonly bool startsTrial;
    /// <summary>
    /// Holds one entry per stage name built in Resolve, matched by index; after construction only
    /// Finished changes it.
    /// </summary>
    private readonly ChecklistState[] stages;
    private readonly UiPost post;
    /// <summary>
    /// Cancelled only in Dispose, which stops an in-flight FinishAsync.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();
    private readonly System.Threading.Lock gate = new();
    /// <summary>
    /// Builds the telephone setup page; when null, the option never shows.
    /// </summary>
    private readonly Func<TelephoneSetupRequest, object>? setUpByPhone;
    private ITimer? timer;
    /// <summary>
    /// Counts only Unreachable and RateLimited failures and is never reset; it feeds DelayAfter and
    /// the escalation test.
    /// </summary>
    private int failures;
    private int remainingSeconds;
    private bool trying;
    /// <summary>
    /// Set once an event has gone to the flow, and it blocks further attempts and countdowns; only
    /// a refused ConfirmIdentity clears it again.
    /// </summary>
    private bool moved;
    private bool disposed;
    private FinishingPageMode mode;
    /// <summary>
    /// Holds the text key shown as TroubleLede while the mode is Refused.
    /// </summary>
    private ResourceKey refusal;

    /// <summary>
    /// A page for one finishing call: a new account's (sign-up) or, with
    /// <paramref name="returning"/>, a known signer's shop on this computer. The first stage runs
    /// from the start; nothing is sent until <see cref="Begin"/>.
    /// </summary>
    public FinishingPageViewModel(
        ILocaliser localiser,
        IAccessPageNavigator navigator,
        IAccessFinishing finishing,
        FinishingSession session,
        IValueFormatter formatter,
        TimeProvider time,
        RetrySchedule schedule,
        IExternalLauncher launcher,
        IClipboardWriter clipboard,
        bool licensed,
        bool returning)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(navigator);
        ArgumentNullException.ThrowIfNull(finishing);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(schedule);
        ArgumentNullException.ThrowIfNull(launcher);
        ArgumentNullException.ThrowIfNull(clipboard);
        this.localiser = localiser;
        this.navigator = navigator;
        this.finishing = finishing;
        this.session = session;
        this.formatter = formatter;
        this.time = time;
        this.schedule = schedule;
        this.launcher = launcher;
        this.clipboard = clipboard;
        this.licensed = licensed;
        this.returning = returning;
        // A signer whose account already holds a business continues it; anyone else starts a trial.
        startsTrial = !returning || navigator.State.KnownBusiness is null;
        // The first stage shows as running from the start, before Begin sends anything.
        stages = new ChecklistState[licensed ? 3 : 2];
        stages[0] = ChecklistState.Running;
        post = new UiPost();
        setUpByPhone = session.SetUpByPhone;
        Foreign = new ForeignDataNoticeViewModel(localiser, launcher, clipboard, navigator.Session.Announce);
        mode = FinishingPageMode.Working;
        refusal = AccessFinishingStringKeys.RefusedOther;
        // Fills every localised text for the starting Working mode.
        Resolve();
    }

    public IReadOnlyList<string> Steps { get; private set; } =
        Array.Empty<string>();

    /// <summary>
    /// Sign-up shows this page as step five; a returning signer has no step list, so 0.
    /// </summary>
    public int CurrentStep => returning ? 0 : 5;

    public string StepsName { get; private set; } = string.Empty;

    public string Heading { get; private set; } = string.Empty;

    public IReadOnlyList<ChecklistStage> Stages { get; private set; } =
        Array.Empty<ChecklistStage>();

    public FinishingPageMode Mode => mode;

    public bool IsWorking => mode == FinishingPageMode.Working;

    public bool IsTrouble => mode is FinishingPageMode.Unreachable
        or FinishingPageMode.Refused;

    public bool IsForeignData => mode == FinishingPageMode.ForeignData;

    public ForeignDataNoticeViewModel Foreign { get; }

    public bool IsTelephone => mode == FinishingPageMode.Telephone;

    public bool IsConfirmIdentity => mode == FinishingPageMode.ConfirmIdentity;

    public string ConfirmHeading { get; private set; } = string.Empty;

    public string ConfirmLede { get; private set; } = string.Empty;

    public string ConfirmLabel { get; private set; } = string.Empty;

    public bool IsOnHold => mode == FinishingPageMode.OnHold;

    public string OnHoldHeading { get; private set; } = string.Empty;

    public string OnHoldLede { get; private set; } = string.Empty;

    public object? TelephonePage { get; private set; }

    public string TroubleHeading { get; private set; } = string.Empty;

    public string TroubleLede { get; private set; } = string.Empty;

    public string TryNowLabel { get; private set; } = string.Empty;

    public string CountdownText { get; private set; } = string.Empty;

    public bool IsTrying => trying;

    public string SetUpByPhoneLabel { get; private set; } = string.Empty;

    /// <summary>
    /// For example, with EscalateAfter 3 the option appears on the third counted failure and stays
    /// from then on. A missing TelephoneSetupOpen check counts as open, and an EscalateAfter of 0
    /// turns the option off.
    /// </summary>
    public bool ShowsSetUpByPhone =>
        setUpByPhone is not null
        && mode == FinishingPageMode.Unreachable
        && schedule.EscalateAfter > 0 && failures >= schedule.EscalateAfter
        && (session.TelephoneSetupOpen?.Invoke() ?? true);

    public string StillStuck { get; private set; } = string.Empty;

    public string Number { get; } = SignUpSupport.Number;

    public string WhatsAppLabel { get; private set; } = string.Empty;

    public string CopyLabel { get; private set; } = string.Empty;

    public int Failures => failures;

    public int RemainingSeconds => remainingSeconds;

    public Task Running { get; private set; } = Task.CompletedTask;

    public void Begin()
    {
        // When reconfirming, no call is made and Running stays a completed task.
        if (navigator.State.Reconfirming)
            Show(FinishingPageMode.ConfirmIdentity);
        else
            Running = AttemptAsync();
    }

    /// <summary>
    /// Returns to sign-in to confirm who is signing up. Does nothing unless
    /// the page is asking for that, and allows asking again when the flow
    /// does not accept it.
    /// </summary>
    public bool ConfirmIdentity()
    {
        using (gate.EnterScope())
        {
            if (mode != FinishingPageMode.ConfirmIdentity || moved || disposed)
                return false;
            // Claiming the move before Apply stops a tick or a second click from starting an
            // attempt in between. If the flow refuses, moved is cleared so the user can ask again.
            moved = true;
        }
        bool applied = navigator.Apply(new AccessFlowEvent.ConfirmIdentityChosen())
            .Accepted;
        if (!applied)
            using (gate.EnterScope())
                moved = false;
        return applied;
    }

    public Task TryNowAsync()
    {
        // AttemptAsync returns at once while a call is already running, so a repeated click starts
        // no second call.
        Running = AttemptAsync();
        return Running;
    }

    /// <summary>
    /// Stops the countdown and opens the telephone setup page, creating it
    /// only once.
    /// </summary>
    public bool SetUpByPhone()
    {
        if (!ShowsSetUpByPhone || setUpByPhone is null)
            return false;

        using (gate.EnterScope())
        {
            // Stops the countdown so it cannot fire a retry while the telephone page is open.
            timer?.Dispose();
            timer = null;
        }

        // Built once and reused on later visits; both callbacks go through post, so they run like
        // the timer ticks.
        TelephonePage ??= setUpByPhone(new TelephoneSetupRequest(
            Back: () => post.Run(ReturnFromTelephone),
            Finished: shop => post.Run(() => FinishedByTelephone(shop))));
        Show(FinishingPageMode.Telephone);
        return true;
    }

    public Task<bool> OpenWhatsAppAsync() => SignUpSupport.OpenChatAsync(
        launcher, SignUpSupport.Number,
        localiser.Text(AccessFinishingStringKeys.SupportMessage));

    public async Task CopyNumberAsync()
    {
        // The number-copied announcement is made only when the clipboard write succeeds.
        if (await clipboard.WriteAsync(Number).ConfigureAwait(true))
            navigator.Session.Announce(
                localiser.Text(AccessStringKeys.NumberCopied));
    }

    public void Dispose()
    {
        // A second Dispose returns here. Cancelling outside the lock ends an in-flight call, and
        // AttemptAsync then returns without applying a result.
        using (gate.EnterScope())
        {
            if (disposed)
                return;
            disposed = true;
            timer?.Dispose();
            timer = null;
        }
        cancellation.Cancel();
        cancellation.Dispose();
    }

    protected override void Resolve()
    {
        Steps = returning ? Array.Empty<string>() : SignUpSupport.Steps(localiser);
        // The step name is the last entry of Steps, and the current step is fixed at 5.
        StepsName = returning
            ? string.Empty
            : localiser.Text(AccessStringKeys.StepOf, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["current"] = "5",
                ["total"] = Steps.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["name"] = Steps[^1],
            });
        Heading = localiser.Text(returning
            ? AccessFinishingStringKeys.HeadingReturning
            : AccessFinishingStringKeys.Heading);

        // One name per stage, the same count as stages: three when licensed, two otherwise. For
        // example, a licensed sign-up lists account, trial and preparing, and an unlicensed
        // returning signer lists adding and preparing.
        ResourceKey[] names = licensed
            ? returning
                ? new[]
                {
                    AccessFinishingStringKeys.StageAdding,
                    startsTrial
                        ? AccessFinishingStringKeys.StageTrial
                        : AccessFinishingStringKeys.StageContinuing,
                    AccessFinishingStringKeys.StagePreparing,
                }
                : new[]
                {
                    AccessFinishingStringKeys.StageAccount,
                    AccessFinishingStringKeys.StageTrial,
                    AccessFinishingStringKeys.StagePreparing,
                }
            : returning
                ? new[]
                {
                    AccessFinishingStringKeys.StageAdding,
                    AccessFinishingStringKeys.StagePreparing,
                }
                : new[]
                {
                    AccessFinishingStringKeys.StageAccount,
                    AccessFinishingStringKeys.StagePreparing,
                };
        // Pairs each name with its current state by index, so it rebuilds the checklist after each
        // stage change.
        Stages = [.. names.Select((name, index) =>
            new ChecklistStage(localiser.Text(name), stages[index]))];
        // The refusal texts are used only in Refused mode; in every other mode the unreachable
        // texts fill these fields.
        TroubleHeading = localiser.Text(mode == FinishingPageMode.Refused
            ? AccessFinishingStringKeys.RefusedHeading
            : AccessFinishingStringKeys.UnreachableHeading);
        TroubleLede = localiser.Text(mode == FinishingPageMode.Refused
            ? refusal
            : AccessFinishingStringKeys.UnreachableLede);
        TryNowLabel = localiser.Text(AccessStringKeys.TryNow);
        SetUpByPhoneLabel = localiser.Text(AccessFinishingStringKeys.SetUpByPhone);
        StillStuck = localiser.Text(AccessFinishingStringKeys.StillStuck);
        ConfirmHeading = localiser.Text(AccessFinishingStringKeys.ConfirmHeading);
        ConfirmLede = localiser.Text(AccessFinishingStringKeys.ConfirmLede);
        ConfirmLabel = localiser.Text(AccessFinishingStringKeys.ConfirmAction);
        OnHoldHeading = localiser.Text(AccessFinishingStringKeys.OnHoldHeading);
        OnHoldLede = localiser.Text(AccessFinishingStringKeys.OnHoldLede);
        WhatsAppLabel = localiser.Text(AccessStringKeys.MessageOnWhatsApp);
        CopyLabel = localiser.Text(AccessStringKeys.CopyNumber);
        // Trying wins over the countdown. In Unreachable mode with 45 seconds left, the text is
        // RetryingIn with formatter.Countdown of 45 seconds; in other modes it is empty.
        CountdownText = trying
            ? localiser.Text(AccessFinishingStringKeys.Trying)
            : mode == FinishingPageMode.Unreachable
            ? localiser.Text(AccessStringKeys.RetryingIn, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["time"] = formatter.Countdown(TimeSpan.FromSeconds(remainingSeconds)),
                })
            : string.Empty;
    }

    /// <summary>
    /// The explanation shown for a refusal that no page can fix.
    /// </summary>
    private static ResourceKey RefusalFor(AccessCallFailureKind kind) => kind switch
    {
        AccessCallFailureKind.ClockSkew
            => AccessFinishingStringKeys.RefusedClock,
        AccessCallFailureKind.DeviceRevoked
            => AccessFinishingStringKeys.RefusedRevoked,
        AccessCallFailureKind.UpdateRequired
            => AccessFinishingStringKeys.RefusedUpdate,
        _ => AccessFinishingStringKeys.RefusedOther,
    };

    /// <summary>
    /// A missing standing does not lock.
    /// </summary>
    private static bool Locks(CloudLicenceStanding? standing) =>
        standing?.Standing is
            CloudStanding.Blocked or CloudStanding.TrialEnded;

    private async Task AttemptAsync()
    {
        using (gate.EnterScope())
        {
            // One call at a time, and none after a move or disposal. Stopping the timer here keeps
            // the countdown from firing mid-call.
            if (trying || moved || disposed)
                return;
            trying = true;
            timer?.Dispose();
            timer = null;
        }
        // Makes IsTrying and the trying text visible before the call starts.
        Refresh();

        AccessFinishingOutcome outcome;
        try
        {
            // Stage callbacks are posted through post, and ConfigureAwait(true) resumes on the
            // captured context, so Apply runs there.
            outcome = await finishing.FinishAsync(
                stage => post.Run(() => Finished(stage)),
                cancellation.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // The token is cancelled only by Dispose, so a cancelled call leaves the page as it
            // is.
            return;
        }

        // Cleared before Apply, because an Unreachable result starts a countdown whose ticks skip
        // while trying is set.
        trying = false;
        Apply(outcome);
    }

    private void Apply(AccessFinishingOutcome outcome)
    {
        switch (outcome.Result)
        {
            case AccessFinishingResult.Finished:
                session.Finished = outcome.Shop;
                Move(new AccessFlowEvent.CallSucceeded());
                // A returning signer whose account is locking must reach the
                // lock overlay, exactly as a sign-in does.
                if (returning && licensed && Locks(outcome.Shop?.Standing))
                    session.StartSelling.Invoke(outcome.Shop?.AdministratorUid);
                break;

            case AccessFinishingResult.FinishedRegistrationPending:
                // The account exists and the shop is live; the seed data is
                // still arriving in the background.
                session.Finished = outcome.Shop;
                // The shop is kept in session.Finished, while the flow receives an Unreachable
                // failure with empty details.
                Move(new AccessFlowEvent.CallFailed(new AccessCallFailure(
                    AccessCallFailureKind.Unreachable, "", "", null)));
                break;

            case AccessFinishingResult.SealedToAnotherBusiness:
                // Another installation already uses this number. The screen
                // that knows how this applies to sign-up stays open.
                Show(FinishingPageMode.ForeignData);
                break;

            // A CallFailed result without a Failure goes to the default case.
            case AccessFinishingResult.CallFailed
                    when outcome.Failure is { } failure:
                AfterFailure(failure);
                break;

            default:
                // A code this build does not know, without a key to follow.
                refusal = AccessFinishingStringKeys.RefusedSeed;
                Show(FinishingPageMode.Refused);
                break;
        }
    }

    private void AfterFailure(AccessCallFailure failure)
    {
        if (failure.Kind is AccessCallFailureKind.Unreachable
            or AccessCallFailureKind.RateLimited)
        {
            // Example: if DelayAfter gives 20 seconds and the server asks for 30.2, the wait
            // becomes 30.2 and rounds up to 31 seconds.
            failures++;
            TimeSpan wait = schedule.DelayAfter(failures);
            if (failure.RetryAfter is { } server && server > wait)
                wait = server;
            remainingSeconds = (int)Math.Ceiling(wait.TotalSeconds);
            Show(FinishingPageMode.Unreachable);
            StartCountdown();
            return;
        }

        if (failure.Kind == AccessCallFailureKind.NotActivated)
        {
            // The account is on hold; nothing here tries again.
            Show(FinishingPageMode.OnHold);
            return;
        }

        // The refusal is left in the session only when the page to return to needs it: a rejected
        // field that was not recorded at sign-in.
        if (Moves(failure))
        {
            // A problem a person could fix: the flow finds the page that owns
            // the rejected field.
            if (failure.Kind == AccessCallFailureKind.FieldRejected
                && !AccessFlowNavigator.IsRecordedAtSignIn(failure.Field))
                navigator.Session.LeaveRefusal(failure);
            Move(new AccessFlowEvent.CallFailed(failure));
            return;
        }

        // The refusal cannot be fixed on any page, so the page stays open in Refused mode and does
        // not retry.
        refusal = RefusalFor(failure.Kind);
        Show(FinishingPageMode.Refused);
    }

    /// <summary>
    /// Whether a refusal has somewhere to be fixed rather than being
    /// unexplainable.
    /// </summary>
    private bool Moves(AccessCallFailure failure) => failure.Kind switch
    {
        AccessCallFailureKind.TicketExpired
            or AccessCallFailureKind.TicketRequired
            or AccessCallFailureKind.TicketDeviceMismatch
            or AccessCallFailureKind.BusinessExists
            or AccessCallFailureKind.NoBusinessForAccount
            or AccessCallFailureKind.UsernameTaken => true,
        AccessCallFailureKind.TrialUsedOnThisComputer => licensed,
        AccessCallFailureKind.FieldRejected
            => AccessFlowNavigator.PageOwning(failure.Field,
                !returning) is not null
            || AccessFlowNavigator.IsRecordedAtSignIn(failure.Field),
        _ => false,
    };

    /// <summary>
    /// Applies the call's progress to stages. In a two-stage list, AccountAnswered gives Done then
    /// Running, which shows preparing as under way. Any other stage still refreshes the page.
    /// </summary>
    private void Finished(AccessFinishingStage stage)
    {
        switch (stage)
        {
            case AccessFinishingStage.AccountAnswered:
                stages[0] = ChecklistState.Done;
                stages[1] = ChecklistState.Running;
                break;
            // The licence step applies only when a middle stage exists. In a two-stage list, the answer
            // has already marked the final stage as running.
            case AccessFinishingStage.LicenceSettled when stages.Length == 3:
                stages[1] = ChecklistState.Done;
                stages[2] = ChecklistState.Running;
                break;
            case AccessFinishingStage.Prepared:
                // Prepared marks every stage done, even if an earlier callback was missed.
                Array.Fill(stages, ChecklistState.Done);
                break;
        }
        Refresh();
    }

    /// <summary>
    /// Back from the telephone page: the countdown resumes without counting
    /// another failure.
    /// </summary>
    private void ReturnFromTelephone()
    {
        // Does nothing if the flow has already moved on or the page is gone; remainingSeconds
        // keeps the value it had when the telephone page opened.
        if (moved || disposed)
            return;
        Show(FinishingPageMode.Unreachable);
        StartCountdown();
    }

    /// <summary>
    /// Setup was finished by telephone; the shop is recorded and the flow
    /// moves on.
    /// </summary>
    private void FinishedByTelephone(AccessFinishedShop shop)
    {
        // The shop is recorded before the success event so the flow sees it.
        session.Finished = shop;
        Move(new AccessFlowEvent.CallSucceeded());
    }

    private void Show(FinishingPageMode next)
    {
        mode = next;
        Refresh();
    }

    /// <summary>
    /// Replaces any earlier timer with a one-second periodic one whose ticks run through post.
    /// </summary>
    private void StartCountdown()
    {
        using (gate.EnterScope())
        {
            if (moved || disposed)
                return;
            timer?.Dispose();
            timer = time.CreateTimer(_ => post.Run(Tick), null,
                TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }
    }

    private void Tick()
    {
        if (trying || moved || disposed)
            return;
        // Math.Max keeps the count at zero or above. For example, at 1 a tick reaches 0 and starts
        // a new attempt instead of refreshing.
        remainingSeconds = Math.Max(0, remainingSeconds - 1);
        if (remainingSeconds == 0)
        {
            Running = AttemptAsync();
            return;
        }
        Refresh();
    }

    /// <summary>
    /// Stops the countdown for good and hands the event to the flow.
    /// </summary>
    private void Move(AccessFlowEvent accessEvent)
    {
        // moved stays true from here on and blocks every later retry, tick and countdown, and the
        // timer is stopped before the flow is told.
        using (gate.EnterScope())
        {
            moved = true;
            timer?.Dispose();
            timer = null;
        }
        navigator.Apply(accessEvent);
    }
}
