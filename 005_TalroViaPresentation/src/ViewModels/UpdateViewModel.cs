using System.Runtime.CompilerServices;
using Avalonia.Threading;
using TalroVia.Application.Updates;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The single place that says, in words, what the Update screen shows — the
/// hero card and its buttons, the result banners, the details list and
/// its four rows, the confirm dialog and its three steps, and the progress
/// dialog and its three stages — and that binds it to the snapshot the
/// <see cref="IUpdateFlow"/> holds.
///
/// <see cref="OnFlowChanged"/> may arrive on another thread; the snapshot is
/// applied on the dispatcher's thread.
/// </summary>
/// <remarks>
/// Every rendering of a value goes through the <see cref="IValueFormatter"/>
/// this screen is handed. The formatter defaults to the
/// shipped defaults, so a view does not have to be handed one; turning
/// automatic checking on or off writes a preference, and a failure is reported
/// in the notice line.
/// </remarks>
public sealed partial class UpdateViewModel : LocalisedViewModel
{
    private const decimal Mebibyte = 1048576m;

    private readonly IUpdateFlow flow;

    private IValueFormatter formatter;

    private UpdateSnapshot current;

    private Func<bool>? canOpenBackups;

    private Func<bool>? openBackups;

    private CancellationTokenSource? downloadCancel;

    private bool confirmOpen;

    private bool confirmPending;

    private bool sessionOpen;

    private bool sessionTicked;

    private bool installRequested;

    private readonly UpdateReportRow[] reportRows =
    [
        new(UpdateReportCheck.Backup),
        new(UpdateReportCheck.Migrations),
        new(UpdateReportCheck.Books),
        new(UpdateReportCheck.DataFile),
    ];

    private readonly UpdateProgressRow[] progressRows =
    [
        new(),
        new(),
        new(),
    ];

    private string installNotice = string.Empty;

    /// <summary>Creates the screen's view model, subscribed to the flow's changes
    /// and painted once from its snapshot.</summary>
    public UpdateViewModel(ILocaliser localiser, IUpdateFlow flow, IValueFormatter? formatter = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(flow);

        Localiser = localiser;
        this.flow = flow;
        // Without a formatter, the shipped defaults are used, so a view does not have to supply
        // one.
        this.formatter = formatter ?? ValueFormatter.ShippedDefaults;

        // The snapshot is taken before subscribing, and the constructor paints from it once. Any
        // later change reaches the screen through OnFlowChanged.
        current = flow.Snapshot;
        flow.Changed += OnFlowChanged;

        Resolve();
    }

    /// <summary>The localiser that resolves the words on this screen.</summary>
    public ILocaliser Localiser { get; }

    /// <summary>The screen's title.</summary>
    public string Title { get; private set; } = string.Empty;

    /// <summary>When the packages were last asked, for the card under the
    /// buttons; empty while automatic checking is on and the screen has
    /// never looked.</summary>
    public string CheckedText { get; private set; } = string.Empty;

    /// <summary>The words at the top of the hero card: <em>You're up to
    /// date</em>, or <em>Version 1.4 is ready</em>.</summary>
    public string HeroTitle { get; private set; } = string.Empty;

    /// <summary>The words under them: the build the card runs, with the
    /// package's size.</summary>
    public string HeroText { get; private set; } = string.Empty;

    /// <summary>The small <em>Ready</em> badge beside an offered version.</summary>
    public string NewBadge { get; private set; } = string.Empty;

    /// <summary>The second line of the version card: the build the screen is
    /// running.</summary>
    public string InstalledText { get; private set; } = string.Empty;

    /// <summary>The heading over what changed in the offered version.</summary>
    public string WhatsNewHeading { get; private set; } = string.Empty;

    /// <summary>What changed in it — the offer's summary, or empty when the
    /// publisher has nothing to write.</summary>
    public string WhatsNewText { get; private set; } = string.Empty;

    /// <summary><em>Install now</em>, on the hero, and the confirm dialog's
    /// confirm.</summary>
    public string InstallCaption { get; private set; } = string.Empty;

    /// <summary>The secondary button — <em>Remind me tomorrow</em>.</summary>
    public string RemindCaption { get; private set; } = string.Empty;

    /// <summary>The secondary button — <em>Skip this version</em>.</summary>
    public string SkipCaption { get; private set; } = string.Empty;

    /// <summary>Why cashiers do not see Update yet.</summary>
    public string OfferHint { get; private set; } = string.Empty;

    /// <summary>The note under cashier hero buttons: <em>Packages are on this
    /// computer.</em></summary>
    public string CashierNote { get; private set; } = string.Empty;

    /// <summary><em>The update did not finish.</em> — the first line of the
    /// failed result banner.</summary>
    public string FailureLead { get; private set; } = string.Empty;

    /// <summary>Why the update did not finish and what to do next.</summary>
    public string FailureText { get; private set; } = string.Empty;

    /// <summary><em>Update not started:</em> — the first line of the unchanged
    /// notice.</summary>
    public string NotStartedLead { get; private set; } = string.Empty;

    /// <summary>One sentence that names why and points where to go from here.</summary>
    public string NotStartedText { get; private set; } = string.Empty;

    /// <summary><em>Take backup first</em> — the button on the unfinished-update
    /// results when another backup may be taken.</summary>
    public string NotStartedRetryCaption { get; private set; } = string.Empty;

    /// <summary><em>Backup settings</em> — the button on an unfinished update.</summary>
    public string OpenBackupSettingsCaption { get; private set; } = string.Empty;

    /// <summary><em>Check for packages automatically</em></summary>
    public string AutoLabel { get; private set; } = string.Empty;

    /// <summary>What the setting stops and keeps.</summary>
    public string AutoHint { get; private set; } = string.Empty;

    /// <summary><em>Check for packages</em></summary>
    public string CheckLabel { get; private set; } = string.Empty;

    /// <summary>When the screen last looked, or never.</summary>
    public string CheckHint { get; private set; } = string.Empty;

    /// <summary>The check's own button's caption.</summary>
    public string CheckCaption { get; private set; } = string.Empty;

    /// <summary><em>What the last update did</em></summary>
    public string ReportTitle { get; private set; } = string.Empty;

    /// <summary>When the installer wrote the report.</summary>
    public string ReportDate { get; private set; } = string.Empty;

    /// <summary>The words at the top of the report's card when it shows a hero:
    /// still checking, or all fine.</summary>
    public string ReportHeroTitle { get; private set; } = string.Empty;

    /// <summary>The sentence under that title.</summary>
    public string ReportHeroText { get; private set; } = string.Empty;

    /// <summary>The banner's first line — for instance
    /// <em>"{version}" is not installed — the update did not finish.</em></summary>
    public string ReportBannerLead { get; private set; } = string.Empty;

    /// <summary>What happened and what to do next.</summary>
    public string ReportBannerText { get; private set; } = string.Empty;

    /// <summary>The report card's heading over what changed in the version it
    /// carries.</summary>
    public string ReportWhatsNewHeading { get; private set; } = string.Empty;

    /// <summary>What it changed — empty when the publisher has nothing to write
    /// underneath it.</summary>
    public string ReportWhatsNewText { get; private set; } = string.Empty;

    /// <summary><em>Contact</em> — the banner's button for reaching
    /// support.</summary>
    public string ContactSupportCaption { get; private set; } = string.Empty;

    /// <summary><em>Open backups</em> — the banner's button over the
    /// backups.</summary>
    public string OpenBackupsCaption { get; private set; } = string.Empty;

    /// <summary><em>Hide</em> — the report's button.</summary>
    public string HideReportCaption { get; private set; } = string.Empty;

    /// <summary>The confirm dialog's heading: <em>Install package "{version}"
    /// now?</em></summary>
    public string ConfirmTitle { get; private set; } = string.Empty;

    /// <summary>What is installed and what follows: one sentence over the
    /// numbered steps.</summary>
    public string ConfirmIntro { get; private set; } = string.Empty;

    /// <summary>The three steps the confirm dialog binds to.</summary>
    public IReadOnlyList<UpdateConfirmStep> ConfirmSteps { get; private set; } = [];

    /// <summary><em>If you are serving a customer now, accept the sale
    /// first.</em></summary>
    public string SessionLead { get; private set; } = string.Empty;

    /// <summary>The tick box's label.</summary>
    public string SessionText { get; private set; } = string.Empty;

    /// <summary>The tick box's caption.</summary>
    public string SessionTickCaption { get; private set; } = string.Empty;

    /// <summary>The secondary button of the confirm dialog.</summary>
    public string CancelCaption { get; private set; } = string.Empty;

    /// <summary>The visible Escape shortcut word.</summary>
    public string EscapeKey { get; private set; } = string.Empty;

    /// <summary>The visible Enter shortcut word.</summary>
    public string EnterKey { get; private set; } = string.Empty;

    /// <summary>The progress dialog's sentence: <em>Installing package "{version}"
    /// package.</em></summary>
    public string ProgressTitle { get; private set; } = string.Empty;

    /// <summary>The notice under the stages — what to expect during the current
    /// one.</summary>
    public string ProgressNote { get; private set; } = string.Empty;

    /// <summary>True when the hero card shows anything.</summary>
    public bool HasHero { get; private set; }

    /// <summary>True when the hero shows an offer this user may install.</summary>
    public bool HeroIsOffer { get; private set; }

    /// <summary>True when the hero shows that the installed build is current.</summary>
    public bool HeroIsOk { get; private set; }

    /// <summary>True when automatic checking is off and no offer is known, so the
    /// hero says so.</summary>
    public bool HeroIsMuted { get; private set; }

    /// <summary>True when the installed-build line belongs on the version card —
    /// everywhere but under a hero that names the build already.</summary>
    public bool HasInstalledLine { get; private set; }

    /// <summary>True when the version card shows an offer.</summary>
    public bool ShowsOffer { get; private set; }

    /// <summary>True when the hero names a download with feature text to show.</summary>
    public bool HasWhatsNew { get; private set; }

    /// <summary>True when the hero's install button is available.</summary>
    public bool CanUpdate { get; private set; }

    /// <summary>True when an offer is there but this user may not install it.</summary>
    public bool ShowsCashierNote { get; private set; }

    /// <summary>True when the last run ended unfinished.</summary>
    public bool HasFailure { get; private set; }

    /// <summary>True when the last check could not run because a guard stopped
    /// it.</summary>
    public bool HasNotStartedWarning { get; private set; }

    /// <summary>True when the informative form of the notice shows.</summary>
    public bool HasNotStartedInfo { get; private set; }

    /// <summary>True when either notice form is showing.</summary>
    public bool HasNotStarted => HasNotStartedWarning || HasNotStartedInfo;

    /// <summary>True when the cashier is allowed to take another backup.</summary>
    public bool ShowsNotStartedRetry { get; private set; }

    /// <summary>True when the cashier can be given a way to reach backup
    /// recovery.</summary>
    public bool ShowsOpenBackupSettings { get; private set; }

    /// <summary>The one line the last decision added below the banners.</summary>
    public string InstallNotice => installNotice;

    /// <summary>True when <see cref="InstallNotice"/> has a line.</summary>
    public bool HasInstallNotice => installNotice.Length > 0;

    /// <summary>True when the automatic-check row is on the screen.</summary>
    public bool ShowsAutoRow { get; private set; }

    /// <summary>True when automatic checking can be changed.</summary>
    public bool CanChangeAutoCheck { get; private set; }

    /// <summary>Whether the packages are asked for automatically. Assigning asks
    /// the flow to write the setting.</summary>
    public bool AutoCheckOn
    {
        get => current.AutoCheck;
        set
        {
            // A refused or no-op assignment still raises a property change. A two-way toggle the
            // user flipped then snaps back to the value the snapshot actually holds.
            if (value == current.AutoCheck || !CanChangeAutoCheck)
            {
                Notify(nameof(AutoCheckOn));
                return;
            }

            // The result is not awaited here because a property setter cannot await.
            // ChangeAutoCheckAsync catches failures itself and reports them through the notice
            // line.
            _ = ChangeAutoCheckAsync(value);
        }
    }

    /// <summary>True when the Check button is available — not while a check or an
    /// update is running, nor while the confirm dialog is up or an install has
    /// been requested.</summary>
    public bool CanCheck { get; private set; }

    /// <summary>True when the last update is shown on the screen.</summary>
    public bool HasReport { get; private set; }

    /// <summary>True when the report's card shows a hero: still checking, or all
    /// fine.</summary>
    public bool ReportHasHero { get; private set; }

    /// <summary>True when the report's card shows that nothing is wrong.</summary>
    public bool ReportHeroIsOk { get; private set; }

    /// <summary>True when an update finished but its backup, migration,
    /// report, or package could not be proved.</summary>
    public bool ReportIsProblem { get; private set; }

    /// <summary>True when the database migrated but a sales-impact step was not
    /// checked.</summary>
    public bool ReportIsUnchecked { get; private set; }

    /// <summary>True when the database did not change because the install did
    /// not finish.</summary>
    public bool ReportIsNotInstalled { get; private set; }

    /// <summary>True when the report card has release notes to show.</summary>
    public bool HasReportWhatsNew { get; private set; }

    /// <summary>True when the report has a Backups button.</summary>
    public bool ShowsOpenBackups { get; private set; }

    /// <summary>True when the report card has a Hide button.</summary>
    public bool CanHideReport { get; private set; }

    /// <summary>The report's four checks, in the order the screen shows them.
    /// Each row shows only when its line is present.</summary>
    public IReadOnlyList<UpdateReportRow> ReportRows => reportRows;

    /// <summary>True when either dialog is up.</summary>
    public bool IsDialogOpen => confirmOpen || ProgressStage > 0;

    /// <summary>True when the confirm dialog is up.</summary>
    public bool IsConfirmOpen => confirmOpen;

    /// <summary>True when the progress dialog is up, in any of its stages.</summary>
    public bool IsProgressOpen => ProgressStage > 0;

    /// <summary>True when the confirm dialog is up with the session warning in it.</summary>
    public bool ShowsSessionWarning => confirmOpen && sessionOpen;

    /// <summary>Whether the tick box is ticked.</summary>
    public bool SessionTicked
    {
        get => sessionTicked;
        set
        {
            if (sessionTicked == value)
            {
                return;
            }

            sessionTicked = value;
            Notify(nameof(SessionTicked));
            // CanConfirm depends on the tick. Without this second notification the confirm button
            // would not enable or disable as the box changes.
            Notify(nameof(CanConfirm));
        }
    }

    /// <summary>True when the confirm dialog's button is active — while the
    /// dialog is up, and over a running session only once the box is
    /// ticked.</summary>
    public bool CanConfirm => confirmOpen && (!sessionOpen || sessionTicked);

    /// <summary>The three stage rows the progress dialog draws.</summary>
    public IReadOnlyList<UpdateProgressRow> ProgressRows => progressRows;

    /// <summary>True while the package is still being fetched — the dialog's
    /// cancel button ends the download.</summary>
    public bool CanCancelDownload => ProgressStage == 1;

    /// <summary>Which dialog stage belongs on the screen: 0 none, 1 downloading,
    /// 2 backing up, 3 closing.</summary>
    private int ProgressStage
    {
        get
        {
            // Downloading is tested first so the first stage wins even while installRequested is
            // still set.
            if (current.Phase == UpdatePhase.Downloading)
            {
                return 1;
            }

            return current.Phase switch
            {
                UpdatePhase.BackingUp => 2,
                UpdatePhase.Closing => 3,
                _ => installRequested ? 1 : 0,
            };
        }
    }

    // --- operations ---------------------------------------------------------

    /// <summary>Hands the screen the two ends of the backup recovery flow — one
    /// the banner's Open backups button reads, one it invokes.</summary>
    public void UseBackupsLink(Func<bool> canOpen, Func<bool> open)
    {
        ArgumentNullException.ThrowIfNull(canOpen);
        ArgumentNullException.ThrowIfNull(open);
        canOpenBackups = canOpen;
        openBackups = open;
    }

    /// <summary>Uses the shared formatter for dates, versions, sizes, and
    /// percentages.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="value"/> is null.</exception>
    public void UseFormatter(IValueFormatter value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The new formatter is used from the next resolve onward. Text already on the screen keeps
        // its earlier formatting until then.
        formatter = value;
    }

    /// <summary>
    /// Puts the screen where its job is decided: the permissions are re-read
    /// before the snapshot is painted.
    /// </summary>
    public void Show()
    {
        // Permissions are re-read before painting, because MayInstall in the snapshot decides
        // whether the offer, the automatic-check row and the report are shown to this user.
        flow.RefreshPermissions();
        Apply(flow.Snapshot, force: true);
    }

    /// <summary>Opens the backup recovery flow.</summary>
    /// <returns>True when the backup recovery flow was opened.</returns>
    public bool OpenBackups()
    {
        return openBackups?.Invoke() ?? false;
    }

    /// <summary>Asks the flow whether a newer build is out, unless a check or an
    /// update is already running.</summary>
    public async Task CheckAsync(CancellationToken cancellationToken = default)
    {
        if (current.IsBusy)
        {
            return;
        }

        // A new check clears the previous decision's notice, so an outdated line does not sit
        // under fresh results.
        installNotice = string.Empty;
        await flow.CheckNowAsync(cancellationToken).ConfigureAwait(true);
        Apply(flow.Snapshot, force: true);
    }

    /// <summary>The hero's button — first asks whether a session is open, then
    /// opens the confirm dialog, with the session warning when one is.</summary>
    public async Task OpenConfirmAsync()
    {
        // This stops a second press from opening the dialog twice while the session question is
        // still pending. The check alone does not cover that window, because confirmOpen is only
        // set after the await.
        if (!CanUpdate || confirmOpen || confirmPending)
        {
            return;
        }

        confirmPending = true;
        installNotice = string.Empty;

        bool open;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, where confirmOpen and the session
            // fields are written.
            open = await flow.TillSessionIsOpenAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // When the question cannot be answered, a session is assumed open.
            open = true;
        }
        finally
        {
            confirmPending = false;
        }

        sessionOpen = open;
        // Each opening of the dialog starts with the box unticked, even if it was ticked the last
        // time.
        sessionTicked = false;
        confirmOpen = true;

        Apply(flow.Snapshot, force: true);
    }

    /// <summary>The secondary button, the Escape key and the dialog's backdrop:
    /// the dialog closes, the database untouched.</summary>
    public void CancelConfirm()
    {
        if (!confirmOpen)
        {
            return;
        }

        confirmOpen = false;
        sessionTicked = false;
        Apply(flow.Snapshot, force: true);
    }

    /// <summary>
    /// The confirm button: closes the dialog, opens the progress dialog in its
    /// downloading stage and runs the install.
    /// A refusal over an open session reopens the confirm
    /// dialog.
    /// <see cref="InstallNotice"/> carries the line the screen shows beneath the
    /// results afterwards.
    /// </summary>
    public async Task ConfirmInstallAsync()
    {
        if (!CanConfirm)
        {
            return;
        }

        // This is read before confirmOpen is cleared, because it is the only record of the user's
        // tick that reaches the flow. Without an open session it is false, whatever the box says.
        bool ticked = sessionOpen && sessionTicked;

        confirmOpen = false;
        // This is set before the first Apply so that the dialog opens in stage 1, and so that
        // CanUpdate and CanCheck turn false while the install runs.
        installRequested = true;
        installNotice = string.Empty;

        // Each install gets its own source, so that CancelDownload can only cancel the run in
        // progress.
        var cancel = new CancellationTokenSource();
        downloadCancel = cancel;

        Apply(flow.Snapshot, force: true);

        UpdateInstallResult result;
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread. The fields after this
            // await are not guarded by any lock and are read by bindings.
            result = await flow.InstallAsync(ticked, cancel.Token)
                .ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Keeps the progress state from never being released when the
            // install throws.
            result = new UpdateInstallResult(
                UpdateInstallVerdict.DidNotStart,
                DidNotStart: null);
        }

        // Both are cleared before the result is painted. Otherwise the progress dialog would stay
        // on stage 1 and the Install and Check buttons would stay disabled.
        installRequested = false;
        downloadCancel = null;
        // The field is nulled before the source is disposed, so a CancelDownload arriving
        // afterwards finds nothing to cancel.
        cancel.Dispose();

        // Verdicts not listed here leave the notice empty, and the snapshot alone says how the run
        // ended.
        switch (result.Verdict)
        {
            case UpdateInstallVerdict.TillSessionOpen:
                // The flow refused because a session is open. The dialog comes back with the
                // warning shown and the box unticked, so the user has to tick again before
                // retrying.
                sessionOpen = true;
                sessionTicked = false;
                confirmOpen = true;
                break;

            case UpdateInstallVerdict.SaleOnScreen:
                installNotice = Localiser.Text(UpdateStringKeys.SaleOnScreen);
                break;

            case UpdateInstallVerdict.NothingToInstall:
            case UpdateInstallVerdict.AlreadyRunning:
            case UpdateInstallVerdict.DidNotStart:
            case UpdateInstallVerdict.NotPermitted:
                installNotice = Localiser.Text(HelpStringKeys.UpdateNotOffered);
                break;
        }

        Apply(flow.Snapshot, force: true);
    }

    /// <summary>The progress dialog's cancel button: ends the download
    /// while the package is still being fetched, and does nothing once backing
    /// up has begun.</summary>
    public void CancelDownload()
    {
        if (CanCancelDownload)
        {
            downloadCancel?.Cancel();
        }
    }

    /// <summary>Escape and the backdrop on either dialog: the confirm dialog
    /// closes, while a download that can be stopped is stopped.</summary>
    public void Dismiss()
    {
        // While the confirm dialog is up, Escape only closes it. Otherwise it stops a download,
        // and CancelDownload ignores the key once backing up has begun.
        if (confirmOpen)
        {
            CancelConfirm();
        }
        else
        {
            CancelDownload();
        }
    }

    /// <summary>Remind me tomorrow: this version stays pending and is offered
    /// again tomorrow.</summary>
    public async Task RemindAsync()
    {
        // Remind is available under the same conditions as Install. A user who may not install, or
        // a screen in the middle of an install, cannot postpone the offer.
        if (!CanUpdate)
        {
            return;
        }

        await flow.RemindTomorrowAsync().ConfigureAwait(true);
        Apply(flow.Snapshot, force: true);
    }

    /// <summary>Skip this version: this version is skipped, and the next
    /// version still counts.</summary>
    public async Task SkipAsync()
    {
        // Skip follows the same gate as Remind.
        if (!CanUpdate)
        {
            return;
        }

        await flow.SkipThisVersionAsync().ConfigureAwait(true);
        Apply(flow.Snapshot, force: true);
    }

    /// <summary>Hide: dismiss this report and its banners. The next update
    /// writes a new one.</summary>
    public async Task HideReportAsync()
    {
        if (!CanHideReport)
        {
            return;
        }

        await flow.MarkReportSeenAsync().ConfigureAwait(true);
        Apply(flow.Snapshot, force: true);
    }

    // --- base implementation --------------------------------------------------

    protected override void Resolve()
    {
        ResolveWords();
        ResolveState();
    }

    /// <summary>
    /// Keys are compared ordinally, and a later pair with the same key replaces an earlier one.
    /// </summary>
    private static Dictionary<string, string> Args(params (string Key, string Value)[] pairs)
    {
        var arguments = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in pairs)
        {
            arguments[key] = value;
        }

        return arguments;
    }

    /// <summary>
    /// Calls with no arguments use the plain overload, so no dictionary is built for fixed strings.
    /// </summary>
    private string Text(ResourceKey key, params (string Key, string Value)[] pairs)
        => pairs.Length == 0
            ? Localiser.Text(key)
            : Localiser.Text(key, Args(pairs));

    /// <summary>
    /// Bytes are shown in mebibytes, with one decimal below 10 and none from 10 upward. For
    /// example, 5,242,880 bytes shows as 5.0, and 15,728,640 bytes shows as 15.
    /// </summary>
    private string SizeText(long bytes)
    {
        decimal display = bytes / Mebibyte;
        return Text(
            UpdateStringKeys.Size,
            ("size", formatter.Number(display, display >= 10 ? 0 : 1)));
    }

    /// <summary>The resolution that depends only on the language — they change
    /// rarely, so they are not re-run on every event from the flow.</summary>
    private void ResolveWords()
    {
        Title = Localiser.Text(HelpStringKeys.UpdateTitle);
        CheckCaption = Localiser.Text(HelpStringKeys.UpdateCheck);
        InstallCaption = Localiser.Text(HelpStringKeys.UpdateInstall);
        RemindCaption = Localiser.Text(UpdateStringKeys.Remind);
        SkipCaption = Localiser.Text(UpdateStringKeys.Skip);
        OfferHint = Localiser.Text(UpdateStringKeys.OfferHint);
        NewBadge = Localiser.Text(UpdateStringKeys.ReadyBadge);
        AutoLabel = Localiser.Text(UpdateStringKeys.AutoLabel);
        AutoHint = Localiser.Text(UpdateStringKeys.AutoHint);
        CheckLabel = Localiser.Text(UpdateStringKeys.CheckLabel);
        CashierNote = Localiser.Text(UpdateStringKeys.CashierReady);
        OpenBackupSettingsCaption = Localiser.Text(UpdateStringKeys.OpenBackupSettings);
        ContactSupportCaption = Localiser.Text(UpdateStringKeys.ContactSupport);
        OpenBackupsCaption = Localiser.Text(UpdateStringKeys.OpenBackups);
        HideReportCaption = Localiser.Text(UpdateStringKeys.HideReport);
        ReportTitle = Localiser.Text(UpdateStringKeys.ReportTitle);
        SessionLead = Localiser.Text(UpdateStringKeys.SessionLead);
        SessionText = Localiser.Text(UpdateStringKeys.SessionText);
        SessionTickCaption = Localiser.Text(UpdateStringKeys.SessionTick);
        CancelCaption = Localiser.Text(UpdateStringKeys.Cancel);
        EscapeKey = Localiser.Text(UpdateStringKeys.KeyEscape);
        EnterKey = Localiser.Text(UpdateStringKeys.KeyEnter);
        // The step numbers are formatted with whichever formatter is set when the words are
        // resolved.
        ConfirmSteps =
        [
            new(formatter.Count(1), Localiser.Text(UpdateStringKeys.Step1Title), Localiser.Text(UpdateStringKeys.Step1Text)),
            new(formatter.Count(2), Localiser.Text(UpdateStringKeys.Step2Title), Localiser.Text(UpdateStringKeys.Step2Text)),
            new(formatter.Count(3), Localiser.Text(UpdateStringKeys.Step3Title), Localiser.Text(UpdateStringKeys.Step3Text)),
        ];
    }

    /// <summary>Re-chooses what the screen shows from the newest snapshot — the
    /// hero off the offer and the automatic check, and the result banners off
    /// the last result.</summary>
    private void ResolveState()
    {
        var state = current;
        var offer = state.Offer;
        bool bypassesPreference = state.MayInstall;
        string installed = state.InstalledVersion;
        string latest = offer?.Version ?? string.Empty;

        // An offer only becomes the hero for a user who may install it. Anyone else sees the
        // cashier note instead, through ShowsCashierNote below.
        HeroIsOffer = offer is not null && bypassesPreference;
        HeroIsOk = !HeroIsOffer && state.Phase == UpdatePhase.UpToDate;
        // The muted hero appears only when automatic checking is known to be off, nothing is
        // offered, and no check is running or waiting to start. Before preferences load, nothing
        // is shown rather than a guess.
        HeroIsMuted = !HeroIsOffer && !HeroIsOk && bypassesPreference && offer is null
            && state.PreferencesLoaded && !state.AutoCheck && state.Phase is not (UpdatePhase.Checking or UpdatePhase.Idle);
        HasHero = HeroIsOffer || HeroIsOk || HeroIsMuted;

        // Above a hero the line would repeat the build the hero already names.
        HasInstalledLine = !HeroIsOffer && !HeroIsOk;
        InstalledText = Text(UpdateStringKeys.Installed, ("installed", installed));

        if (HeroIsOffer && offer is not null)
        {
            HeroTitle = Text(UpdateStringKeys.ReadyTitle, ("version", latest));
            HeroText = offer.SizeInBytes > 0
                ? Text(UpdateStringKeys.ReadySub, ("installed", installed), ("size", SizeText(offer.SizeInBytes)))
                : Text(UpdateStringKeys.ReadySubNoSize, ("installed", installed));
        }
        else if (HeroIsOk && state.LastVerdict == UpdateCheckVerdict.NotAReleaseBuild)
        {
            // A development build has nothing to compare with a release, so it is not called up to date.
            HeroTitle = Localiser.Text(HelpStringKeys.UpdateNotARelease);
            HeroText = InstalledText;
        }
        else if (HeroIsOk)
        {
            HeroTitle = Localiser.Text(HelpStringKeys.UpdateUpToDate);
            HeroText = Text(UpdateStringKeys.UpToDateSub, ("installed", installed));
        }
        else if (HeroIsMuted)
        {
            HeroTitle = Localiser.Text(UpdateStringKeys.AutoOffTitle);
            HeroText = Localiser.Text(UpdateStringKeys.AutoOffSub);
        }
        else
        {
            HeroTitle = string.Empty;
            HeroText = string.Empty;
        }

        // With no check on record, the card stays empty while automatic checking is on or
        // preferences are unread. Only when checking is known to be off does it say that none has
        // happened.
        CheckedText = state.LastCheckedUtc is { } checked_
            ? Text(UpdateStringKeys.CardCheckedAt, ("when", formatter.DateAndTime(checked_)))
            : state.AutoCheck || !state.PreferencesLoaded
                ? string.Empty
                : Localiser.Text(UpdateStringKeys.CardNotChecked);
        ShowsOffer = HeroIsOffer;
        WhatsNewHeading = Text(UpdateStringKeys.WhatsNew, ("version", latest));
        WhatsNewText = offer?.Summary ?? string.Empty;
        HasWhatsNew = HeroIsOffer && WhatsNewText.Length > 0;

        // Install is offered only from Available or Failed, so a failed run can be retried. It is
        // withheld while the confirm dialog is up or an install is running, which also gates
        // Remind and Skip.
        CanUpdate = HeroIsOffer && !state.IsBusy
            && state.Phase is UpdatePhase.Available or UpdatePhase.DidNotStart
            && !confirmOpen && !installRequested;

        ShowsCashierNote = offer is not null && !bypassesPreference;

        ShowsAutoRow = bypassesPreference;
        // The preference cannot be changed during an install, or before it has been read.
        CanChangeAutoCheck = bypassesPreference && state.PreferencesLoaded && !state.IsInstalling;
        CanCheck = !state.IsBusy && !confirmOpen && !installRequested;
        CheckHint = state.Phase == UpdatePhase.Checking
            ? Localiser.Text(HelpStringKeys.UpdateChecking)
            : state.LastCheckedUtc is { } checked2
                ? Text(UpdateStringKeys.CheckLast, ("when", formatter.DateAndTime(checked2)))
                : Localiser.Text(UpdateStringKeys.CheckNever);

        ResolveBanners(state);
        ResolveReport(state);
        ResolveDialogs(state);
    }

    /// <summary>The result banners off the last run that did not start: a declined
    /// update is told plainly; one stopped for its backup names the reason and offers another backup or
    /// the backup settings; any other is the failure banner.</summary>
    private void ResolveBanners(UpdateSnapshot state)
    {
        UpdateDidNotStart? why = state.Phase == UpdatePhase.DidNotStart ? state.DidNotStart : null;
        bool declined = why?.Reason == UpdateDidNotStartReason.Declined;
        bool backup = why?.Reason is UpdateDidNotStartReason.BackupFailed
            or UpdateDidNotStartReason.FolderNotWritable
            or UpdateDidNotStartReason.NotEnoughDiskSpace;

        HasNotStartedInfo = declined;
        HasNotStartedWarning = backup;
        // A check that could not reach, trust or read the feed is told as its verdict.
        bool checkFailed = state.Phase == UpdatePhase.CheckFailed;
        HasFailure = (why is not null && !declined && !backup) || checkFailed;
        NotStartedLead = declined ? Localiser.Text(UpdateStringKeys.DeclinedTitle)
            : backup ? Localiser.Text(UpdateStringKeys.NotStartedTitle)
            : string.Empty;
        NotStartedText = declined ? Localiser.Text(UpdateStringKeys.DeclinedBody)
            : backup && why is { } stopped ? Localiser.Text(UpdateStringKeys.NotStartedBackup) + " " + Localiser.Text(
                stopped.Reason == UpdateDidNotStartReason.NotEnoughDiskSpace ? UpdateStringKeys.NotStartedDisk : BackupReason(stopped))
            : string.Empty;
        FailureLead = checkFailed ? Localiser.Text(CheckFailure(state.LastVerdict))
            : HasFailure ? Localiser.Text(UpdateStringKeys.NotStartedTitle) : string.Empty;
        FailureText = HasFailure && !checkFailed && why is { } failed ? Localiser.Text(FailureReason(failed)) : string.Empty;
        // Another backup is worth taking only when the last one failed on its own; a folder or disk
        // problem is mended in the backup settings first.
        ShowsNotStartedRetry = backup && why?.Reason == UpdateDidNotStartReason.BackupFailed
            && why.BackupFailure is not (UpdateBackupFailure.FolderNotWritable or UpdateBackupFailure.NoRoom);
        ShowsOpenBackupSettings = backup && !ShowsNotStartedRetry;
        NotStartedRetryCaption = Localiser.Text(UpdateStringKeys.BackupNow);
    }

    /// <summary>The line for a check that ended without an answer.</summary>
    private static ResourceKey CheckFailure(UpdateCheckVerdict? verdict) => verdict switch
    {
        UpdateCheckVerdict.Untrusted => HelpStringKeys.UpdateUntrusted,
        UpdateCheckVerdict.Malformed => HelpStringKeys.UpdateMalformed,
        _ => HelpStringKeys.UpdateUnreachable,
    };

    /// <summary>The line for an update that did not start for a reason other than its backup.</summary>
    private static ResourceKey FailureReason(UpdateDidNotStart why) => why.Reason switch
    {
        UpdateDidNotStartReason.DownloadFailed => HelpStringKeys.UpdateDownloadFailed,
        UpdateDidNotStartReason.SignatureRejected => HelpStringKeys.UpdateSignatureRejected,
        UpdateDidNotStartReason.NotOffered => HelpStringKeys.UpdateNotOffered,
        _ => UpdateStringKeys.NotStartedStart,
    };

    /// <summary>Picks the backup line for a reason the update did not start.
    /// One sentence per outcome, never the wording of the
    /// error it came from.</summary>
    private static ResourceKey BackupReason(UpdateDidNotStart why) => why.Reason switch
    {
        UpdateDidNotStartReason.FolderNotWritable => UpdateStringKeys.ReasonFolder,
        _ => why.BackupFailure switch
        {
            UpdateBackupFailure.FolderNotWritable => UpdateStringKeys.ReasonFolder,
            UpdateBackupFailure.NoRoom => UpdateStringKeys.ReasonNoRoom,
            UpdateBackupFailure.NotVerified => UpdateStringKeys.ReasonNotVerified,
            _ => UpdateStringKeys.ReasonNotTaken,
        },
    };

    /// <summary>
    /// The report's screen: picks the card and the banners out of the newest
    /// report visible to this user.
    /// </summary>
    private void ResolveReport(UpdateSnapshot s)
    {
        var report = s.Report;
        // A report this user may not see is treated exactly like no report at all.
        var shown = report is not null && report.IsVisibleTo(s.MayInstall) ? report : null;
        HasReport = shown is not null;

        // Everything is reset first: nothing from the previous report survives
        // into the next one.
        ReportHasHero = false;
        ReportHeroIsOk = false;
        ReportIsProblem = false;
        ReportIsUnchecked = false;
        ReportIsNotInstalled = false;
        ReportHeroTitle = string.Empty;
        ReportHeroText = string.Empty;
        ReportBannerLead = string.Empty;
        ReportBannerText = string.Empty;
        ReportDate = string.Empty;
        CanHideReport = false;
        ShowsOpenBackups = false;
        ReportWhatsNewHeading = string.Empty;
        ReportWhatsNewText = string.Empty;
        HasReportWhatsNew = false;

        // With no report, the check rows are hidden and keep whatever words they last had. Those
        // words are rewritten before a row is shown again.
        if (shown is null)
        {
            foreach (var reportRow in reportRows)
            {
                reportRow.IsVisible = false;
            }

            return;
        }

        string toVersion = shown.ToVersion.ToString();
        bool complete = shown.Outcome == UpdateReportOutcome.Installed;

        ReportDate = formatter.DateAndTime(shown.WrittenUtc);
        // Hide is offered only once the report is complete, so a report still being written cannot
        // be dismissed.
        CanHideReport = shown.IsComplete;

        // Release notes are shown only for a completed outcome. A blank or missing summary leaves
        // the section hidden.
        if (complete && shown.Summary is { Length: > 0 } progressChangelog)
        {
            ReportWhatsNewHeading = Text(UpdateStringKeys.ReportWhatsNew, ("version", toVersion));
            ReportWhatsNewText = progressChangelog;
            HasReportWhatsNew = true;
        }

        if (!complete)
        {
            // When HandOver is set on an unfinished outcome, no banner is chosen here, and only
            // the check rows describe the run.
            if (shown.HandOver is null)
            {
                // Nothing changed: the banner names the build still running.
                ReportIsNotInstalled = true;
                ReportBannerLead = Text(UpdateStringKeys.ReportNotInstalledTitle, ("version", toVersion));
                ReportBannerText = Text(UpdateStringKeys.ReportNotInstalledText,
                    ("running", shown.RunningVersion.ToString()));
            }

            // Its checks are still shown below, since each is its own proof.
        }
        else if (shown.HasProblem)
        {
            ReportIsProblem = true;
            ReportBannerLead = Text(UpdateStringKeys.ReportProblemTitle, ("version", toVersion));
            ReportBannerText = Localiser.Text(UpdateStringKeys.ReportProblemText);
            // The Open backups button appears only when a link has been supplied through
            // UseBackupsLink and that link reports it can open. Otherwise it stays hidden.
            ShowsOpenBackups = canOpenBackups?.Invoke() ?? false;
        }
        else if (shown.IsComplete && shown.HasUnchecked)
        {
            // Nothing wrong was found, but not everything that can break a sale
            // was proven: the screen says so instead of showing that all is fine.
            ReportIsUnchecked = true;
            ReportBannerLead = Text(UpdateStringKeys.ReportUncheckedTitle, ("version", toVersion));
            ReportBannerText = Localiser.Text(UpdateStringKeys.ReportUncheckedText);
        }
        else if (!shown.IsComplete)
        {
            // The checks are still being written: the per-check rows below say
            // what stands so far.
            ReportHasHero = true;
            ReportHeroTitle = Text(UpdateStringKeys.ReportChecking, ("version", toVersion));
            ReportHeroText = Localiser.Text(UpdateStringKeys.ReportCheckingSub);
        }
        else
        {
            ReportHasHero = true;
            ReportHeroIsOk = true;
            ReportHeroTitle = Text(UpdateStringKeys.ReportOk, ("version", toVersion));
            ReportHeroText = Localiser.Text(UpdateStringKeys.ReportOkSub);
        }

        // Each check shows only when its line is in the report.
        foreach (var row in reportRows)
        {
            // Only the first line for each check is used. A check missing from the report hides
            // its row.
            var line = shown.Lines.FirstOrDefault(candidate => candidate.Check == row.Check);
            row.IsVisible = line is not null;
            if (line is null)
            {
                continue;
            }

            (string title, string detail) = LineWords(line, shown, toVersion);
            row.Title = title;
            row.Detail = detail;
            row.IsPassed = line.Status == UpdateCheckStatus.Passed;
            row.IsProblem = line.Status == UpdateCheckStatus.Problem;
            // A status outside these three leaves all three row flags false.
            row.IsOther = line.Status is UpdateCheckStatus.NotChecked or UpdateCheckStatus.Checking;
        }
    }

    /// <summary>The title and the sentence of one check's row in its outcome.</summary>
    private (string Title, string Detail) LineWords(
        UpdateReportLine line,
        UpdateReport report,
        string version)
    {
        // A passed check has its own wording for each check. Every other status shares one
        // template, filled with the check's name.
        if (line.Status == UpdateCheckStatus.Passed)
        {
            return line.Check switch
            {
                UpdateReportCheck.Backup => (
                    Localiser.Text(UpdateStringKeys.LineBackupOk),
                    Text(UpdateStringKeys.LineBackupOkText,
                        ("version", version),
                        ("when", formatter.DateAndTime(report.WrittenUtc)))),
                UpdateReportCheck.Migrations => (
                    Text(UpdateStringKeys.LineMigrationsOk, ("version", version)),
                    Localiser.Text(UpdateStringKeys.LineMigrationsOkText)),
                UpdateReportCheck.Books => (
                    Localiser.Text(UpdateStringKeys.LineBooksOk),
                    Localiser.Text(UpdateStringKeys.LineBooksOkText)),
                _ => (Localiser.Text(UpdateStringKeys.LineFileOk),
                    Localiser.Text(UpdateStringKeys.LineFileOkText)),
            };
        }

        string name = Localiser.Text(line.Check switch
        {
            UpdateReportCheck.Backup => UpdateStringKeys.NameBackup,
            UpdateReportCheck.Migrations => UpdateStringKeys.NameMigrations,
            UpdateReportCheck.Books => UpdateStringKeys.NameBooks,
            _ => UpdateStringKeys.NameFile,
        });

        return line.Status switch
        {
            UpdateCheckStatus.Problem => (
                Text(UpdateStringKeys.LineProblem, ("name", name)),
                Localiser.Text(UpdateStringKeys.LineProblemText)),
            UpdateCheckStatus.NotChecked => (
                Text(UpdateStringKeys.LineUnchecked, ("name", name)),
                Localiser.Text(UpdateStringKeys.LineUncheckedText)),
            _ => (
                Text(UpdateStringKeys.LineChecking, ("name", name)),
                Localiser.Text(UpdateStringKeys.LineCheckingText)),
        };
    }

    /// <summary>The two dialogs' words, the version and the size each offer
    /// names, the progress dialog's stages, highlighted
    /// exactly as the flow moves.</summary>
    private void ResolveDialogs(UpdateSnapshot s)
    {
        string latest = s.Offer?.Version ?? string.Empty;
        // With no offer, the version is empty and the size is 0, so the size-free wordings are
        // used below.
        long size = s.Offer?.SizeInBytes ?? 0;

        ConfirmTitle = Text(UpdateStringKeys.ConfirmTitle, ("version", latest));
        ConfirmIntro = Text(UpdateStringKeys.ConfirmIntro, ("installed", s.InstalledVersion));
        ProgressTitle = Text(UpdateStringKeys.ProgressTitle, ("version", latest));

        // ProgressStage reads current, which Apply has already set to this same snapshot, so the
        // stage and s agree.
        int stage = ProgressStage;
        ProgressNote = stage switch
        {
            1 => Localiser.Text(UpdateStringKeys.NoteDownload),
            2 => Localiser.Text(UpdateStringKeys.NoteBackup),
            3 => Localiser.Text(UpdateStringKeys.NoteClose),
            _ => string.Empty,
        };

        // Stage one: the download is the only stage with a measured share of
        // its own — the bar, its percentage and the bytes come off the flow.
        var download = progressRows[0];
        // Before the download the bar reads 0, during it the bar shows the flow's figure, and once
        // a later stage has begun it is pinned at 100, so the row reads as finished.
        int percent = s.Phase == UpdatePhase.Downloading
            ? s.DownloadPercent
            : stage > 1
                ? 100
                : 0;
        Stage(download, stage, 1);
        download.Title = Localiser.Text(stage > 1
            ? UpdateStringKeys.DownloadDone
            : UpdateStringKeys.DownloadTitle);
        download.Detail = stage > 1
            ? Text(UpdateStringKeys.DownloadDoneDetail,
                    ("version", latest),
                    ("size", size > 0 ? SizeText(size) : string.Empty))
                .Trim()
            : size > 0
                ? Text(UpdateStringKeys.DownloadDetail,
                    ("done", SizeText(size * percent / 100)),
                    ("total", SizeText(size)))
                : Localiser.Text(UpdateStringKeys.DownloadDetailNoSize);
        download.ShowsBar = stage == 1;
        // The download is the only stage with a measured bar. The backup bar below is
        // indeterminate because nothing measures it.
        download.IsIndeterminate = false;
        download.Percent = percent;
        // The formatter takes a fraction, so 40 becomes 0.40. The text is blank outside the
        // download stage.
        download.PercentText = stage == 1 ? formatter.Percent(percent / 100m) : string.Empty;

        // Stage two: the backup is measured against nothing, hence the
        // indeterminate bar.
        var backup = progressRows[1];
        Stage(backup, stage, 2);
        backup.Title = Localiser.Text(stage > 2 ? UpdateStringKeys.BackupDone : UpdateStringKeys.BackupTitle);

        backup.Detail = stage switch
        {
            < 2 => Localiser.Text(UpdateStringKeys.BackupTodo),
            2 => Localiser.Text(UpdateStringKeys.BackupNow),
            _ => Text(UpdateStringKeys.BackupDoneDetail, ("version", latest)),
        };
        backup.ShowsBar = stage == 2;
        backup.IsIndeterminate = stage == 2;

        // Stage three: closing.
        var close = progressRows[2];
        Stage(close, stage, 3);
        close.Title = Localiser.Text(UpdateStringKeys.CloseTitle);
        close.Detail = Localiser.Text(stage == 3
            ? UpdateStringKeys.CloseNow
            : UpdateStringKeys.CloseTodo);
    }

    /// <summary>
    /// Exactly one of the three flags is true for a row. A stage of 0 marks every row as still to
    /// do, and a stage of 3 marks the first two as done.
    /// </summary>
    private static void Stage(UpdateProgressRow row, int stage, int own)
    {
        row.IsDone = stage > own;
        row.IsNow = stage == own;
        row.IsTodo = stage < own;
    }

    /// <summary>
    /// Any exception other than OutOfMemoryException counts as a preference write failure. The
    /// toggle is then repainted from the flow's snapshot, so it shows the stored value rather than
    /// the one requested.
    /// </summary>
    private async Task ChangeAutoCheckAsync(bool enabled)
    {
        UpdateCommandVerdict verdict;
        try
        {
            verdict = await flow.SetAutoCheckAsync(enabled).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            verdict = UpdateCommandVerdict.NotSaved;
        }

        // Verdicts not listed here clear the notice line.
        installNotice = verdict switch
        {
            UpdateCommandVerdict.NotPermitted or UpdateCommandVerdict.LicenceLocked
                => Localiser.Text(HelpStringKeys.UpdateNotOffered),
            UpdateCommandVerdict.NotSaved => Localiser.Text(UpdateStringKeys.AutoNotSaved),
            _ => string.Empty,
        };
        Apply(flow.Snapshot, force: true);
    }

    private void OnFlowChanged(object? sender, EventArgs e)
    {
        // Avalonia bindings must be updated on the UI thread. When the flow raises Changed on that
        // thread, the snapshot is applied at once rather than queued.
        if (Dispatcher.UIThread.CheckAccess())
        {
            Apply(flow.Snapshot);
        }
        else
        {
            // The snapshot is read when the posted work runs, not when the event fired. Several
            // events queued behind each other therefore all paint the newest state, and the
            // equality check in Apply drops the repeats.
            Dispatcher.UIThread.Post(() => Apply(flow.Snapshot));
        }
    }

    /// <summary>
    /// Every path into the screen's state comes through here. The snapshot is stored as current
    /// before the comparison, so properties that read current directly (AutoCheckOn, ProgressStage)
    /// see the newest snapshot even when nothing is re-resolved. A forced call always re-resolves,
    /// because dialog and notice fields that live outside the snapshot may have changed when the
    /// snapshot did not.
    /// </summary>
    private void Apply(UpdateSnapshot snapshot, bool force = false)
    {
        var previous = current;
        current = snapshot;

        // UpdateSnapshot is compared by value, so an event that repeats the same state costs
        // nothing.
        if (!force && previous == snapshot)
        {
            return;
        }

        // A progress tick changes nothing but the percentage of the download
        // stage: only the dialogs are re-resolved for it.
        if (!force && snapshot.Phase == UpdatePhase.Downloading
            && previous with { DownloadPercent = snapshot.DownloadPercent } == snapshot)
        {
            // Only the progress rows and the progress note are recomputed here. The hero, banners
            // and report keep what the last full resolve set.
            ResolveDialogs(snapshot);
            return;
        }

        ResolveState();

        // The empty string tells every binding the whole view model changed.
        Notify(string.Empty);
    }
}
