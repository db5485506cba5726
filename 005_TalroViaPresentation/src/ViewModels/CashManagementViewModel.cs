using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using TalroVia.Application.Payments;
using TalroVia.Application.Printing;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Domain.Payments;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Runs the till: open, count, close, and the report of what passed through it.
/// Context-specific outcomes — a mistyped amount, a reason required, someone else holding the till —
/// are spoken as ordinary sentences while every composition asks <see cref="RegisterSessionService"/>
/// the same rule on the save path.
/// </summary>
public sealed partial class CashManagementViewModel : LocalisedViewModel, IApprovalSurface
{
    /// <summary>How many movements the screen asks for at most for one session.</summary>
    public const int MovementPageSize = 200;

    /// <summary>How many past tills the list asks for, newest first — counted sessions stay forever, so a page is taken.</summary>
    public const int SessionHistoryPageSize = 50;

    private readonly RegisterSessionService sessions;
    private readonly Func<Guid, RegisterSession?> openSession;
    private readonly IActorSource actors;
    private readonly IPermissionSet permissions;
    private readonly Func<Guid> registerUid;
    private readonly Func<bool> blindCount;
    private readonly Currency currency;
    private readonly CashMovementService cash;
    private readonly Func<IReadOnlyList<string>> inReasons;
    private readonly Func<IReadOnlyList<string>> outReasons;

    private RegisterSession? session;
    private SessionTotals totals;
    private SessionReport? lastReport;
    private bool zPrinted;
    private readonly IReceiptSpooler spooler;

    /// <summary>The shop as the printed report names it.</summary>
    private readonly Func<string> shopName;

    /// <summary>The sale day right now, read when a period is turned into dates.</summary>
    private readonly Func<DateOnly> today;

    /// <summary>The hours that make the business day, for the session history lookup.</summary>
    private readonly Func<BusinessDayCalendar> calendar;

    /// <summary>Which day of the week the week belongs to — read when a week period is asked for.</summary>
    private readonly Func<DayOfWeek> firstDayOfWeek;

    /// <summary>The people who take money, read each time the list is rebuilt.</summary>
    private readonly Func<IReadOnlyList<CashNamedChoiceViewModel>> people;

    /// <summary>The tills the person asking may look at, read each time the list is rebuilt.</summary>
    private readonly Func<IReadOnlyList<CashNamedChoiceViewModel>> tills;

    /// <summary>Closes a till for the person acting.</summary>
    private readonly Func<UserActor, CloseRegisterSession, CancellationToken, Task<GuardedOutcome<RegisterSessionOutcome>>> closeTill;

    /// <summary>The export folder, or empty when none is chosen.</summary>
    private readonly Func<string> exportFolder;
    private CashMovementPage? filtered;
    private bool showEverything;
    private bool onlyIn;
    private bool onlyOut;
    private ReportPreset? period;
    private Guid person;
    private Guid till;

    /// <summary>Tracks whether anything has been typed into the count box — empty is withheld, not zero.</summary>
    private bool countEntered;
    private string movementAmount = string.Empty;
    private string movementReason = string.Empty;
    private string floatAmount = string.Empty;
    private string countAmount = string.Empty;
    private string reason = string.Empty;
    private string note = string.Empty;

    /// <summary>Why a sensitive action needs a second person's name — read by the sheet hosted on
    /// the screen.</summary>
    public ApprovalGate Approval { get; } = new();
    public string SessionsHeading { get; private set; } = string.Empty;
    public string SessionsEmpty { get; private set; } = string.Empty;
    public string SessionFloatCaption { get; private set; } = string.Empty;
    public string SessionCountedCaption { get; private set; } = string.Empty;
    public string SessionExpectedCaption { get; private set; } = string.Empty;
    public string TruncatedNotice { get; private set; } = string.Empty;
    public string ShowEverythingLabel { get; private set; } = string.Empty;
    public string OnlyInLabel { get; private set; } = string.Empty;
    public string OnlyOutLabel { get; private set; } = string.Empty;
    public string ExportMovementsLabel { get; private set; } = string.Empty;
    public string PeriodLabel { get; private set; } = string.Empty;
    public string PersonLabel { get; private set; } = string.Empty;
    public string TillLabel { get; private set; } = string.Empty;
    public string CashInHeading { get; private set; } = string.Empty;
    public string CashOutHeading { get; private set; } = string.Empty;
    public string MovementAmountLabel { get; private set; } = string.Empty;
    public string MovementReasonLabel { get; private set; } = string.Empty;
    public string CashInLabel { get; private set; } = string.Empty;
    public string CashOutLabel { get; private set; } = string.Empty;
    public string MovementsHeading { get; private set; } = string.Empty;
    public string MovementsEmpty { get; private set; } = string.Empty;
    public string Title { get; private set; } = string.Empty;
    public string Intro { get; private set; } = string.Empty;
    public string SessionSentence { get; private set; } = string.Empty;
    public string PreviousCloseSentence { get; private set; } = string.Empty;
    public string ExpectedSentence { get; private set; } = string.Empty;
    public string VarianceSentence { get; private set; } = string.Empty;
    public string Status { get; private set; } = string.Empty;
    public string OpenHeading { get; private set; } = string.Empty;
    public string CloseHeading { get; private set; } = string.Empty;
    public string ReportHeading { get; private set; } = string.Empty;
    public string CountHeading { get; private set; } = string.Empty;
    public string FloatLabel { get; private set; } = string.Empty;
    public string CountLabel { get; private set; } = string.Empty;
    public string ReasonLabel { get; private set; } = string.Empty;
    public string NoteLabel { get; private set; } = string.Empty;
    public string OpenLabel { get; private set; } = string.Empty;
    public string CloseLabel { get; private set; } = string.Empty;
    public string UseTotalLabel { get; private set; } = string.Empty;
    public string DenominationTotal { get; private set; } = string.Empty;
    public string PrintReportLabel { get; private set; } = string.Empty;

    public CashManagementViewModel(ILocaliser localiser, IValueFormatter formatter, RegisterSessionService sessions,
        CashMovementService cash, Func<Guid, RegisterSession?> openSession, IActorSource actors,
        IPermissionSet permissions, Func<Guid> registerUid, Func<bool> blindCount,
        Func<IReadOnlyList<string>> inReasons, Func<IReadOnlyList<string>> outReasons, IReceiptSpooler spooler,
        Func<string> shopName, Func<DateOnly> today, Func<BusinessDayCalendar> calendar,
        Func<DayOfWeek> firstDayOfWeek, Func<IReadOnlyList<CashNamedChoiceViewModel>> people,
        Func<IReadOnlyList<CashNamedChoiceViewModel>> tills,
        Func<UserActor, CloseRegisterSession, CancellationToken, Task<GuardedOutcome<RegisterSessionOutcome>>> closeTill,
        Func<string> exportFolder, Currency currency, IReadOnlyList<decimal> notes, IReadOnlyList<decimal> coins)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(cash);
        ArgumentNullException.ThrowIfNull(openSession);
        ArgumentNullException.ThrowIfNull(spooler);
        ArgumentNullException.ThrowIfNull(shopName);
        ArgumentNullException.ThrowIfNull(today);
        ArgumentNullException.ThrowIfNull(calendar);
        ArgumentNullException.ThrowIfNull(firstDayOfWeek);
        ArgumentNullException.ThrowIfNull(people);
        ArgumentNullException.ThrowIfNull(tills);
        ArgumentNullException.ThrowIfNull(closeTill);
        ArgumentNullException.ThrowIfNull(exportFolder);

        this.spooler = spooler;
        this.shopName = shopName;
        this.today = today;
        this.calendar = calendar;
        this.firstDayOfWeek = firstDayOfWeek;
        this.people = people;
        this.tills = tills;
        this.closeTill = closeTill;
        this.exportFolder = exportFolder;

        ArgumentNullException.ThrowIfNull(actors);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(registerUid);
        ArgumentNullException.ThrowIfNull(blindCount);
        ArgumentNullException.ThrowIfNull(inReasons);
        ArgumentNullException.ThrowIfNull(outReasons);
        ArgumentNullException.ThrowIfNull(formatter);

        Localiser = localiser;
        Formatter = formatter;
        this.sessions = sessions;
        this.cash = cash;
        this.inReasons = inReasons;
        this.outReasons = outReasons;
        this.openSession = openSession;
        this.actors = actors;
        this.permissions = permissions;
        this.registerUid = registerUid;
        this.blindCount = blindCount;
        this.currency = currency;
        // Totals start empty at zero in this currency, so Resolve can format figures before the
        // first refresh.
        totals = SessionTotals.Empty(Money.Zero(currency));
        Figures = [];
        Denominations = [];
        Movements = [];
        InReasons = [];
        OutReasons = [];
        Periods = [];
        People = [];
        Tills = [];
        Sessions = [];

        ArgumentNullException.ThrowIfNull(notes);
        ArgumentNullException.ThrowIfNull(coins);
        // Notes are added before coins, so the count table lists them in that order.
        foreach (var denomination in notes) AddDenomination(denomination, note: true);
        foreach (var denomination in coins) AddDenomination(denomination, note: false);

        // Resolve fills every label and list once, so the screen has text before any refresh runs.
        Resolve();
    }

    public ILocaliser Localiser { get; }
    public IValueFormatter Formatter { get; }
    public ObservableCollection<ReportRowViewModel> Figures { get; }
    public ObservableCollection<DenominationRowViewModel> Denominations { get; }
    public ObservableCollection<CashMovementRowViewModel> Movements { get; }
    public ObservableCollection<string> InReasons { get; }
    public ObservableCollection<string> OutReasons { get; }

    public bool CanPayIn => HasOpenSession && permissions.Has(Permissions.CashIn);
    public bool CanPayOut => HasOpenSession && permissions.Has(Permissions.CashOut);
    public bool HasMovements => Movements.Count > 0;
    public bool CanSeeMovements => permissions.Has(Permissions.CashView);

    /// <summary>Asks past the "during the sale" default and reloads. A choice, not a setting: it keeps to the new screen.</summary>
    public bool ShowEverything
    {
        get => showEverything;
        set
        {
            // Set-then-reload, so a caller asking the same question twice does no second read.
            if (showEverything == value) return;
            showEverything = value;
            ReloadMovementsAsync();
        }
    }

    /// <summary>Paid-ins only. Setting it clears <see cref="OnlyOut"/>; both off shows everything.</summary>
    public bool OnlyIn
    {
        get => onlyIn;
        set
        {
            if (onlyIn == value) return;
            onlyIn = value;

            // Turning one direction on clears the other; turning it off leaves the other as it
            // was, so both off shows both directions.
            if (value)
            {
                onlyOut = false;
                Notify(nameof(OnlyOut));
            }

            ReloadMovementsAsync();
        }
    }

    /// <summary>Payouts only. Either direction filter alone narrows.</summary>
    public bool OnlyOut
    {
        get => onlyOut;
        set
        {
            if (onlyOut == value) return;
            onlyOut = value;

            if (value)
            {
                onlyIn = false;
                Notify(nameof(OnlyIn));
            }

            ReloadMovementsAsync();
        }
    }

    /// <summary>Every period the list offers.</summary>
    public ObservableCollection<CashPeriodChoiceViewModel> Periods { get; }

    /// <summary>The period in effect; no choice is any period.</summary>
    public CashPeriodChoiceViewModel Period
    {
        get => Periods.FirstOrDefault(choice => choice.Preset == period,
            Periods.Count > 0 ? Periods[0] : default!);
        set
        {
            // Periods are compared by preset, so picking the same entry again does no reload.
            if (period == value.Preset) return;
            period = value.Preset;
            Notify(nameof(Period));
            ReloadAllAsync();
        }
    }

    /// <summary>Anyone first, then the people who take money.</summary>
    public ObservableCollection<CashNamedChoiceViewModel> People { get; }

    /// <summary>The person in effect; nobody is recorded as <see cref="Guid.Empty"/>.</summary>
    public CashNamedChoiceViewModel Person
    {
        get => People.FirstOrDefault(choice => choice.Uid == person,
            People.Count > 0 ? People[0] : default!);
        set
        {
            if (person == value.Uid) return;
            person = value.Uid;
            Notify(nameof(Person));
            ReloadAllAsync();
        }
    }

    /// <summary>This till first, then the extra tills this person may look at.</summary>
    public ObservableCollection<CashNamedChoiceViewModel> Tills { get; }

    /// <summary>
    /// The till these tables are about. <see cref="Guid.Empty"/> is this one; anything else is somebody else's
    /// drawer.
    /// </summary>
    public CashNamedChoiceViewModel Till
    {
        get => Tills.FirstOrDefault(choice => choice.Uid == till,
            Tills.Count > 0 ? Tills[0] : default!);
        set
        {
            // Choosing the same till again does nothing; a change also changes IsOtherTill, which
            // is notified with it.
            if (till == value.Uid) return;
            till = value.Uid;
            Notify(nameof(Till));
            Notify(nameof(IsOtherTill));
            ReloadAllAsync();
        }
    }

    /// <summary>Somebody else's till may only be read by somebody given that task.</summary>
    public bool CanChooseTill
        => permissions.Has(Permissions.RegisterViewOthers) && Tills.Count > 1;

    /// <summary>True while the choice is somebody else's drawer — the tables say whose they are.</summary>
    public bool IsOtherTill => till != Guid.Empty;

    /// <summary>The past tills, newest first, matching the filters in effect.</summary>
    public ObservableCollection<SessionHistoryRowViewModel> Sessions { get; }

    /// <summary>The past tills are shown to those who may read the X-report.</summary>
    public bool CanSeeSessions => permissions.Has(Permissions.RegisterXReport);

    /// <summary>Whether any past till matches the filters in effect.</summary>
    public bool HasSessions => Sessions.Count > 0;

    /// <summary>Puts the reason question up; the screen lays it over everything.</summary>
    public void OpenApproval(ApprovalPromptViewModel prompt) => Approval.Open(prompt);

    public void CloseApproval() => Approval.Close();

    /// <summary>True once the user has asked for anything other than the current sale's movements:
    /// everything shown, a direction filter, a period, a person or another till.</summary>
    public bool IsFiltered => showEverything || onlyIn || onlyOut || (period is not null)
                              || person != Guid.Empty || IsOtherTill;

    /// <summary>True once the page filled up — every total above is then from a cut-short list.</summary>
    public bool IsTruncated => filtered?.IsTruncated ?? false;

    /// <summary>The folder an export lands in, read each time it is asked.</summary>
    public string ExportFolder => exportFolder();

    public bool CanExportMovements => permissions.Has(Permissions.CashView);

    /// <summary>Writes what the tables show — period, person, till, both directions — to a fresh CSV
    /// named for the period, in the given folder. Returns the rows written, or -1 when refused.</summary>
    public async Task<int> ExportMovementsAsync(string folder, CancellationToken cancellationToken = default)
    {
        var range = ExportedPeriod();
        var name = ExportCashMovementsOperation.FileNameFor(range.From, range.To);
        // A null folder becomes empty, leaving the file name alone as a relative path.
        var file = Path.Combine(folder ?? string.Empty, name);
        var request = new CashMovementExportRequest(CurrentFilter(), file);
        var outcome = IsOtherTill
            ? await cash.ExportOtherTill.InvokeAsync(actors.BeginActionAs(), request, cancellationToken).ConfigureAwait(true)
            : await cash.Export.InvokeAsync(actors.BeginActionAs(), request, cancellationToken).ConfigureAwait(true);

        if (outcome.Verdict != GuardVerdict.Executed)
        {
            // Only a locked back office gets a spoken status; any other refusal returns -1
            // silently.
            if (outcome.Verdict == GuardVerdict.LicenceLocked)
            {
                Status = Localiser.Text(AccessStringKeys.LockedBackOffice);
                Refresh();
            }

            return -1;
        }

        // A refusal inside the operation also returns -1, so callers cannot tell it from a guard
        // refusal; a written file is said in the status line.
        if (outcome.Result.Refused)
            return -1;
        Status = Localiser.Text(CashStringKeys.MovementsExported);
        Refresh();
        return outcome.Result.Written;
    }

    /// <summary>The spoken sentence for a guard verdict that is neither success nor approval: tills use
    /// the shared back-office-locked sentence but otherwise keep the "not permitted" wording.</summary>
    private string NotPermittedSentence(GuardVerdict verdict)
        => Localiser.Text(verdict == GuardVerdict.LicenceLocked ? AccessStringKeys.LockedBackOffice : CashStringKeys.NotPermitted);

    /// <summary>Reads the movements page for the filters in effect; unfiltered, the session's own list is used.</summary>
    public async Task ReloadMovementsAsync(CancellationToken cancellationToken = default)
    {
        var filter = CurrentFilter();
        // Another till is read through its own operation, so the permission to look at other
        // drawers is asked on that path alone.
        var outcome = IsOtherTill
            ? await cash.ViewOtherTill.InvokeAsync(actors.BeginActionAs(), filter, cancellationToken).ConfigureAwait(true)
            : await cash.View.InvokeAsync(actors.BeginActionAs(), filter, cancellationToken).ConfigureAwait(true);

        // Unfiltered, the field is null so BuildMovements falls back to the session's own list.
        // Filtered but refused, it becomes an empty page rather than null, so a refusal never
        // quietly shows the unfiltered session list in its place.
        filtered = IsFiltered ? outcome.Verdict == GuardVerdict.Executed ? outcome.Result : CashMovementPage.Empty : null;
        Refresh();
    }

    /// <summary>Reloads the movements and then the past tills.</summary>
    public async Task ReloadAllAsync(CancellationToken cancellationToken = default)
    {
        // Movements are read before the past tills, each on the filters in effect.
        await ReloadMovementsAsync(cancellationToken).ConfigureAwait(true);
        await ReloadSessionsAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Loads (again, after a filter change) the past tills matching the filters in effect.</summary>
    public async Task ReloadSessionsAsync(CancellationToken cancellationToken = default)
    {
        // Without the X-report right the list is emptied and no history is asked for.
        if (!CanSeeSessions)
        {
            Sessions.Clear();
            Notify(nameof(HasSessions));
            return;
        }

        var filter = CurrentSessionFilter();
        var outcome = IsOtherTill
            ? await sessions.OtherTillHistory.InvokeAsync(actors.BeginActionAs(), filter, cancellationToken).ConfigureAwait(true)
            : await sessions.History.InvokeAsync(actors.BeginActionAs(), filter, cancellationToken).ConfigureAwait(true);
        // A refused or empty history both render as an empty list; a null result counts as no
        // rows.
        RenderSessions(outcome.Verdict == GuardVerdict.Executed ? outcome.Result ?? [] : []);
    }

    /// <summary>The dates of the period in effect — exactly what <see cref="ExportMovementsAsync"/>
    /// writes, and what its file name says, so the two cannot drift apart.</summary>
    private ReportRange ExportedPeriod()
        => period is { } preset ? ReportRange.Of(preset, today(), firstDayOfWeek()) : new ReportRange(today(), today());

    /// <summary>The amount typed for a paid-in or payout.</summary>
    public string MovementAmount
    {
        get => movementAmount;
        set { movementAmount = value; Notify(nameof(MovementAmount)); }
    }

    public string MovementReason
    {
        get => movementReason;
        // A reason list with nothing chosen hands back null: no reason, which the till refuses with its message.
        set { movementReason = value ?? string.Empty; Notify(nameof(MovementReason)); }
    }

    public bool HasPreviousClose => PreviousCloseSentence.Length > 0;
    public bool HasVariance => VarianceSentence.Length > 0;
    public bool HasStatus => Status.Length > 0;

    public bool HasOpenSession => session is { IsOpen: true };

    /// <summary>No till open yet, a till set up on this device, and the right to open one.</summary>
    public bool CanOpen
        => !HasOpenSession && registerUid() != Guid.Empty && permissions.Has(Permissions.RegisterOpen);
    public bool CanClose => HasOpenSession && permissions.Has(Permissions.RegisterClose);
    public bool CanReport => permissions.Has(Permissions.RegisterXReport);

    /// <summary>True while the expected figure is withheld.</summary>
    public bool ExpectedIsWithheld => HasOpenSession && blindCount() && !countEntered;

    public string FloatAmount
    {
        get => floatAmount;
        set { floatAmount = value; Notify(nameof(FloatAmount)); }
    }

    public string CountAmount
    {
        get => countAmount;
        set
        {
            countAmount = value;
            // Whitespace alone counts as nothing typed, so a blind count keeps the expected figure
            // withheld until a real character is entered.
            countEntered = countAmount.Trim().Length > 0;
            Notify(nameof(CountAmount));
            // Resolve rebuilds the expected and variance sentences and the figures, so typing a
            // count lifts the blind withheld state at once.
            Resolve();
            Notify(nameof(ExpectedSentence));
            Notify(nameof(VarianceSentence));
            Notify(nameof(HasVariance));
        }
    }

    public string Reason
    {
        get => reason;
        set { reason = value; Notify(nameof(Reason)); }
    }

    public string Note
    {
        get => note;
        set { note = value; Notify(nameof(Note)); }
    }

    /// <summary>Reads the open session and the report behind it again.</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var uid = registerUid();
        // No till set up on this device means no session is looked up at all.
        session = uid == Guid.Empty ? null : openSession(uid);

        // The report is read only for those allowed the X-report. Without that right the totals
        // stay empty and lastReport keeps whatever it held.
        if (session is not null && CanReport)
        {
            var outcome = await sessions.Report.InvokeAsync(actors.BeginActionAs(), session.Uid, cancellationToken).ConfigureAwait(true);
            lastReport = outcome.Verdict == GuardVerdict.Executed ? outcome.Result : null;
            // A refused report keeps the session's opening float in otherwise empty totals, so the
            // float still shows.
            totals = outcome.Verdict == GuardVerdict.Executed ? outcome.Result.Totals : SessionTotals.Empty(session.OpeningFloat);
        }
        else
        {
            // With no session the totals are zero in the configured currency, so figures and
            // sentences can still be formatted.
            totals = SessionTotals.Empty(session?.OpeningFloat ?? Money.Zero(currency));
        }

        Resolve();
        Refresh();
        await ReloadSessionsAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Opens the till and updates the sentences standing on it.</summary>
    public async Task<RegisterSessionVerdict> OpenAsync(CancellationToken cancellationToken = default)
    {
        // An unreadable float stops here, before the service is asked.
        if (!TryRead(FloatAmount, out var floatMoney))
        {
            Status = Localiser.Text(CashStringKeys.AmountUnreadable);
            Refresh();
            return RegisterSessionVerdict.CountNotValid;
        }

        var outcome = await sessions.Open.InvokeAsync(actors.BeginActionAs(),
            new OpenRegisterSession(registerUid(), floatMoney, Reason, Note), cancellationToken).ConfigureAwait(true);

        if (outcome.Verdict != GuardVerdict.Executed)
        {
            Status = NotPermittedSentence(outcome.Verdict);
            Refresh();
            return RegisterSessionVerdict.CountNotValid;
        }

        if (outcome.Result.Verdict != RegisterSessionVerdict.Applied)
        {
            Status = Describe(outcome.Result.Verdict);
            Refresh();
            return outcome.Result.Verdict;
        }

        // The boxes are cleared only after a successful open; every failure above keeps what was
        // typed.
        FloatAmount = string.Empty;
        Reason = string.Empty;
        Note = string.Empty;

        // The session is read again before the status is set, so the status describes the till as
        // it now stands.
        await RefreshAsync(cancellationToken).ConfigureAwait(true);
        Status = Localiser.Text(CashStringKeys.Opened);
        Refresh();
        SessionChanged?.Invoke(this, EventArgs.Empty);

        return RegisterSessionVerdict.Applied;
    }

    /// <summary>Raised after the register has been opened or closed, so the screen behind can refresh.</summary>
    public event EventHandler? SessionChanged;

    /// <summary>Counts the till and closes it, keeping the final report for printing.</summary>
    public async Task<RegisterSessionVerdict> CloseAsync(CancellationToken cancellationToken = default)
    {
        // An unreadable count stops before anything is sent, and the boxes keep their text.
        if (!TryRead(CountAmount, out var countedMoney))
        {
            Status = Localiser.Text(CashStringKeys.AmountUnreadable);
            Refresh();
            return RegisterSessionVerdict.CountNotValid;
        }

        // Closing goes through the injected delegate rather than the session service directly,
        // with the till of this device.
        var outcome = await closeTill(actors.BeginActionAs(),
            new CloseRegisterSession(registerUid(), countedMoney, Reason, Note, ApprovedByUid: null), cancellationToken).ConfigureAwait(true);

        // Closing may need a second person's approval; a refusal is said as such.
        if (outcome.Verdict == GuardVerdict.ApprovalRequired)
        {
            Status = Localiser.Text(CashStringKeys.CloseApprovalRefused);
            Refresh();
            return RegisterSessionVerdict.CountNotValid;
        }

        if (outcome.Verdict != GuardVerdict.Executed)
        {
            Status = NotPermittedSentence(outcome.Verdict);
            Refresh();
            return RegisterSessionVerdict.CountNotValid;
        }

        if (outcome.Result.Verdict != RegisterSessionVerdict.Applied)
        {
            Status = Describe(outcome.Result.Verdict);
            Refresh();
            return outcome.Result.Verdict;
        }

        var closed = outcome.Result.Session;
        // The final report is asked for by the closed session's uid, before the boxes are cleared
        // and the session is read again.
        var final = await sessions.Report.InvokeAsync(actors.BeginActionAs(), closed!.Uid, cancellationToken).ConfigureAwait(true);

        // The boxes and denomination counts are cleared before the refresh, so the rebuild that
        // follows sees no count and shows no stale variance.
        CountAmount = string.Empty;
        Reason = string.Empty;
        Note = string.Empty;
        countEntered = false;
        foreach (var denomination in Denominations) denomination.Reset();

        await RefreshAsync(cancellationToken).ConfigureAwait(true);
        // A refused report leaves nothing to print — the close still went through.
        lastReport = final.Verdict == GuardVerdict.Executed ? final.Result : null;
        // This session's final report has not been printed yet.
        zPrinted = false;

        // A variance of zero scaled units is a square close. Anything else names the counted
        // amount and the spoken variance, for example counted 95.00 against 100.00 expected.
        Status = closed.Variance!.Value.ScaledUnits == 0
            ? Localiser.Text(CashStringKeys.ClosedSquare)
            : Localiser.Text(CashStringKeys.ClosedWithVariance,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["counted"] = Format(closed.Counted!.Value),
                    ["variance"] = VarianceWords(closed.Variance.Value)
                });
        Refresh();
        // Raised only after a successful close, once the status and report are in place.
        SessionChanged?.Invoke(this, EventArgs.Empty);

        return RegisterSessionVerdict.Applied;
    }

    /// <summary>Records cash coming into the drawer of the open till.</summary>
    public Task<CashMovementVerdict> PayInAsync(CancellationToken cancellationToken = default)
        => MoveAsync(CashDirection.In, cancellationToken);

    /// <summary>Records cash going out of the drawer; the reason is what the till keeps.</summary>
    public Task<CashMovementVerdict> PayOutAsync(CancellationToken cancellationToken = default)
        => MoveAsync(CashDirection.Out, cancellationToken);

    /// <summary>
    /// The denomination total goes through the count setter, so the expected and variance sentences
    /// update as if typed.
    /// </summary>
    public void UseDenominationTotal() => CountAmount = Formatter.Editable(CountedFromDenominations());

    protected override void Resolve()
    {
        Title = Localiser.Text(CashStringKeys.Title);
        Intro = Localiser.Text(CashStringKeys.Intro);
        OpenHeading = Localiser.Text(CashStringKeys.OpenHeading);
        CloseHeading = Localiser.Text(CashStringKeys.CloseHeading);
        ReportHeading = Localiser.Text(CashStringKeys.ReportHeading);
        PrintReportLabel = Localiser.Text(CashStringKeys.PrintReport);
        CountHeading = Localiser.Text(CashStringKeys.CountHeading);
        FloatLabel = Localiser.Text(CashStringKeys.FloatLabel);
        CountLabel = Localiser.Text(CashStringKeys.CountLabel);
        ReasonLabel = Localiser.Text(CashStringKeys.ReasonLabel);
        NoteLabel = Localiser.Text(CashStringKeys.NoteLabel);
        OpenLabel = Localiser.Text(CashStringKeys.OpenLabel);
        CloseLabel = Localiser.Text(CashStringKeys.CloseLabel);
        UseTotalLabel = Localiser.Text(CashStringKeys.UseTotalLabel);
        CashInHeading = Localiser.Text(CashStringKeys.CashInHeading);
        CashOutHeading = Localiser.Text(CashStringKeys.CashOutHeading);
        MovementAmountLabel = Localiser.Text(CashStringKeys.MovementAmountLabel);
        MovementReasonLabel = Localiser.Text(CashStringKeys.MovementReasonLabel);
        CashInLabel = Localiser.Text(CashStringKeys.CashInSubmit);
        CashOutLabel = Localiser.Text(CashStringKeys.CashOutSubmit);
        MovementsHeading = Localiser.Text(CashStringKeys.MovementsHeading);
        ShowEverythingLabel = Localiser.Text(CashStringKeys.ShowEverything);
        OnlyInLabel = Localiser.Text(CashStringKeys.OnlyIn);
        OnlyOutLabel = Localiser.Text(CashStringKeys.OnlyOut);
        ExportMovementsLabel = Localiser.Text(CashStringKeys.ExportMovements);
        PeriodLabel = Localiser.Text(CashStringKeys.PeriodLabel);
        PersonLabel = Localiser.Text(CashStringKeys.PersonLabel);
        TillLabel = Localiser.Text(CashStringKeys.TillLabel);
        SessionsHeading = Localiser.Text(CashStringKeys.SessionsHeading);
        SessionsEmpty = Localiser.Text(CashStringKeys.SessionsEmpty);
        SessionFloatCaption = Localiser.Text(CashStringKeys.SessionFloatCaption);
        SessionCountedCaption = Localiser.Text(CashStringKeys.SessionCountedCaption);
        SessionExpectedCaption = Localiser.Text(CashStringKeys.SessionExpectedCaption);

        BuildPeriods();
        BuildPeople();
        BuildTills();

        // The first match wins: another till, then any filter, then whether a session is open.
        // Another till's empty table is described as such even when filtered.
        MovementsEmpty = Localiser.Text(IsOtherTill ? CashStringKeys.MovementsNoneOnThatTill
            : IsFiltered ? CashStringKeys.MovementsNoneMatched
            : HasOpenSession ? CashStringKeys.MovementsEmpty : CashStringKeys.MovementsNoSession);

        Reconcile(InReasons, inReasons());
        Reconcile(OutReasons, outReasons());

        SessionSentence = registerUid() == Guid.Empty
            ? Localiser.Text(CashStringKeys.NoRegister)
            : session is not { IsOpen: true }
                ? Localiser.Text(CashStringKeys.SessionClosed)
                : Localiser.Text(CashStringKeys.SessionOpen, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["opened"] = Formatter.DateAndTime(session.OpenedAtUtc),
                    ["float"] = Format(session.OpeningFloat)
                });

        // A previous close of zero says nothing, so the sentence stays empty and HasPreviousClose
        // stays false.
        PreviousCloseSentence = session is not { IsOpen: true } || session.PreviousClose.ScaledUnits == 0
            ? string.Empty
            : Localiser.Text(CashStringKeys.PreviousClose, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["amount"] = Format(session.PreviousClose)
            });

        // While a blind count is on and nothing is typed, the expected amount is replaced by the
        // blind-count sentence rather than shown.
        ExpectedSentence = !HasOpenSession
            ? string.Empty
            : blindCount() && !countEntered
                ? Localiser.Text(CashStringKeys.BlindCount)
                : Localiser.Text(CashStringKeys.Expected, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["amount"] = Format(totals.ExpectedCash)
                });

        // Variance is counted minus expected: counting 95.00 against an expected 100.00 gives
        // -5.00. It only appears once something readable is typed while a till is open.
        VarianceSentence = HasOpenSession && countEntered && TryRead(CountAmount, out var counted)
            ? VarianceWords(counted - totals.ExpectedCash)
            : string.Empty;

        DenominationTotal = Format(CountedFromDenominations());

        BuildFigures();
        BuildMovements();
    }

    private void BuildMovements()
    {
        // A filtered page when one was asked for; otherwise this session's movements, a page at most.
        var rows = filtered?.Rows ?? (session is not null
            ? cash.Movements.ForSession(session.Uid, MovementPageSize)
            : Array.Empty<Domain.Payments.CashMovement>());
        RenderMovements(rows);
        // The notice appears only for a cut-short filtered page, giving the rows shown against the
        // total found.
        TruncatedNotice = filtered is { IsTruncated: true } cut
            ? Localiser.Text(CashStringKeys.MovementsTruncated, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["shown"] = cut.Rows.Count.ToString("N0", CultureInfo.CurrentCulture),
                ["total"] = cut.Total.ToString("N0", CultureInfo.CurrentCulture)
            })
            : string.Empty;
        Notify(nameof(IsTruncated));
        Notify(nameof(TruncatedNotice));
    }

    /// <summary>Newest first whatever the order the store keeps them in — the till reads top down.</summary>
    private void RenderMovements(IReadOnlyList<Domain.Payments.CashMovement> found)
    {
        Movements.Clear();
        // Times are shown local and short, and each amount lands in the in or out column by
        // direction, the other left empty.
        foreach (var movement in found.OrderByDescending(each => each.OccurredAtUtc))
        {
            Movements.Add(new CashMovementRowViewModel(movement.Uid,
                Formatter.TimeOf(movement.OccurredAtUtc),
                // A void's cash is stored under the reason "sale void", which reads in the shop's words.
                movement.Reason == "sale void" ? Localiser.Text(MoneyAccountsPageStringKeys.SourceSaleVoid) : movement.Reason,
                movement.Direction == CashDirection.In ? Format(movement.Amount) : string.Empty,
                movement.Direction == CashDirection.Out ? Format(movement.Amount) : string.Empty));
        }

        Notify(nameof(HasMovements));
    }

    /// <summary>Rebuilds the period chooser — any first, then today, yesterday, this week and this month.</summary>
    private void BuildPeriods()
    {
        Periods.Clear();
        Periods.Add(new CashPeriodChoiceViewModel(null, Localiser.Text(CashStringKeys.PeriodAny)));
        Periods.Add(new CashPeriodChoiceViewModel(ReportPreset.Today, Localiser.Text(CashStringKeys.PeriodToday)));
        Periods.Add(new CashPeriodChoiceViewModel(ReportPreset.Yesterday, Localiser.Text(CashStringKeys.PeriodYesterday)));
        Periods.Add(new CashPeriodChoiceViewModel(ReportPreset.ThisWeek, Localiser.Text(CashStringKeys.PeriodThisWeek)));
        Periods.Add(new CashPeriodChoiceViewModel(ReportPreset.ThisMonth, Localiser.Text(CashStringKeys.PeriodThisMonth)));
        Notify(nameof(Period));
    }

    /// <summary>Rebuilds the till chooser — this one first, then the extra tills this person may look at.</summary>
    private void BuildTills()
    {
        var own = registerUid();
        Tills.Clear();
        Tills.Add(new CashNamedChoiceViewModel(Guid.Empty, Localiser.Text(CashStringKeys.TillThis)));
        foreach (var choice in tills())
        {
            // This till is already first under Guid.Empty, so its own uid is skipped to avoid
            // listing it twice.
            if (choice.Uid != own) Tills.Add(choice);
        }

        // A chosen till that is no longer offered (the task taken away) goes back to this one — the
        // table must not keep asking a till the person may no longer read.
        if (Tills.All(choice => choice.Uid != till))
        {
            // Falling back here also changes IsOtherTill, which is why it is notified below.
            till = Guid.Empty;
        }

        Notify(nameof(Till));
        Notify(nameof(CanChooseTill));
        Notify(nameof(IsOtherTill));
    }

    /// <summary>Rebuilds the person chooser — anyone first, then the takers as given.</summary>
    private void BuildPeople()
    {
        People.Clear();
        People.Add(new CashNamedChoiceViewModel(Guid.Empty, Localiser.Text(CashStringKeys.PersonAnyone)));
        foreach (var choice in people()) People.Add(choice);

        // A chosen taker who is no longer on the list goes back to anyone — the table must not keep asking
        // for a person that is not reachable from this screen.
        if (People.All(choice => choice.Uid != person))
        {
            // Falling back to anyone changes IsFiltered, so the next reload reads with the wider
            // filter.
            person = Guid.Empty;
        }

        Notify(nameof(Person));
    }

    /// <summary>Files the tables newest first whatever the order the store keeps them in, resolving each name once.</summary>
    private void RenderSessions(IReadOnlyList<RegisterSession> found)
    {
        // The "anyone" entry is left out, so names come only from real takers; an unlisted uid
        // reads as the unknown-person sentence.
        var names = People.Where(each => each.Uid != Guid.Empty)
            .ToDictionary(each => each.Uid, each => each.Name);

        string Named(ResourceKey key, Guid uid)
            => Localiser.Text(key, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["name"] = names.TryGetValue(uid, out var name) ? name : Localiser.Text(CashStringKeys.SessionUnknownPerson)
            });

        Sessions.Clear();
        foreach (var earlier in found.OrderByDescending(each => each.OpenedAtUtc))
        {
            // Close details appear only for a closed session carrying counted, expected and
            // variance figures. Otherwise the row shows the opening alone.
            var close = earlier is { IsOpen: false, Counted: { } counted, Expected: { } expected, Variance: { } variance }
                ? new SessionCloseViewModel(earlier.ClosedAtUtc is { } closedAt ? Formatter.DateAndTime(closedAt) : string.Empty,
                    Named(CashStringKeys.SessionClosedBy, earlier.ClosedByUid ?? Guid.Empty),
                    Format(counted), Format(expected), VarianceWords(variance))
                : null;
            Sessions.Add(new SessionHistoryRowViewModel(earlier.Uid,
                Formatter.DateAndTime(earlier.OpenedAtUtc),
                Named(CashStringKeys.SessionOpenedBy, earlier.OpenedByUid),
                Format(earlier.OpeningFloat),
                earlier.IsOpen ? Localiser.Text(CashStringKeys.SessionStillOpen) : string.Empty,
                close));
        }

        Notify(nameof(HasSessions));
    }

    private static void Reconcile(ObservableCollection<string> target, IReadOnlyList<string> wanted)
    {
        // Cleared and refilled rather than diffed — the lists are short, and the view rebinds cleanly.
        target.Clear();
        foreach (var reason in wanted) target.Add(reason);
    }

    private async Task<CashMovementVerdict> MoveAsync(CashDirection direction, CancellationToken cancellationToken)
    {
        // The amount must read as money before the service is asked; the reason is passed as
        // typed.
        if (!TryRead(MovementAmount, out var amount))
        {
            Status = Localiser.Text(CashStringKeys.AmountUnreadable);
            Refresh();
            return CashMovementVerdict.AmountRequired;
        }

        var request = new NewCashMovement(direction, amount, MovementReason, Note: null, Reverses: null, ApprovedBy: null);
        var outcome = direction == CashDirection.In
            ? await cash.In.InvokeAsync(actors.BeginActionAs(), request, cancellationToken).ConfigureAwait(true)
            : await cash.Out.InvokeAsync(actors.BeginActionAs(), request, cancellationToken).ConfigureAwait(true);

        // A movement may need a second person's approval; the status says so.
        if (outcome.Verdict == GuardVerdict.ApprovalRequired)
        {
            Status = Localiser.Text(CashStringKeys.ApprovalNeeded);
            Refresh();
            return CashMovementVerdict.AmountRequired;
        }

        if (outcome.Verdict != GuardVerdict.Executed)
        {
            Status = NotPermittedSentence(outcome.Verdict);
            Refresh();
            return CashMovementVerdict.AmountRequired;
        }

        if (outcome.Result.Verdict != CashMovementVerdict.Recorded)
        {
            Status = DescribeMovement(outcome.Result);
            Refresh();
            return outcome.Result.Verdict;
        }

        // Only success clears the boxes — a refusal (nowhere left to take it from) keeps what was typed.
        MovementAmount = string.Empty;
        MovementReason = string.Empty;

        // The session is refreshed before the status, so the drawer figures match what the service
        // reports.
        await RefreshAsync(cancellationToken).ConfigureAwait(true);
        Status = Localiser.Text(
            direction == CashDirection.In ? CashStringKeys.CashInRecorded : CashStringKeys.CashOutRecorded,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["amount"] = Format(amount),
                ["drawer"] = Format(outcome.Result.DrawerAfter)
            });
        Refresh();

        return CashMovementVerdict.Recorded;
    }

    private string DescribeMovement(CashMovementOutcome outcome) => outcome.Verdict switch
    {
        CashMovementVerdict.ExceedsDrawer => Localiser.Text(CashStringKeys.ExceedsDrawer,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["amount"] = Format(outcome.Available) }),
        CashMovementVerdict.NoOpenSession => Localiser.Text(CashStringKeys.NoOpenSession),
        CashMovementVerdict.ReasonRequired => Localiser.Text(CashStringKeys.MovementReasonRequired),
        _ => Localiser.Text(CashStringKeys.AmountUnreadable)
    };

    private Money CountedFromDenominations()
    {
        var quantities = new Dictionary<decimal, int>();
        foreach (var entry in Denominations)
        {
            // Rows with the same face are summed, so a face listed twice adds up. A face of 1
            // counted 3 in one row and 4 in another counts as 7.
            quantities[entry.Face] = quantities.GetValueOrDefault(entry.Face) + entry.Count;
        }

        // The total is taken in the configured currency, whatever the faces were given as.
        return CashDenominations.Total(quantities, currency);
    }

    private void BuildFigures()
    {
        Figures.Clear();
        if (!CanReport || session is null) return;

        AddFigure(CashStringKeys.FigureFloat, totals.OpeningFloat);
        AddFigure(CashStringKeys.FigureGross, totals.GrossSales);
        AddFigure(CashStringKeys.FigureDiscounts, totals.Discounts);
        AddFigure(CashStringKeys.FigureNet, totals.NetSales);
        AddFigure(CashStringKeys.FigureTax, totals.Tax);
        AddFigure(CashStringKeys.FigureCash, totals.CashTaken);
        AddFigure(CashStringKeys.FigureNonCash, totals.NonCashTaken);
        // The expected row stays in the figures while withheld, but it carries the withheld text
        // instead of the amount.
        if (ExpectedIsWithheld)
        {
            Figures.Add(new ReportRowViewModel(Localiser.Text(CashStringKeys.FigureExpected),
                Localiser.Text(CashStringKeys.FigureExpectedWithheld)));
        }
        else
        {
            AddFigure(CashStringKeys.FigureExpected, totals.ExpectedCash);
        }
        AddFigure(CashStringKeys.FigureAverage, totals.AverageSale);
        Figures.Add(new ReportRowViewModel(Localiser.Text(CashStringKeys.FigureSales),
            totals.SaleCount.ToString("N0", CultureInfo.CurrentCulture)));
        Figures.Add(new ReportRowViewModel(Localiser.Text(CashStringKeys.FigureItems),
            totals.ItemCount.ToString("N0", CultureInfo.CurrentCulture)));
    }

    /// <summary>Adds one money row to the report figures.</summary>
    private void AddFigure(ResourceKey key, Money amount)
        => Figures.Add(new ReportRowViewModel(Localiser.Text(key), Format(amount)));

    /// <summary>The spoken form of a variance (<see cref="CashText.VarianceWords"/>).</summary>
    private string VarianceWords(Money variance)
        => CashText.VarianceWords(Localiser, Formatter, variance);

    private string Describe(RegisterSessionVerdict verdict) => verdict switch
    {
        RegisterSessionVerdict.AlreadyOpen => Localiser.Text(CashStringKeys.AlreadyOpen),
        RegisterSessionVerdict.NotOpen => Localiser.Text(CashStringKeys.NotOpen),
        RegisterSessionVerdict.OpeningReasonRequired => Localiser.Text(CashStringKeys.OpeningReasonRequired),
        RegisterSessionVerdict.ClosingReasonRequired => Localiser.Text(CashStringKeys.ClosingReasonRequired),
        _ => Localiser.Text(CashStringKeys.AmountUnreadable)
    };

    /// <summary>A money amount in the local currency.</summary>
    private string Format(Money amount) => Formatter.AmountPlain(amount);

    /// <summary>Spools the last report read for the local printer — the X-report while open, the Z-report
    /// after a close. A Z-report printed again is marked "duplicate". Does nothing when no report has been
    /// read yet.</summary>
    public void PrintReport()
    {
        // Nothing is printed until a report with its session has been read.
        if (lastReport is not { } report || report.Session is not { } session) return;

        // Only a final report already printed once is marked duplicate; interim reports are never
        // marked.
        var duplicate = report.IsFinal && zPrinted;
        var mark = duplicate
            ? new ReceiptMarker(ReceiptMarkerKind.Duplicate, Localiser.Text(CashStringKeys.PrintDuplicate), string.Empty, 2)
            : null;
        var document = SessionReportDocument.SessionReport(session.Uid,
            Localiser.Text(report.IsFinal ? CashStringKeys.PrintZHeading : CashStringKeys.PrintXHeading),
            report,
            new DocumentCaptions(shopName(),
                Localiser.Text(report.IsFinal ? CashStringKeys.PrintZHeading : CashStringKeys.PrintXHeading),
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["float"] = Localiser.Text(CashStringKeys.PrintFloat),
                    ["sales"] = Localiser.Text(CashStringKeys.PrintSales),
                    ["cash"] = Localiser.Text(CashStringKeys.PrintCash),
                    ["non-cash"] = Localiser.Text(CashStringKeys.PrintNonCash),
                    ["cash-in"] = Localiser.Text(CashStringKeys.CashInHeading),
                    ["cash-out"] = Localiser.Text(CashStringKeys.CashOutHeading),
                    ["refunded"] = Localiser.Text(CashStringKeys.PrintRefunded),
                    ["expected"] = Localiser.Text(CashStringKeys.PrintExpected),
                    ["counted"] = Localiser.Text(CashStringKeys.PrintCounted),
                    ["variance"] = Localiser.Text(CashStringKeys.PrintVariance)
                },
                Format),
            mark);

        // The document is queued for the spooler; this method neither waits for nor reports the
        // print.
        spooler.Enqueue(document, false);

        // A final report printed once is marked duplicate from then on.
        if (report.IsFinal) zPrinted = true;
    }
}
