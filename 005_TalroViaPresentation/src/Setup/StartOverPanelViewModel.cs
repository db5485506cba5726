using TalroVia.Application.Backup;
using TalroVia.Application.Input;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Domain.Security;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// Runs the guarded <c>Start</c> walkthrough: weigh the six consequences, survey what actually
/// stands in the way, and — only when nothing does — hand the restart to the shell.
/// </summary>
/// <remarks>
/// Construction touches no file and reads no setting: the surface is shown the moment the page
/// opens. The count runs in the background under its own ticket, so a stale count never binds
/// its result; a refused or failed count has nothing to start and the action stays down.
///
/// Typing re-checks reach the <see cref="ConsequenceDialogViewModel"/> through its explicit
/// <c>Recheck()</c> call whenever the password changes.
///
/// <paramref name="trialDaysLeft"/> counts the days the licence still gives in the trial —
/// positive while in trial, zero once it has ended — and feeds the confirmation's lines.
/// </remarks>
public sealed class StartOverPanelViewModel : LocalisedViewModel
{
    /// <summary>How long the farewell rests before the shell restarts — long enough to read.</summary>
    public static readonly TimeSpan DefaultRestartPause = TimeSpan.FromMilliseconds(900);

    private readonly IValueFormatter formatter;
    private readonly SurveyFactoryResetOperation survey;
    private readonly FactoryResetOperation reset;
    private readonly Func<UserActor?> actor;
    private readonly Action restart;
    private readonly Func<int?>? trialDaysLeft;
    private readonly bool compact;
    private readonly TimeSpan restartPause;

    private FactoryResetSurvey? counted;
    private StartOverRefusal refusal;
    private bool failedToStage;
    private bool loading;
    private bool deleteBackups;
    private int loadTicket;
    private bool running;
    private bool restarting;
    private ConsequenceDialogViewModel? dialog;
    private ResourceKey? dialogMessageKey;
    private ResourceKey? passwordMessageKey;
    private string password = string.Empty;
    private IReadOnlyList<StartOverLine> confirmLines = [];

    /// <summary>Checks the operator's own password while the confirmation is open.</summary>
    public IInputRule PasswordRule { get; } = InputRules.Password(CredentialPolicy.Default, settingNew: false);

    /// <summary>
    /// Opens the walkthrough. <paramref name="actor"/> is read when the count starts and when the
    /// operation is confirmed, so a session switch in between is picked up rather than captured.
    /// </summary>
    public StartOverPanelViewModel(ILocaliser localiser, IValueFormatter formatter, SurveyFactoryResetOperation survey,
        FactoryResetOperation reset, Func<UserActor?> actor, Action restart,
        Func<int?>? trialDaysLeft = null, bool compact = false, TimeSpan? restartPause = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(survey);
        ArgumentNullException.ThrowIfNull(reset);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(restart);
        Localiser = localiser;
        this.formatter = formatter;
        this.survey = survey;
        this.reset = reset;
        this.actor = actor;
        this.restart = restart;
        this.trialDaysLeft = trialDaysLeft;
        this.compact = compact;
        this.restartPause = restartPause ?? DefaultRestartPause;
    }

    /// <summary>The bound localiser.</summary>
    public ILocaliser Localiser { get; }

    /// <summary>The title of the column listing what goes.</summary>
    public string GoesTitle => Localiser.Text(SetupStartOverStringKeys.GoesTitle);
    /// <summary>The badge on the <c>WHAT GOES</c> column.</summary>
    public string GoesBadge => Localiser.Text(SetupStartOverStringKeys.GoesBadge);
    /// <summary>The protected column's title.</summary>
    public string StaysTitle => Localiser.Text(SetupStartOverStringKeys.StaysTitle);
    /// <summary>The cautionary note.</summary>
    public string Caution => Localiser.Text(SetupStartOverStringKeys.Caution);

    /// <summary>The shop section's title.</summary>
    public string ShopTitle => Localiser.Text(SetupStartOverStringKeys.ShopTitle);
    /// <summary>The shop section's badge.</summary>
    public string ShopBadge => Localiser.Text(SetupStartOverStringKeys.ShopBadge);
    /// <summary>The place where the restart is initiated.</summary>
    public string ActionTitle => Localiser.Text(SetupStartOverStringKeys.ActionTitle);
    /// <summary>The short badge next to the restart action.</summary>
    public string ActionBadge => Localiser.Text(SetupStartOverStringKeys.ActionBadge);
    /// <summary>The standard or lite action copy.</summary>
    public string ActionText => Localiser.Text(compact
        ? SetupStartOverStringKeys.ActionTextLite
        : SetupStartOverStringKeys.ActionText);
    /// <summary>The label of the tick that deletes the backups too.</summary>
    public string TickLabel => Localiser.Text(SetupStartOverStringKeys.TickLabel);
    /// <summary>Counts the archives the backup folder holds, so the operator sees there is something behind the tick.</summary>
    public string TickHint => counted is not { } found ? string.Empty
        : Localiser.Plural(SetupStartOverStringKeys.TickHint, found.BackupCount,
            CountArgument(found.BackupCount));
    /// <summary>The <c>Start</c> button's label.</summary>
    public string StartLabel => Localiser.Text(SetupStartOverStringKeys.StartButton);
    /// <summary>
    /// The caption beside <c>Start</c>: the idle hint, or a note that the action is refused.
    /// </summary>
    public string Caption => Localiser.Text(refusal == StartOverRefusal.None
        ? SetupStartOverStringKeys.CaptionIdle
        : SetupStartOverStringKeys.CaptionRefused);
    /// <summary>The label of the recount button.</summary>
    public string CheckAgainLabel => Localiser.Text(SetupStartOverStringKeys.CheckAgain);
    /// <summary>Shown while the page is first meeting its read model.</summary>
    public string LoadingLabel => Localiser.Text(SetupStartOverStringKeys.Loading);

    /// <summary>What the reset removes.</summary>
    public IReadOnlyList<StartOverLine> GoesLines =>
    [
        new StartOverLine(Localiser.Text(SetupStartOverStringKeys.GoesRecords), string.Empty),
        new StartOverLine(Localiser.Text(SetupStartOverStringKeys.GoesCatalogue), string.Empty),
        new StartOverLine(Localiser.Text(SetupStartOverStringKeys.GoesStaff), string.Empty),
        new StartOverLine(Localiser.Text(SetupStartOverStringKeys.GoesSettings), string.Empty),
        new StartOverLine(Localiser.Text(SetupStartOverStringKeys.GoesFiles), string.Empty),
    ];

    /// <summary>
    /// What survives. The backup line is here only while the archives stay behind — their number
    /// is a fact, but it is kept away from the list when they are about to go too, where it
    /// would read as something to be kept.
    /// </summary>
    public IReadOnlyList<StartOverLine> StaysLines
    {
        get
        {
            var lines = new List<StartOverLine>(3)
            {
                new(Localiser.Text(SetupStartOverStringKeys.StaysLicence),
                    Localiser.Text(SetupStartOverStringKeys.StaysLicenceText)),
                new(Localiser.Text(SetupStartOverStringKeys.StaysIdentity),
                    Localiser.Text(SetupStartOverStringKeys.StaysIdentityText)),
                new(Localiser.Text(SetupStartOverStringKeys.StaysFiles), string.Empty),
            };
            if (counted is { } found && found.BackupCount > 0 && !deleteBackups)
            {
                lines.Add(new StartOverLine(Localiser.Text(SetupStartOverStringKeys.StaysBackupsKept),
                    Localiser.Plural(SetupStartOverStringKeys.StaysBackupsKeptText, found.BackupCount,
                        CountArgument(found.BackupCount))));
            }
            return lines;
        }
    }

    /// <summary>The line saying the archives go too, shown only when they are to be deleted.</summary>
    public StartOverLine? BackupsGoneLine => counted is { BackupCount: > 0 } found && deleteBackups
        ? new StartOverLine(Localiser.Text(SetupStartOverStringKeys.StaysBackupsGone),
            Localiser.Plural(SetupStartOverStringKeys.StaysBackupsGoneText, found.BackupCount,
                CountArgument(found.BackupCount)))
        : null;

    /// <summary>Whether the separate line above is on the surface at all.</summary>
    public bool HasBackupsGone => BackupsGoneLine is not null;

    /// <summary>What would be removed, counted there and then.</summary>
    public IReadOnlyList<StartOverFact> Facts
    {
        get
        {
            if (counted is not { } now) return [];
            return
            [
                new StartOverFact(Localiser.Text(SetupStartOverStringKeys.FactSales), formatter.Count(now.Sales), string.Empty),
                new StartOverFact(Localiser.Text(SetupStartOverStringKeys.FactProducts), formatter.Count(now.Products), string.Empty),
                new StartOverFact(Localiser.Text(SetupStartOverStringKeys.FactCustomers), formatter.Count(now.Customers), string.Empty),
                new StartOverFact(Localiser.Text(SetupStartOverStringKeys.FactStaff), formatter.Count(now.Staff), string.Empty),
                new StartOverFact(Localiser.Text(SetupStartOverStringKeys.FactTills), formatter.Count(now.OpenTillSessions), string.Empty),
                new StartOverFact(Localiser.Text(SetupStartOverStringKeys.FactUnsent), formatter.Count(now.UnsentDocuments),
                    Localiser.Text(SetupStartOverStringKeys.FactUnsentCaption)),
            ];
        }
    }


    /// <summary>Whether this page renders the one-screen lite presentation.</summary>
    public bool IsCompact => compact;
    /// <summary>Whether the full what-goes/stays lists belong to this presentation.</summary>
    public bool ShowsLists => !compact;
    /// <summary>The right-hand column used by standard two-column presentation.</summary>
    public int RightColumn => compact ? 0 : 1;
    /// <summary>The right-column span used by standard two-column presentation.</summary>
    public int RightSpan => compact ? 2 : 1;

    /// <summary>Whether a count is running.</summary>
    public bool IsLoading => loading;

    /// <summary>What refuses the reset, when the count found something in the way.</summary>
    public StartOverRefusal Refusal => refusal;

    /// <summary>Whether the action is off.</summary>
    public bool IsRefused => refusal != StartOverRefusal.None;

    /// <summary>Whether the survey's what-goes numbers belong on the surface at all.</summary>
    public bool ShowsFacts => counted is not null && refusal == StartOverRefusal.None;

    /// <summary>The backup proposal is offered only once the rest of the reset is allowed.</summary>
    public bool OffersBackupTick => counted is { BackupCount: > 0 } && refusal == StartOverRefusal.None;

    /// <summary>Whether an outcome stands where the confirmation could not be.</summary>
    public bool HasNotice => refusal != StartOverRefusal.None || failedToStage;

    /// <summary>The bold opening of the outcome notice, when one stands.</summary>
    public string NoticeLead => NoticeKeys() is var (lead, _) ? Localiser.Text(lead) : string.Empty;
    /// <summary>The calm closing of that notice.</summary>
    public string NoticeText => NoticeKeys() is var (_, text) ? Localiser.Text(text) : string.Empty;

    /// <summary>Whether the refusal is one a recount may resolve.</summary>
    public bool OffersCheckAgain => refusal is StartOverRefusal.FilesNotDeletable
        or StartOverRefusal.DatastoreInUse or StartOverRefusal.ServerUnreachable
        or StartOverRefusal.SurveyFailed;

    /// <summary>Whether the visible recovery action may run now.</summary>
    public bool CanCheckAgain => OffersCheckAgain && !IsLoading && !running && !restarting;

    /// <summary>Whether <c>Start</c> may be offered: a count exists and nothing refuses or runs.</summary>
    public bool CanStart => counted is not null && refusal == StartOverRefusal.None && !IsLoading && !running
                            && !restarting && dialog is null;

    /// <summary>Whether the archives are to be removed too; unticked by default, so the outcome is safe.</summary>
    public bool DeleteBackups
    {
        get => deleteBackups;
        set
        {
            if (deleteBackups == value) return;
            deleteBackups = value;
            Notify();
            Notify(nameof(StaysLines));
            Notify(nameof(BackupsGoneLine));
            Notify(nameof(HasBackupsGone));
        }
    }

    /// <summary>The open confirmation, or <see langword="null"/> between walkthroughs.</summary>
    public ConsequenceDialogViewModel? Dialog => dialog;

    /// <summary>Whether one of its two modes — the confirmation or the farewell — is showing.</summary>
    public bool IsDialogOpen => dialog is not null || restarting;

    /// <summary>Whether the confirmation itself is showing.</summary>
    public bool ShowsQuestion => dialog is not null && !restarting;

    /// <summary>Whether the farewell is showing instead.</summary>
    public bool IsRestarting => restarting;

    /// <summary>Whether the operation is deciding.</summary>
    public bool IsRunning => running;

    /// <summary>The confirmation's title, or the restart's, while the farewell holds the dialog.</summary>
    public string DialogTitle => restarting
        ? Localiser.Text(SetupStartOverStringKeys.RestartTitle)
        : dialog?.Title ?? string.Empty;

    /// <summary>The lines shown in the confirmation.</summary>
    public IReadOnlyList<StartOverLine> ConfirmLines => confirmLines;

    /// <summary>The operator's own password field's label.</summary>
    public string PasswordLabel => Localiser.Text(SetupStartOverStringKeys.PasswordLabel);
    /// <summary>The operator's own password field's prompt.</summary>
    public string PasswordHint => Localiser.Text(SetupStartOverStringKeys.PasswordHint);
    /// <summary>The required-field validation text.</summary>
    public string RequiredText => Localiser.Text(SetupStartOverStringKeys.Required);
    /// <summary>The show-password control's label.</summary>
    public string ShowPasswordLabel => Localiser.Text(AccessStringKeys.ShowPassword);
    /// <summary>The hide-password control's label.</summary>
    public string HidePasswordLabel => Localiser.Text(AccessStringKeys.HidePassword);
    /// <summary>Caps Lock indicator text.</summary>
    public string CapsLockText => Localiser.Text(AccessStringKeys.CapsLockOn);

    /// <summary>The Escape key's caption.</summary>
    public string EscapeKey => Localiser.Text(SetupStartOverStringKeys.KeyEscape);

    /// <summary>The Enter key's caption.</summary>
    public string EnterKey => Localiser.Text(SetupStartOverStringKeys.KeyEnter);

    /// <summary>The closing line for the password field when the password was refused.</summary>
    public string PasswordMessage => passwordMessageKey is { } key ? Localiser.Text(key) : string.Empty;

    /// <summary>The message shown when the typed word was refused.</summary>
    public string DialogMessage => dialogMessageKey is { } key ? Localiser.Text(key) : string.Empty;

    /// <summary>The confirm button's presentation-only key caption.</summary>
    public string ConfirmFooter => Localiser.Text(SetupStartOverStringKeys.ConfirmFooter);

    /// <summary>The farewell's presentation-only key caption.</summary>
    public string RestartFooter => Localiser.Text(SetupStartOverStringKeys.RestartFooter);

    /// <summary>The lead of the closing line shown while restarting.</summary>
    public string PowerLead => Localiser.Text(SetupStartOverStringKeys.PowerLead);
    /// <summary>The calm closing of that line.</summary>
    public string PowerText => Localiser.Text(SetupStartOverStringKeys.PowerText);

    /// <summary>The expectation list shown while the app is closing.</summary>
    public IReadOnlyList<StartOverStep> RestartSteps =>
    [
        new StartOverStep(Localiser.Text(SetupStartOverStringKeys.StepPassword), string.Empty, Done: true),
        new StartOverStep(Localiser.Text(SetupStartOverStringKeys.StepServer),
            Localiser.Text(SetupStartOverStringKeys.StepServerText), Done: true),
        new StartOverStep(Localiser.Text(SetupStartOverStringKeys.StepSaved),
            Localiser.Text(SetupStartOverStringKeys.StepSavedText), Done: true),
        new StartOverStep(Localiser.Text(SetupStartOverStringKeys.StepClears),
            Localiser.Text(SetupStartOverStringKeys.StepClearsText), Done: false),
    ];

    /// <summary>The operator's own password, entered in the confirmation.</summary>
    public string Password { get => password; set => SetPassword(value); }

    /// <summary>
    /// Counts what the reset would strand — the page's single place of taking one, run the first
    /// time it shows and again on demand. Busy with the operation, a count is simply not taken.
    /// </summary>
    public async Task LoadAsync(bool checkServer = false, CancellationToken cancellationToken = default)
    {
        // A count is never taken while the reset is deciding or the restart is under way, so a
        // late survey cannot rewrite a refusal or flip CanStart mid-operation.
        if (running || restarting) return;
        // Each count takes a fresh ticket; a result is bound only if its ticket is still the
        // latest, so an older count finishing after a newer one (or after EndStep) is dropped.
        var ticket = ++loadTicket;
        // A recount clears the previous staging failure so its notice does not outlive the count
        // that replaces it.
        failedToStage = false;
        loading = true;
        NotifyState();
        try
        {
            // The actor is read at count time, not construction, so a session change since the
            // page opened is honoured.
            var who = actor();
            if (who is null)
            {
                // With no signed-in actor there is nothing to count for; clearing the survey keeps
                // Start and the backup tick off.
                counted = null;
                refusal = StartOverRefusal.NotAllowed;
                return;
            }
            // The survey runs off the UI thread; ConfigureAwait(true) brings the continuation back
            // so the fields below are set on the thread that binds them.
            var outcome = await Task.Run(() => survey.InvokeAsync(who, new FactoryResetSurveyRequest(checkServer), cancellationToken),
                    cancellationToken)
                .ConfigureAwait(true);
            // A newer count or EndStep has taken over; this result must not be bound, and the
            // finally block leaves loading to the newer ticket.
            if (ticket != loadTicket) return;
            if (outcome.Verdict != GuardVerdict.Executed)
            {
                // Dropping the survey on a guard refusal hides the facts and keeps CanStart false,
                // since CanStart needs a count.
                counted = null;
                refusal = outcome.Verdict == GuardVerdict.LicenceLocked
                    ? StartOverRefusal.Locked
                    : StartOverRefusal.NotAllowed;
                return;
            }
            counted = outcome.Result.Survey;
            // The survey itself may carry a block (another account, files in use, paired client
            // and so on); that becomes the page's refusal even though the guard allowed the count.
            refusal = RefusalOf(counted.Value.Block);
            // Only an explicit false counts here: a null ServerReachable means the server was not
            // asked (checkServer false), which is no refusal.
            if (refusal == StartOverRefusal.None && outcome.Result.ServerReachable == false)
            {
                // A requested server lookup that answered no offers the same retry as an
                // unreachable server.
                refusal = StartOverRefusal.ServerUnreachable;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failure from a superseded count is ignored, as its result would be.
            if (ticket == loadTicket)
            {
                counted = null;
                refusal = StartOverRefusal.SurveyFailed;
            }
        }
        finally
        {
            // Only the latest ticket clears the loading flag, so an abandoned count finishing late
            // cannot end the spinner of the one still running.
            if (ticket == loadTicket)
            {
                loading = false;
                NotifyState();
            }
        }
    }

    /// <summary>
    /// One explicit recount for a refusal a recount may resolve, asking the server again when it
    /// was the server that could not be reached.
    /// </summary>
    public Task CheckAgainAsync(CancellationToken cancellationToken = default)
    {
        if (!CanCheckAgain) return Task.CompletedTask;
        // The server is asked again only when it was the server that refused; other recoverable
        // refusals recount locally.
        return LoadAsync(refusal == StartOverRefusal.ServerUnreachable, cancellationToken);
    }

    /// <summary>Opens the confirmation, carrying the consequences as they stand right now.</summary>
    public void Begin()
    {
        // The counted survey is captured here so the note and the later reset describe the same
        // numbers the operator saw.
        if (!CanStart || counted is not { } now) return;
        // Example: with 3 backups and the tick off, the kept-backups variant is used and
        // pluralised on 3; with the tick on or no backups at all, the plain note is used.
        string note = deleteBackups || now.BackupCount == 0
            ? Localiser.Text(SetupStartOverStringKeys.ConfirmNote, NoteArguments(now))
            : Localiser.Plural(SetupStartOverStringKeys.ConfirmNoteKept, now.BackupCount, NoteArguments(now));
        // Declared before construction so the execute lambda can pass the very dialog it belongs
        // to; it is assigned before the dialog can ever execute.
        ConsequenceDialogViewModel? opened = null;
        opened = new ConsequenceDialogViewModel(Localiser,
            new ConsequenceDialogContent(
                Title: Localiser.Text(SetupStartOverStringKeys.ConfirmTitle),
                Consequence: note,
                ConfirmLabel: Localiser.Text(SetupStartOverStringKeys.ConfirmButton),
                CancelLabel: null,
                AcknowledgeText: null,
                ConfirmationWord: "RESET",
                IsDestructive: true,
                ExtraGate: () => password.Length > 0,
                ExtraGateReason: Localiser.Text(SetupStartOverStringKeys.NeedsPassword)),
            confirm: () => RunAsync(opened!),
            cancel: CancelDialog);
        // Lines are built on opening, so the trial days read then are the ones the operator
        // confirms against.
        confirmLines = BuildConfirmLines();
        dialogMessageKey = null;
        passwordMessageKey = null;
        // A password left from an earlier walkthrough is cleared before the new dialog becomes
        // current, so it never reaches this one.
        SetPassword(string.Empty);
        dialog = opened;
        NotifyDialog();
        Notify(nameof(CanStart));
    }

    /// <summary>Closes the confirmation; owns the screen only when nothing is deciding or leaving.</summary>
    public void CancelDialog()
    {
        // While the reset decides or the farewell shows, the dialog cannot be dismissed; the
        // outcome owns the screen.
        if (running || restarting || dialog is null) return;
        CloseDialog();
    }

    /// <summary>
    /// Abandons whatever walk is in hand because the wizard has moved on, and discards any secret
    /// before it can meet a later visit. A count still running cannot bind its result afterwards;
    /// a confirmed destructive operation is deliberately not interrupted.
    /// </summary>
    public void EndStep()
    {
        // A confirmed reset or restart is never interrupted by leaving the step.
        if (running || restarting) return;
        // Bumping the ticket orphans any count still running, so it cannot bind its result after
        // the step has ended.
        loadTicket++;
        loading = false;
        failedToStage = false;
        // The backup tick is reset to its safe default, so a later visit never starts with
        // deletion pre-selected.
        deleteBackups = false;
        if (dialog is not null) CloseDialog();
        SetPassword(string.Empty);
        NotifyState();
        Notify(nameof(DeleteBackups));
    }

    async Task RunAsync(ConsequenceDialogViewModel opened)
    {
        // A second confirm while one is deciding is ignored, so the reset is never invoked twice.
        if (running || restarting) return;
        dialogMessageKey = null;
        passwordMessageKey = null;
        // The actor is read again at confirm time; if the session ended since the count, the reset
        // is refused rather than run for a stale actor.
        var who = actor();
        if (who is null)
        {
            CloseDialog();
            refusal = StartOverRefusal.NotAllowed;
            NotifyState();
            return;
        }
        // Word and password are captured before the field is cleared; the password is copied to a
        // char array so it can be wiped after use.
        var typed = opened.TypedWord;
        var secret = password.ToCharArray();
        // The visible field is cleared before the operation runs, so the password does not stay
        // bound while the reset decides.
        SetPassword(string.Empty);
        running = true;
        NotifyDialog();
        NotifyState();
        GuardedOutcome<FactoryResetOutcome> outcome;
        try
        {
            outcome = await Task.Run(() => reset.InvokeAsync(
                    who,
                    new FactoryResetRequest(
                        typed,
                        secret,
                        deleteBackups)))
                .ConfigureAwait(true);
        }
        catch (Exception)
        {
            // Any exception from the reset shows the generic failure notice; the refusal is left
            // untouched, so Start stays available for another try.
            running = false;
            CloseDialog();
            failedToStage = true;
            NotifyState();
            return;
        }
        finally
        {
            // The copied secret is zeroed whether the reset succeeded, refused or threw.
            Array.Clear(secret);
        }
        running = false;
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            CloseDialog();
            // A guard refusal at confirm time drops the count too, so Start cannot be offered
            // again on stale numbers.
            counted = null;
            refusal = outcome.Verdict == GuardVerdict.LicenceLocked
                ? StartOverRefusal.Locked
                : StartOverRefusal.NotAllowed;
            NotifyState();
            return;
        }
        switch (outcome.Result.Verdict)
        {
            case FactoryResetVerdict.Staged:
                // Only a staged reset moves on to the farewell and restart; every other verdict
                // either keeps the dialog for a retry or closes it with a notice.
                await BeginRestartAsync().ConfigureAwait(true);
                break;
            case FactoryResetVerdict.PhraseMismatch:
                // A wrong typed word and a wrong password keep the dialog open with their own
                // message, so the operator can correct just that field.
                dialogMessageKey = SetupStartOverStringKeys.RefusedWord;
                NotifyDialog();
                break;
            case FactoryResetVerdict.IncorrectPassword:
                passwordMessageKey = SetupStartOverStringKeys.RefusedPassword;
                NotifyDialog();
                break;
            case FactoryResetVerdict.Prohibited:
                CloseDialog();
                // The reset can still be prohibited when something changed after the count; its
                // block becomes the refusal shown on the page.
                refusal = RefusalOf(outcome.Result.Block);
                NotifyState();
                break;
            case FactoryResetVerdict.ServerUnreachable:
                CloseDialog();
                refusal = StartOverRefusal.ServerUnreachable;
                NotifyState();
                break;
            default:
                // Any verdict not handled above is treated as a failure to stage.
                CloseDialog();
                failedToStage = true;
                NotifyState();
                break;
        }
    }

    async Task BeginRestartAsync()
    {
        // Setting restarting first makes CancelDialog, EndStep, LoadAsync and RunAsync all no-ops
        // from here on, and switches the dialog to its farewell mode.
        restarting = true;
        dialog = null;
        confirmLines = [];
        NotifyDialog();
        NotifyState();
        // A zero or negative pause restarts at once; otherwise the farewell stays on screen for
        // the pause before the shell restarts.
        if (restartPause > TimeSpan.Zero) await Task.Delay(restartPause).ConfigureAwait(true);
        restart();
    }

    void CloseDialog()
    {
        dialog = null;
        confirmLines = [];
        dialogMessageKey = null;
        passwordMessageKey = null;
        SetPassword(string.Empty);
        NotifyDialog();
        Notify(nameof(CanStart));
    }

    void SetPassword(string? value)
    {
        var normalised = value ?? string.Empty;
        // Ordinal comparison skips redundant notifications and rechecks when the value has not
        // changed; null is treated as empty.
        if (string.Equals(password, normalised, StringComparison.Ordinal)) return;
        password = normalised;
        Notify(nameof(Password));
        // The open dialog re-evaluates its confirm gate, which reads password.Length.
        dialog?.Recheck();
    }

    List<StartOverLine> BuildConfirmLines()
    {
        var lines = new List<StartOverLine>(1)
        {
            new(Localiser.Text(SetupStartOverStringKeys.LicenceLead), Localiser.Text(SetupStartOverStringKeys.LicenceText)),
        };
        // With no trial source, or a null answer, no trial line is shown; zero or less reads as
        // trial ended.
        if (trialDaysLeft?.Invoke() is { } days)
        {
            // Example: 12 days left gives the trial line pluralised on 12.
            lines.Add(days > 0
                ? new StartOverLine(Localiser.Text(SetupStartOverStringKeys.TrialLead),
                    Localiser.Plural(SetupStartOverStringKeys.TrialText, days, CountArgument(days)))
                : new StartOverLine(Localiser.Text(SetupStartOverStringKeys.TrialEndedLead),
                    Localiser.Text(SetupStartOverStringKeys.TrialEndedText)));
        }
        lines.Add(new StartOverLine(Localiser.Text(SetupStartOverStringKeys.ClosesLead),
            Localiser.Text(SetupStartOverStringKeys.ClosesText)));
        return lines;
    }

    Dictionary<string, string> CountArgument(long count) =>
        new(StringComparer.Ordinal) { ["count"] = formatter.Count(count) };

    /// <summary>
    /// The counted words the explicit note reads with — taken from the survey at the moment the
    /// operator opens, so the phrase names exactly what the reset is about to do.
    /// </summary>
    Dictionary<string, string> NoteArguments(FactoryResetSurvey now) =>
        new(StringComparer.Ordinal)
        {
            ["sales"] = Localiser.Plural(SetupStartOverStringKeys.CountSales, Clamp(now.Sales), CountArgument(now.Sales)),
            ["products"] = Localiser.Plural(SetupStartOverStringKeys.CountProducts, Clamp(now.Products), CountArgument(now.Products)),
            ["customers"] = Localiser.Plural(SetupStartOverStringKeys.CountCustomers, Clamp(now.Customers), CountArgument(now.Customers)),
            ["count"] = formatter.Count(now.BackupCount),
        };

    /// <summary>
    /// Plural forms take an int, so counts are bounded to 0..int.MaxValue; the displayed number
    /// still comes from the unclamped long.
    /// </summary>
    static int Clamp(long count) => (int)Math.Min(int.MaxValue, Math.Max(0, count));

    /// <summary>
    /// An unknown block maps to FilesNotDeletable, which is refused but recountable, so the action
    /// stays off rather than opening.
    /// </summary>
    static StartOverRefusal RefusalOf(FactoryResetBlock block) => block switch
    {
        FactoryResetBlock.None => StartOverRefusal.None,
        FactoryResetBlock.OtherWindowsAccount => StartOverRefusal.OtherWindowsAccount,
        FactoryResetBlock.FilesNotDeletable => StartOverRefusal.FilesNotDeletable,
        FactoryResetBlock.DatastoreInUse => StartOverRefusal.DatastoreInUse,
        FactoryResetBlock.PairedClient => StartOverRefusal.PairedClient,
        FactoryResetBlock.ActivePeers => StartOverRefusal.ActivePeers,
        _ => StartOverRefusal.FilesNotDeletable,
    };

    (ResourceKey Lead, ResourceKey Text)? NoticeKeys()
    {
        // A staging failure has its own notice only when nothing refuses; a refusal's notice takes
        // precedence.
        if (refusal == StartOverRefusal.None && failedToStage) return (SetupStartOverStringKeys.FailedLead, SetupStartOverStringKeys.FailedText);
        return refusal switch
        {
            StartOverRefusal.None => null,
            StartOverRefusal.OtherWindowsAccount => (SetupStartOverStringKeys.WindowsLead, SetupStartOverStringKeys.WindowsText),
            StartOverRefusal.FilesNotDeletable => (SetupStartOverStringKeys.FilesLead, SetupStartOverStringKeys.FilesText),
            StartOverRefusal.DatastoreInUse => (SetupStartOverStringKeys.InUseLead, SetupStartOverStringKeys.InUseText),
            StartOverRefusal.PairedClient => (SetupStartOverStringKeys.ClientLead, SetupStartOverStringKeys.ClientText),
            StartOverRefusal.ActivePeers => (SetupStartOverStringKeys.MasterLead, SetupStartOverStringKeys.MasterText),
            StartOverRefusal.ServerUnreachable => (SetupStartOverStringKeys.OfflineLead, SetupStartOverStringKeys.OfflineText),
            StartOverRefusal.NotAllowed => (SetupStartOverStringKeys.NotAllowedLead, SetupStartOverStringKeys.NotAllowedText),
            StartOverRefusal.Locked => (SetupStartOverStringKeys.LockedLead, AccessStringKeys.LockedBackOffice),
            _ => (SetupStartOverStringKeys.SurveyFailedLead, SetupStartOverStringKeys.SurveyFailedText),
        };
    }

    /// <summary>
    /// Every property derived from count, refusal or running state is raised together, so no
    /// binding is left showing a stale combination.
    /// </summary>
    void NotifyState()
    {
        Notify(nameof(IsLoading));
        Notify(nameof(Refusal));
        Notify(nameof(IsRefused));
        Notify(nameof(ShowsFacts));
        Notify(nameof(Facts));
        Notify(nameof(StaysLines));
        Notify(nameof(BackupsGoneLine));
        Notify(nameof(HasBackupsGone));
        Notify(nameof(OffersBackupTick));
        Notify(nameof(TickHint));
        Notify(nameof(HasNotice));
        Notify(nameof(NoticeLead));
        Notify(nameof(NoticeText));
        Notify(nameof(OffersCheckAgain));
        Notify(nameof(CanCheckAgain));
        Notify(nameof(CanStart));
        Notify(nameof(Caption));
        Notify(nameof(IsRunning));
    }

    /// <summary>
    /// The string names cover properties that are not declared here, so nameof cannot be used for
    /// them.
    /// </summary>
    void NotifyDialog()
    {
        Notify(nameof(Dialog));
        Notify(nameof(IsDialogOpen));
        Notify(nameof(ShowsQuestion));
        Notify(nameof(IsRestarting));
        Notify(nameof(IsRunning));
        Notify(nameof(DialogTitle));
        Notify(nameof(ConfirmLines));
        Notify(nameof(RestartSteps));
        Notify(nameof(PasswordMessage));
        Notify("HasPasswordMessage");
        Notify(nameof(DialogMessage));
        Notify("HasDialogMessage");
    }

    protected override void Resolve()
    {
    }
}
