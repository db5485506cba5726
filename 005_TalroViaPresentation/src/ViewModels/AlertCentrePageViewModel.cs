namespace TalroVia.Presentation.ViewModels;

using System.Collections.ObjectModel;
using TalroVia.Application.Alerts;
using TalroVia.Application.Reporting;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Time;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.Views;
using DomainAlertSeverity = TalroVia.Application.Alerts.AlertSeverity;

/// <summary>
/// ALERTS page: every alert family the person may see, in three tabs.
/// </summary>
/// <remarks>
/// <para>
/// OPEN shows the alerts still showing, in three sections by severity with one tile per severity;
/// SEEN lists the acknowledged alerts, most recently acknowledged first; HISTORY is a paged table of
/// past occurrences, filtered by period, kind and title.
/// </para>
/// </remarks>
[EditionFeature(Feature.SaleReports)]
public sealed partial class AlertCentrePageViewModel : LocalisedViewModel, IPageLifecycle, IKeyboardScreen
{
    /// <summary>HISTORY rows to a page.</summary>
    public const int PageSize = 25;

    const string KeySerious = "serious";
    const string KeyWarning = "warning";
    const string KeyInformation = "information";
    const string KeyOpen = "open";
    const string KeySeen = "seen";
    const string KeyHistory = "history";
    const string KeyAll = "all";
    const string KeyFixed = "fixed";

    readonly AlertCentreServices services;
    readonly Func<ReportIntent, bool> openAlert;
    readonly Func<NavigationDestination, bool> canNavigate;
    readonly Func<NavigationDestination, bool> navigate;
    readonly Action alertsChanged;
    readonly Func<CancellationToken, Task<bool>>? backUpNow;
    readonly Dictionary<string, DateTimeOffset> checkedAgain;
    readonly Dictionary<Guid, string> historyNames;

    AlertEvaluation evaluation = new(DateOnly.MinValue, Array.Empty<ActiveAlert>());
    bool evaluated;
    bool loading;
    bool failed;
    bool refused;
    bool hasFamily;
    bool backingUp;
    bool marking;
    DateTimeOffset? checkedAt;
    int generation;
    CancellationTokenSource? inFlight;

    DomainAlertSeverity? severityFilter;
    AlertCentreTab tab;

    string historyKind;
    string historySearch;
    int historyPage;
    bool historyOldestFirst;
    int historyTotal;
    bool historyLoaded;
    bool historyLoading;
    bool historyFailed;
    int historyGeneration;
    CancellationTokenSource? historyInFlight;
    IReadOnlyList<AlertHistoryRow> historyRows;

    /// <summary>Keyboard keys for this page.</summary>
    public AlertCentrePageViewModel(
        AlertCentreServices services,
        Func<ReportIntent, bool> openAlert,
        Func<NavigationDestination, bool> canNavigate,
        Func<NavigationDestination, bool> navigate,
        Action alertsChanged,
        Func<CancellationToken, Task<bool>>? backUpNow)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(openAlert);
        ArgumentNullException.ThrowIfNull(canNavigate);
        ArgumentNullException.ThrowIfNull(navigate);
        ArgumentNullException.ThrowIfNull(alertsChanged);
        this.services = services;
        this.openAlert = openAlert;
        this.canNavigate = canNavigate;
        this.navigate = navigate;
        this.alertsChanged = alertsChanged;
        this.backUpNow = backUpNow;
        checkedAgain = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        historyNames = [];
        historyKind = KeyAll;
        historySearch = string.Empty;
        historyRows = Array.Empty<AlertHistoryRow>();
        SeriousCards = [];
        WarningCards = [];
        InformationCards = [];
        SeenRows = [];
        HistoryRowViews = new BatchCollection<AlertHistoryRowViewModel>();
        Tabs = [];
        HistoryKinds = [];
        PageKeys = new PageKeys(services.Localiser, null, [SalesCommand.PageFind]);
        // The history period starts on any date; a commit narrows it and reads the history again.
        Duration = new DurationPickerViewModel(services.Localiser, services.Formatter, services.Today, services.FirstDayOfWeek, null,
            [ReportPreset.Today, ReportPreset.Last7Days, ReportPreset.Last30Days, ReportPreset.ThisMonth, ReportPreset.PreviousMonth],
            ReportPreset.Last30Days, null, null, null, startsOnAnyDate: true);
        Duration.Applied += OnDurationCommitted;
        Resolve();
    }

    public PageKeys PageKeys { get; }

    /// <summary>The label of the search key, for the status bar.</summary>
    public string? FindKey { get; private set; }

    /// <summary>Shown while History is still reading and nothing is on screen.</summary>
    public bool IsHistoryReading => IsHistoryTab && historyLoading && !historyLoaded;

    /// <summary>Shown when the History read failed.</summary>
    public bool HasHistoryFailure => IsHistoryTab && historyFailed;

    /// <summary>True when the HISTORY table is shown.</summary>
    public bool ShowsHistoryTable => IsHistoryTab && historyLoaded && !historyFailed;

    /// <summary>True when OPEN is the selected tab.</summary>
    public bool IsOpenTab => tab == AlertCentreTab.Open;

    /// <summary>True when SEEN is the selected tab.</summary>
    public bool IsSeenTab => tab == AlertCentreTab.Seen;

    /// <summary>True when HISTORY is the selected tab.</summary>
    public bool IsHistoryTab => tab == AlertCentreTab.History;

    /// <inheritdoc cref="ILocalisedScreen.Localiser" />
    public ILocaliser Localiser => services.Localiser;

    /// <inheritdoc cref="ILocalisedScreen.Formatter" />
    public IValueFormatter Formatter => services.Formatter;

    /// <summary>Resolved strings the page renders from.</summary>
    public IReadOnlyDictionary<string, string> Words { get; private set; }

    /// <summary>Resolved chrome for the HISTORY table.</summary>
    public TableChromeText TableChrome { get; private set; }

    /// <summary>Shown when HISTORY has no rows.</summary>
    public string HistoryEmptyText { get; private set; }

    /// <summary>True when the person may see no alert family, or the read was refused.</summary>
    public bool NothingForYou => !hasFamily || refused;

    /// <summary>True when the page has something to show.</summary>
    public bool ShowsBody => !NothingForYou;

    /// <summary>
    /// The period the HISTORY filter reads.
    /// </summary>
    /// <remarks>
    /// Any date reads every row; otherwise the chosen range is turned into business-day bounds whose
    /// upper end is exclusive.
    /// </remarks>
    public DurationPickerViewModel Duration { get; }

    /// <summary>The tabs row.</summary>
    public ObservableCollection<ChipOption> Tabs { get; }

    /// <summary>HISTORY kind levels.</summary>
    public ObservableCollection<ChipOption> HistoryKinds { get; }

    /// <summary>Three tiles, one per severity.</summary>
    public IReadOnlyList<SummaryTileItem> Tiles { get; private set; } = Array.Empty<SummaryTileItem>();

    /// <summary>The serious section.</summary>
    public ObservableCollection<AlertCardViewModel> SeriousCards { get; }

    /// <summary>The warning section.</summary>
    public ObservableCollection<AlertCardViewModel> WarningCards { get; }

    /// <summary>The information section.</summary>
    public ObservableCollection<AlertCardViewModel> InformationCards { get; }

    /// <summary>SEEN, most recently acknowledged first.</summary>
    public ObservableCollection<AlertSeenRowViewModel> SeenRows { get; }

    /// <summary>HISTORY, one page.</summary>
    public BatchCollection<AlertHistoryRowViewModel> HistoryRowViews { get; }

    /// <summary>When the alerts were last checked, or that they have not been checked yet.</summary>
    public string CheckedText { get; private set; } = string.Empty;

    /// <summary>The last-checked line shown with the all-clear; empty until the alerts were checked.</summary>
    public string ClearCheckedText { get; private set; } = string.Empty;

    /// <summary>The HISTORY caption.</summary>
    public string HistoryCaption { get; private set; } = string.Empty;

    /// <summary>True while the first read is running.</summary>
    public bool IsReading => loading && !evaluated;

    /// <summary>True when the last read failed.</summary>
    public bool HasFailure => failed;

    /// <summary>True when OPEN has nothing showing.</summary>
    public bool IsAllClear => IsOpenTab && evaluated && !failed && evaluation.Shown.Count == 0;

    /// <summary>True when cards are shown.</summary>
    public bool ShowsCards => IsOpenTab && evaluated && evaluation.Shown.Count > 0;

    /// <summary>True when a filter is on and nothing is showing — the filter caused it, so it is said.</summary>
    public bool IsFilterEmpty => ShowsCards && severityFilter.HasValue
        && SeriousCards.Count + WarningCards.Count + InformationCards.Count == 0;

    /// <summary>True when no read is running.</summary>
    public bool CanCheckAll => !loading;

    public bool HasSerious => SeriousCards.Count > 0;

    public bool HasWarning => WarningCards.Count > 0;

    public bool HasInformation => InformationCards.Count > 0;

    public bool ShowsSeenRows => IsSeenTab && evaluated && SeenRows.Count > 0;

    /// <summary>Shown when SEEN is empty.</summary>
    public bool IsSeenEmpty => IsSeenTab && evaluated && !failed && SeenRows.Count == 0;

    /// <summary>Which tab is selected.</summary>
    public ChipOption? SelectedTab
    {
        get => Tabs.FirstOrDefault(chip => string.Equals(chip.Key, TabKey(tab), StringComparison.Ordinal));
        set
        {
            if (value is null)
            {
                return;
            }

            var next = value.Key == KeySeen ? AlertCentreTab.Seen
                : value.Key == KeyHistory ? AlertCentreTab.History
                : AlertCentreTab.Open;

            ChooseTab(next);
        }
    }

    /// <summary>Which HISTORY kind level is selected.</summary>
    public ChipOption? SelectedHistoryKind
    {
        get => HistoryKinds.FirstOrDefault(chip => string.Equals(chip.Key, historyKind, StringComparison.Ordinal));
        set
        {
            // Picking the kind already chosen does nothing, so the page is not reset to the first
            // one.
            if (value is null || string.Equals(value.Key, historyKind, StringComparison.Ordinal))
            {
                return;
            }

            historyKind = value.Key;
            historyPage = 0;
            _ = LoadHistoryAsync();
        }
    }

    /// <summary>The HISTORY search text, matched against alert titles.</summary>
    public string HistorySearch
    {
        get => historySearch;
        // Null is stored as empty so Trim in HistoryQuery always has a string.
        set => historySearch = value ?? string.Empty;
    }

    /// <summary>Zero-based HISTORY page index.</summary>
    public int PageIndex
    {
        get => historyPage;
        set
        {
            // The index is clamped to the known pages; with no total the only page is 0.
            var next = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
            if (next == historyPage)
            {
                return;
            }

            historyPage = next;
            _ = LoadHistoryAsync();
        }
    }

    /// <summary>HISTORY page count.</summary>
    public int PageCount => Math.Max(1, (historyTotal + PageSize - 1) / PageSize);

    /// <summary>Total matching Alert History rows.</summary>
    public int TotalRows => historyTotal;

    /// <inheritdoc cref="IPageLifecycle.OnShown" />
    public void OnShown(bool firstTime)
    {
        // Later showings refresh without losing the page's place.
        if (firstTime)
        {
            return;
        }

        _ = KeptPageRefresh.RunAsync(() => ReloadAsync());
    }

    /// <inheritdoc cref="IPageLifecycle.OnHidden" />
    public void OnHidden()
    {
        // Hiding the page cancels both reads; their generation checks stop any stale results from
        // being applied.
        inFlight?.Cancel();
        historyInFlight?.Cancel();
    }

    /// <summary>
    /// Reads the alerts.
    /// </summary>
    public Task LoadAsync(CancellationToken cancellationToken = default) =>
        ReadAsync(again: false, cancellationToken);

    /// <summary>
    /// Reads the alerts again, and the HISTORY page too once it has been read.
    /// </summary>
    public async Task ReloadAsync(CancellationToken cancellationToken = default)
    {
        await ReadAsync(again: true, cancellationToken);

        // HISTORY is reloaded only when it was read before, so the OPEN tab never starts a history
        // query on its own.
        if (historyLoaded)
        {
            await LoadHistoryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Opens the report the card points to.
    /// </summary>
    /// <returns>
    /// True when the report opened.
    /// </returns>
    public bool Open(AlertCardViewModel card)
    {
        ArgumentNullException.ThrowIfNull(card);

        return card.CanOpen && openAlert(card.Intent);
    }

    /// <summary>
    /// Runs the card's fix: opens its report, backs up now, or goes to the page the fix points to
    /// (or its fallback page).
    /// </summary>
    public async Task FixAsync(AlertCardViewModel card, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(card);

        var fix = AlertFixes.For(card.AlertId);
        if (fix is null)
        {
            return;
        }

        switch (fix.Kind)
        {
            case AlertFixKind.OpenAlert:
                // The copy forces ShowsOpen on, so the fix can open the report even when the card
                // hides its own Open button; Open still needs the intent to allow it.
                _ = Open(card with { ShowsOpen = true });
                break;
            case AlertFixKind.BackUpNow:
                await BackUpAsync(cancellationToken);
                break;
            default:
                // Every other fix kind navigates: first to its destination, else to its fallback,
                // else nothing happens.
                _ = Go(fix);
                break;
        }
    }

    /// <summary>Mark the alert seen; pinned alerts cannot be.</summary>
    public async Task MarkSeenAsync(AlertCardViewModel card, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(card);
        // Pinned alerts stay until fixed, so acknowledging them is ignored here as well as hidden
        // in the view.
        if (card.IsPinned)
        {
            return;
        }

        await RecordAsync(
            card.AlertId, card.SubjectUid, card.Occurrence, card.Count,
            DashboardStringKeys.AlertAcknowledgedOnce, cancellationToken);
    }

    /// <summary>
    /// Records an acknowledgement of one alert occurrence (a count of zero shows it again), says so, and
    /// re-reads the alerts; a refusal is said instead and nothing changes.
    /// </summary>
    private async Task RecordAsync(string alertId, Guid subjectUid, DateOnly occurrence, int count,
        ResourceKey doneKey, CancellationToken cancellationToken)
    {
        var who = services.Actor();
        var request = new AcknowledgeAlertRequest(alertId, subjectUid, occurrence, count);
        var outcome = await Task.Run(() => services.Acknowledge.InvokeAsync(who, request, cancellationToken), cancellationToken)
            .ConfigureAwait(true);
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            services.Notifier.Warning(Localiser.Text(outcome.Verdict == GuardVerdict.LicenceLocked
                ? AccessStringKeys.LockedBackOffice
                : DashboardStringKeys.AlertAcknowledgeRefused));
            return;
        }
        services.Notifier.Info(Localiser.Text(doneKey));
        await ReloadAsync(cancellationToken).ConfigureAwait(true);
        // The count on the status strip and the menu follows what was just seen or shown again.
        alertsChanged();
    }

    /// <summary>
    /// The names of the people who acknowledged the rows of a history page, read once per page; a refused
    /// read or an unknown person gives no name.
    /// </summary>
    private static Dictionary<Guid, string> NamesBehind(GuardedOutcome<AlertHistoryPage> outcome, IUserStore users)
    {
        var names = new Dictionary<Guid, string>();
        if (outcome.Verdict != GuardVerdict.Executed) return names;
        foreach (var uid in outcome.Result.Rows.Select(row => row.SeenBy).OfType<Guid>().Distinct())
        {
            if (users.Find(uid) is { } user) names[uid] = StaffRoleWording.PersonName(user);
        }
        return names;
    }

    /// <summary>Shows a seen alert again.</summary>
    public async Task ShowAgainAsync(AlertSeenRowViewModel row, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(row);

        // A zero count is recorded for showing an alert again, as opposed to the card's count used
        // when marking it seen.
        await RecordAsync(
            row.AlertId, row.SubjectUid, row.Occurrence, 0,
            AlertCentreStringKeys.SeenShownAgain, cancellationToken);
    }

    /// <summary>Check Again on a card — re-evaluate so the still/fixed toast is true.</summary>
    /// <remarks>
    /// When the card's alert is still there for the same subject, the time of this check is remembered
    /// for it and the person is warned; otherwise they are told it is fixed.
    /// </remarks>
    public async Task CheckAgainAsync(AlertCardViewModel? card = null, CancellationToken cancellationToken = default)
    {
        // The toast only follows a read that completed; a cancelled, failed or refused read says
        // neither "still true" nor "fixed".
        if (await ReadAsync(again: true, cancellationToken))
        {
            if (!failed && !refused && card is not null)
            {
                var checkedCard = card;
                // An alert counts as still there only when both the definition id and the subject
                // match, so the same alert for another subject reads as fixed.
                if (evaluation.Rows.Any(alert => string.Equals(alert.Definition.Id, checkedCard.AlertId, StringComparison.Ordinal)
                    && alert.SubjectUid == checkedCard.SubjectUid))
                {
                    // The check time is kept per alert id, not per subject, so a later check of
                    // another subject under the same id overwrites it.
                    checkedAgain[checkedCard.AlertId] = services.Now();
                    Render();
                    services.Notifier.Warning(Localiser.Text(DashboardStringKeys.AlertStillTrue));
                }
                else
                {
                    services.Notifier.Info(Localiser.Text(DashboardStringKeys.AlertFixed));
                }
            }
        }

        // Runs on every path, including a read that did not complete, so listeners outside this
        // page refresh in any case.
        alertsChanged();
    }

    /// <summary>
    /// A summary tile's click: shows only that severity's cards, or every card again when that severity is
    /// already the filter. An unknown tile key does nothing.
    /// </summary>
    public void ToggleSeverity(string key)
    {
        DomainAlertSeverity? chosen = key switch
        {
            KeySerious => DomainAlertSeverity.Critical,
            KeyWarning => DomainAlertSeverity.Warning,
            KeyInformation => DomainAlertSeverity.Information,
            _ => null,
        };
        if (chosen is null) return;
        severityFilter = severityFilter == chosen ? null : chosen;
        Render();
    }

    /// <summary>
    /// An action-required card's "hide from strip" tick: keeps the choice for that alert, says so, and reads
    /// the alerts again; a choice that could not be kept is said as such and the card stays as it was.
    /// </summary>
    public async Task SetStripHiddenAsync(AlertCardViewModel card, bool hidden)
    {
        ArgumentNullException.ThrowIfNull(card);
        bool saved;
        try
        {
            saved = await Task.Run(() => services.SetStripHidden(card.AlertId, hidden)).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            saved = false;
        }
        if (!saved)
        {
            services.Notifier.Warning(Localiser.Text(AlertCentreStringKeys.StripSaveFailed));
            Render();
            return;
        }
        services.Notifier.Info(Localiser.Text(hidden ? AlertCentreStringKeys.StripHiddenToast : AlertCentreStringKeys.StripShownToast));
        await ReloadAsync().ConfigureAwait(true);
        alertsChanged();
    }

    /// <summary>
    /// Clears the severity filter the person set by clicking a tile.
    /// </summary>
    public void ClearSeverityFilter()
    {
        severityFilter = null;
        Render();
    }

    /// <summary>Applies the HISTORY search text; resets to the first page.</summary>
    public Task ApplyHistorySearchAsync(CancellationToken cancellationToken = default)
    {
        historyPage = 0;
        return LoadHistoryAsync(cancellationToken);
    }

    /// <summary>
    /// Oldest (or newest) first for HISTORY; each choice restarts at page one.
    /// </summary>
    public Task SortHistoryAsync(bool oldestFirst, CancellationToken cancellationToken = default)
    {
        historyOldestFirst = oldestFirst;
        historyPage = 0;
        return LoadHistoryAsync(cancellationToken);
    }

    /// <summary>Retry a failed HISTORY read without changing filters.</summary>
    public Task RetryHistoryAsync(CancellationToken cancellationToken = default) =>
        LoadHistoryAsync(cancellationToken);

    /// <inheritdoc cref="LocalisedViewModel.Resolve" />
    protected override void Resolve()
    {
        FindKey = PageKeys.Label(SalesCommand.PageFind);
        Words = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["title"] = Localiser.Text(AlertCentreStringKeys.Title),
            ["check_all"] = Localiser.Text(AlertCentreStringKeys.CheckAll),
            ["tabs_name"] = Localiser.Text(AlertCentreStringKeys.TabsName),
            ["open_note"] = Localiser.Text(AlertCentreStringKeys.OpenNote),
            ["section_serious"] = Localiser.Text(AlertCentreStringKeys.SectionSerious),
            ["section_warning"] = Localiser.Text(DashboardStringKeys.SeverityOf(DomainAlertSeverity.Warning)),
            ["section_information"] = Localiser.Text(DashboardStringKeys.SeverityOf(DomainAlertSeverity.Information)),
            ["stays_until_fixed"] = Localiser.Text(DashboardStringKeys.AlertStaysUntilFixed),
            ["loading"] = Localiser.Text(AlertCentreStringKeys.Loading),
            ["failed"] = Localiser.Text(AlertCentreStringKeys.Failed),
            ["retry"] = Localiser.Text(AlertCentreStringKeys.Retry),
            ["nothing_for_you"] = Localiser.Text(AlertCentreStringKeys.NothingForYou),
            ["clear_heading"] = Localiser.Text(AlertCentreStringKeys.ClearHeading),
            ["clear_text"] = Localiser.Text(AlertCentreStringKeys.ClearText),
            ["clear_watching"] = Localiser.Text(AlertCentreStringKeys.ClearWatching),
            ["filter_empty"] = Localiser.Text(AlertCentreStringKeys.FilterEmpty),
            ["filter_clear"] = Localiser.Text(AlertCentreStringKeys.FilterClear),
            ["mark_seen"] = Localiser.Text(DashboardStringKeys.AlertAcknowledge),
            ["check_again"] = Localiser.Text(DashboardStringKeys.AlertCheckAgain),
            ["hide_from_strip"] = Localiser.Text(AlertCentreStringKeys.CardHideFromStrip),
            ["seen_note"] = Localiser.Text(AlertCentreStringKeys.SeenNote),
            ["seen_column_alert"] = Localiser.Text(AlertCentreStringKeys.SeenColumnAlert),
            ["seen_column_seen"] = Localiser.Text(AlertCentreStringKeys.SeenColumnSeen),
            ["seen_column_returns"] = Localiser.Text(AlertCentreStringKeys.SeenColumnReturns),
            ["seen_show_again"] = Localiser.Text(AlertCentreStringKeys.SeenShowAgain),
            ["seen_empty_heading"] = Localiser.Text(AlertCentreStringKeys.SeenEmptyHeading),
            ["seen_empty_text"] = Localiser.Text(AlertCentreStringKeys.SeenEmptyText),
            ["seen_footnote"] = Localiser.Text(AlertCentreStringKeys.SeenFootnote),
            ["history_search"] = Localiser.Text(AlertCentreStringKeys.HistorySearch),
            ["history_search_name"] = Localiser.Text(AlertCentreStringKeys.HistorySearchName),
            ["history_search_clear"] = Localiser.Text(AlertCentreStringKeys.HistorySearchClear),
            ["history_period_name"] = Localiser.Text(AlertCentreStringKeys.HistoryPeriodName),
            ["history_kind_name"] = Localiser.Text(AlertCentreStringKeys.HistoryKindName),
            ["history_column_when"] = Localiser.Text(AlertCentreStringKeys.HistoryColumnWhen),
            ["history_column_alert"] = Localiser.Text(AlertCentreStringKeys.HistoryColumnAlert),
            ["history_column_how_many"] = Localiser.Text(AlertCentreStringKeys.HistoryColumnHowMany),
            ["history_column_seen_by"] = Localiser.Text(AlertCentreStringKeys.HistoryColumnSeenBy),
            ["history_column_ended"] = Localiser.Text(AlertCentreStringKeys.HistoryColumnEnded),
            ["history_footnote"] = Localiser.Text(AlertCentreStringKeys.HistoryFootnote),
            ["history_failed"] = Localiser.Text(AlertCentreStringKeys.HistoryFailed),
        };

        TableChrome = TableChromeText.From(Localiser, Formatter);
        HistoryEmptyText = Localiser.Text(AlertCentreStringKeys.HistoryEmpty);

        var kinds = new[]
        {
            new ChipOption(KeyAll, Localiser.Text(AlertCentreStringKeys.HistoryKindAll), string.Empty, StatTone.Neutral),
            new ChipOption(KeySeen, Localiser.Text(AlertCentreStringKeys.HistoryKindSeen), string.Empty, StatTone.Neutral),
            new ChipOption(KeyFixed, Localiser.Text(AlertCentreStringKeys.HistoryKindFixed), string.Empty, StatTone.Neutral),
        };

        // The kind chips are only rebuilt when the language changed them, which keeps the selected
        // chip bound.
        if (!HistoryKinds.SequenceEqual(kinds))
        {
            HistoryKinds.Clear();
            foreach (var kind in kinds)
            {
                HistoryKinds.Add(kind);
            }
        }

        Render();
        RenderHistory();
    }

    /// <summary>
    /// Evaluates every alert family for the signed-in person. True when the evaluation completed.
    /// </summary>
    async Task<bool> ReadAsync(bool again, CancellationToken cancellationToken)
    {
        // Each read takes a new generation number; only the latest read may clear the loading
        // state and re-render, so an older read that finishes late cannot overwrite a newer one.
        var mine = ++generation;
        // Cancels the read still running, so at most one evaluation is in flight; the caller's
        // token is linked so either side can stop this one.
        inFlight?.Cancel();
        inFlight?.Dispose();
        var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        inFlight = source;
        var token = source.Token;

        // Without a family the person may see, the actor is never asked and nothing is evaluated;
        // Render then sets hasFamily so NothingForYou shows.
        var who = HasAnyFamily() ? services.Actor() : null;
        if (who is null)
        {
            loading = false;
            Render();
            return false;
        }

        // A second read keeps what is on screen rather than flashing the reading state.
        if (!again || !evaluated)
        {
            loading = true;
            failed = false;
            Render();
        }

        var completed = false;
        try
        {
            var day = services.Today();
            var evaluator = services.Alerts;
            // The evaluation runs on the thread pool to keep the UI thread free; the token is
            // checked again afterwards because a cancelled read must not touch state a newer read
            // owns.
            var outcome = await Task.Run(() => evaluator.InvokeAsync(who, day, token), token);
            if (token.IsCancellationRequested)
            {
                return false;
            }

            // A refused verdict is kept apart from a failure: the evaluation is replaced by an
            // empty one for the same day, and NothingForYou shows instead of the failure state.
            refused = outcome.Verdict != GuardVerdict.Executed;
            evaluation = refused ? new AlertEvaluation(day, Array.Empty<ActiveAlert>()) : outcome.Result;
            evaluated = true;
            failed = false;
            checkedAt = services.Now();
            completed = true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception)
        {
            failed = true;
        }
        finally
        {
            // Only the latest generation ends the loading state, so a superseded read cannot hide
            // the spinner of the read that replaced it.
            if (mine == generation)
            {
                loading = false;
                Render();
            }
        }

        return completed;
    }

    async Task BackUpAsync(CancellationToken cancellationToken)
    {
        // A second press while a backup runs does nothing; with no backup action there is nothing
        // to run.
        if (backUpNow is null || backingUp)
        {
            return;
        }

        // Renders before awaiting so the card's fix label switches to the backing-up text straight
        // away.
        backingUp = true;
        Render();

        bool done;
        try
        {
            done = await backUpNow(cancellationToken);
        }
        catch (Exception)
        {
            done = false;
        }
        finally
        {
            backingUp = false;
        }

        if (done)
        {
            services.Notifier.Info(Localiser.Text(AlertCentreStringKeys.BackupDone));
        }
        else
        {
            services.Notifier.Danger(Localiser.Text(AlertCentreStringKeys.BackupFailed));
        }

        Render();
        // The alerts are read again after a backup, whether it succeeded or not, so a backup alert
        // that cleared drops off.
        await ReadAsync(again: true, cancellationToken);
        alertsChanged();
    }

    bool Go(AlertFix fix)
    {
        if (canNavigate(fix.Destination))
        {
            return navigate(fix.Destination);
        }

        if (fix.Fallback is { } fallback && canNavigate(fallback))
        {
            return navigate(fallback);
        }

        return false;
    }

    void ChooseTab(AlertCentreTab next)
    {
        if (tab == next)
        {
            return;
        }

        tab = next;
        // HISTORY is read on its first visit only, and only when the person may see something.
        if (tab == AlertCentreTab.History && !historyLoaded && !historyLoading && ShowsBody)
        {
            _ = LoadHistoryAsync();
        }

        Announce();
    }

    bool HasAnyFamily() =>
        AlertCatalog.All.Any(definition => definition.IsInBuild && services.Permissions.Has(definition.Permission));

    void Render()
    {
        hasFamily = HasAnyFamily();

        var shown = evaluation.Shown;
        // SEEN holds the rows that are hidden but not pinned, newest acknowledgement first; a row
        // with no acknowledgement time sorts last.
        var seen = evaluation.Rows
            .Where(alert => !alert.Show && !alert.IsPinned)
            .OrderByDescending(alert => alert.AcknowledgedAtUtc)
            .ToList();
        var serious = shown.Count(alert => alert.Definition.Severity == DomainAlertSeverity.Critical);
        var warning = shown.Count(alert => alert.Definition.Severity == DomainAlertSeverity.Warning);
        // Everything that is neither critical nor warning counts as information, matching the
        // default branch of the card switch below.
        var information = shown.Count - serious - warning;
        var mayMark = services.Permissions.Has(Permissions.AlertAcknowledge);
        var today = services.Today();
        var now = services.Now();

        var seriousCards = new List<AlertCardViewModel>();
        var warningCards = new List<AlertCardViewModel>();
        var informationCards = new List<AlertCardViewModel>();
        foreach (var alert in shown)
        {
            // The severity filter trims only the cards; the tile and tab counts above are taken
            // from every shown alert, so the tiles keep their totals while filtered.
            if (severityFilter is { } filter && alert.Definition.Severity != filter)
            {
                continue;
            }

            var card = CardFor(alert, mayMark, today, now);
            switch (alert.Definition.Severity)
            {
                case DomainAlertSeverity.Critical:
                    seriousCards.Add(card);
                    break;
                case DomainAlertSeverity.Warning:
                    warningCards.Add(card);
                    break;
                default:
                    informationCards.Add(card);
                    break;
            }
        }

        // Replace is used rather than rebuilding the collections so that the page keeps its place
        // when the cards refresh.
        KeptPageRefresh.Replace(SeriousCards, seriousCards);
        KeptPageRefresh.Replace(WarningCards, warningCards);
        KeptPageRefresh.Replace(InformationCards, informationCards);
        KeptPageRefresh.Replace(SeenRows, [.. seen.Select(alert => SeenRowFor(alert, mayMark))]);

        Tiles =
        [
            TileFor(KeySerious, DomainAlertSeverity.Critical, serious, AlertCentreStringKeys.TileSeriousNote),
            TileFor(KeyWarning, DomainAlertSeverity.Warning, warning, AlertCentreStringKeys.TileWarningNote),
            TileFor(KeyInformation, DomainAlertSeverity.Information, information, AlertCentreStringKeys.TileInformationNote),
        ];

        RenderTabs(shown.Count, seen.Count, serious);

        CheckedText = checkedAt is { } at
            ? Localiser.Text(AlertCentreStringKeys.Checked, One("time", Formatter.TimeOf(at)))
            : Localiser.Text(AlertCentreStringKeys.NotChecked);
        ClearCheckedText = checkedAt is { } last
            ? Localiser.Text(AlertCentreStringKeys.ClearLastChecked, One("time", Formatter.TimeOf(last)))
            : string.Empty;

        // The notification with an empty name refreshes every computed property at once, such as
        // IsAllClear and HasSerious.
        Announce();
    }

    /// <summary>The fix button's label, and whether it takes the place of Open; empty when there is none.</summary>
    (string Label, bool ReplacesOpen) FixOf(AlertFix? fix, ReportIntent intent)
    {
        if (fix is null)
        {
            return (string.Empty, false);
        }

        switch (fix.Kind)
        {
            case AlertFixKind.OpenAlert:
                return intent.CanOpen
                    ? (Localiser.Text(fix.Label), fix.ReplacesOpen)
                    : (string.Empty, false);
            case AlertFixKind.BackUpNow:
                return backUpNow is null
                    ? (string.Empty, false)
                    : (Localiser.Text(backingUp ? AlertCentreStringKeys.CardBackingUp : fix.Label), fix.ReplacesOpen);
        }

        if (canNavigate(fix.Destination))
        {
            return (Localiser.Text(fix.Label), fix.ReplacesOpen);
        }

        if (fix.Fallback is { } fallback && fix.FallbackLabel is { } fallbackLabel && canNavigate(fallback))
        {
            return (Localiser.Text(fallbackLabel), false);
        }

        return (string.Empty, false);
    }

    /// <summary>How many of an alert's items a card lists before saying how many more there are.</summary>
    const int CardItemLimit = 5;

    /// <summary>
    /// One open alert as its card: what it is and how serious, its count and message, the first of its items,
    /// where Open goes, the fix it offers, and the mark-seen, check-again and hide-from-strip actions.
    /// </summary>
    AlertCardViewModel CardFor(ActiveAlert alert, bool mayMark, DateOnly today, DateTimeOffset now)
    {
        var definition = alert.Definition;
        var title = Localiser.Text(AlertCentreStringKeys.TitleOf(definition));
        var allItems = alert.Items ?? Array.Empty<AlertItem>();
        var lines = AlertItemLines.Compose(definition, allItems.Take(CardItemLimit).ToList(), Localiser, Formatter, today, now);
        // The items cut from the card are named by count, against the alert's own count when that is larger.
        var more = Math.Max(alert.Count, allItems.Count) - lines.Count;
        var intent = IntentTo(definition.Target, ReportFilter.Unfiltered(new ReportRange(today, today)));
        var (fixLabel, replacesOpen) = FixOf(AlertFixes.For(definition.Id), intent);
        var checkedAt = checkedAgain.TryGetValue(definition.Id, out var at) ? at : (DateTimeOffset?)null;

        return new AlertCardViewModel(
            definition.Id,
            alert.SubjectUid,
            alert.Occurrence,
            definition.Severity,
            alert.Count,
            GlyphOf(definition.Severity),
            Localiser.Text(DashboardStringKeys.SeverityOf(definition.Severity)),
            title,
            CountPhrase(definition, alert.Count),
            Localiser.Text(DashboardStringKeys.MessageOf(definition), Count(alert.Count)),
            ReturnedNoteOf(alert),
            lines,
            more > 0 && lines.Count > 0 ? Localiser.Plural(AlertCentreStringKeys.ItemsMore, more, Count(more)) : string.Empty,
            Localiser.Text(AlertCentreStringKeys.CardItemsName, One("title", title)),
            Localiser.Text(DashboardStringKeys.OpenOf(definition)),
            intent,
            intent.CanOpen && !replacesOpen,
            fixLabel,
            !backingUp,
            mayMark && !alert.IsPinned,
            Localiser.Text(AlertCentreStringKeys.CardMarkSeenName, One("title", title)),
            Localiser.Text(AlertCentreStringKeys.CardCheckAgainName, One("title", title)),
            checkedAt is { } when ? Localiser.Text(AlertCentreStringKeys.CardCheckedAgain, One("at", Formatter.TimeOf(when))) : string.Empty,
            alert.HiddenFromStrip,
            Localiser.Text(AlertCentreStringKeys.CardHideFromStripName, One("title", title)));
    }

    string ReturnedNoteOf(ActiveAlert alert)
    {
        // The got-worse note needs a worsening, an earlier seen count and an acknowledgement time;
        // otherwise it is empty.
        if (!alert.GotWorse || alert.SeenCount <= 0 || alert.AcknowledgedAtUtc is not { } at)
        {
            return string.Empty;
        }

        return Localiser.Text(DashboardStringKeys.AlertGotWorse, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["at"] = Formatter.TimeOf(at),
            [KeySeen] = Formatter.Count(alert.SeenCount),
        });
    }

    AlertSeenRowViewModel SeenRowFor(ActiveAlert alert, bool mayMark)
    {
        var definition = alert.Definition;
        var title = Localiser.Text(AlertCentreStringKeys.TitleOf(definition));
        var what = CountPhrase(definition, alert.Count);
        var firstName = alert.Items is { Count: > 0 } items && !string.IsNullOrWhiteSpace(items[0].Name)
            ? items[0].Name
            : null;

        var summary = what;
        if (firstName is not null)
        {
            // Example: with three items the summary names the first and adds "2 more"; with one
            // item it names it alone.
            var names = alert.Count > 1
                ? Localiser.Text(AlertCentreStringKeys.SeenNamesMore, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["name"] = firstName,
                    ["more"] = Formatter.Count(alert.Count - 1),
                })
                : firstName;
            summary = Localiser.Text(AlertCentreStringKeys.SeenSummaryNamed, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["what"] = what,
                ["names"] = names,
            });
        }

        return new AlertSeenRowViewModel(
            definition.Id,
            alert.SubjectUid,
            alert.Occurrence,
            GlyphOf(definition.Severity),
            Localiser.Text(DashboardStringKeys.SeverityOf(definition.Severity)),
            definition.Severity == DomainAlertSeverity.Warning,
            definition.Severity == DomainAlertSeverity.Information,
            title,
            summary,
            alert.AcknowledgedAtUtc is { } seenAt ? Formatter.DateAndTime(seenAt) : string.Empty,
            Localiser.Plural(AlertCentreStringKeys.SeenWhenThereWere, alert.SeenCount, Count(alert.SeenCount)),
            Localiser.Text(AlertCentreStringKeys.SeenReturns),
            Localiser.Text(AlertCentreStringKeys.SeenMoreThan, One("what", CountPhrase(definition, alert.SeenCount))),
            Localiser.Text(AlertCentreStringKeys.SeenShowAgainName, One("title", title)),
            mayMark);
    }

    SummaryTileItem TileFor(string key, DomainAlertSeverity severity, int count, ResourceKey note)
    {
        var tone = count == 0
            ? StatTone.Muted
            : severity switch
            {
                DomainAlertSeverity.Critical => StatTone.Danger,
                DomainAlertSeverity.Warning => StatTone.Warn,
                _ => StatTone.Neutral,
            };

        return new SummaryTileItem(
            key,
            GlyphOf(severity) + " " + Localiser.Text(DashboardStringKeys.SeverityOf(severity)),
            Formatter.Count(count),
            count == 0 ? Localiser.Text(AlertCentreStringKeys.TileNone) : Localiser.Text(note),
            tone,
            null,
            true,
            count > 0 || severityFilter == severity);
    }

    void RenderTabs(int open, int seen, int serious)
    {
        // The OPEN tab is red when any serious alert shows, amber for other shown alerts, and
        // neutral when none show.
        var openTone = serious > 0 ? StatTone.Danger : open > 0 ? StatTone.Warn : StatTone.Neutral;
        var tabs = new[]
        {
            new ChipOption(KeyOpen, Localiser.Text(AlertCentreStringKeys.TabOpen), evaluated ? Formatter.Count(open) : string.Empty, openTone),
            new ChipOption(KeySeen, Localiser.Text(AlertCentreStringKeys.TabSeen), evaluated ? Formatter.Count(seen) : string.Empty, StatTone.Neutral),
            new ChipOption(KeyHistory, Localiser.Text(AlertCentreStringKeys.TabHistory), string.Empty, StatTone.Neutral),
        };

        // The chips are swapped only when they differ, to avoid resetting the selected tab binding
        // on every render.
        if (Tabs.SequenceEqual(tabs))
        {
            return;
        }

        Tabs.Clear();
        foreach (var chip in tabs)
        {
            Tabs.Add(chip);
        }
    }

    async Task LoadHistoryAsync(CancellationToken cancellationToken = default)
    {
        // Same generation scheme as the alert read: only the newest HISTORY read ends the loading
        // state and renders.
        var mine = ++historyGeneration;
        historyInFlight?.Cancel();
        historyInFlight?.Dispose();
        var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        historyInFlight = source;
        var token = source.Token;

        // With no signed-in person the read stops and clears historyLoading, so the previous
        // table stays as it was.
        var who = services.Actor();
        if (who is null)
        {
            historyLoading = false;
            Announce();
            return;
        }

        historyLoading = true;
        historyFailed = false;
        Announce();
        // A null query means the search matched no alert title; the read is skipped and an empty
        // page with total zero is shown.
        var query = HistoryQuery();

        try
        {
            var page = new AlertHistoryPage(Array.Empty<AlertHistoryRow>(), 0);
            var names = new Dictionary<Guid, string>();

            // A search that matches no alert title reads nothing.
            if (query is { } asked)
            {
                var operation = services.History;
                var users = services.Users;
                // The user names behind the rows are looked up on the same background task as the
                // page, so rendering needs no further reads.
                var (outcome, found) = await Task.Run(async () =>
                {
                    var result = await operation.InvokeAsync(who, asked, token);
                    return (result, NamesBehind(result, users));
                }, token);

                if (outcome.Verdict != GuardVerdict.Executed)
                {
                    // A refused history read is thrown so it ends up in the failure state below,
                    // unlike the alert read, which shows NothingForYou.
                    throw new InvalidOperationException("The history was refused.");
                }

                page = outcome.Result;
                names = found;
            }

            if (token.IsCancellationRequested)
            {
                return;
            }

            // A page without rows is treated as empty rather than null, so RenderHistory can
            // always iterate.
            historyRows = page.Rows ?? Array.Empty<AlertHistoryRow>();
            historyTotal = page.Total;
            historyNames.Clear();
            foreach (var (uid, name) in names)
            {
                historyNames[uid] = name;
            }

            historyLoaded = true;
            historyFailed = false;

            // The table shrank under the page being read: step back to the last page that has rows.
            if (historyPage > 0 && historyRows.Count == 0 && historyTotal > 0)
            {
                historyPage = Math.Max(0, PageCount - 1);
                // The follow-up read takes a new generation, so when this finally block runs it no
                // longer matches and leaves the loading state to the new read.
                _ = LoadHistoryAsync(cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
            historyFailed = true;
        }
        finally
        {
            if (mine == historyGeneration)
            {
                historyLoading = false;
                RenderHistory();
            }
        }
    }

    AlertHistoryQuery? HistoryQuery()
    {
        DateTimeOffset? from = null;
        DateTimeOffset? to = null;
        if (!Duration.IsAnyDate)
        {
            var range = Duration.Selection.Range;
            // The picked days become business-day bounds in UTC, with an exclusive upper end;
            // any-date sends no bounds at all.
            var bounds = services.DayBounds(range.From, range.To);
            from = bounds.StartUtc;
            to = bounds.EndUtcExclusive;
        }

        var term = historySearch.Trim();
        IReadOnlyCollection<string>? alertIds = null;
        if (term.Length > 0)
        {
            // The search matches localised titles of the alerts in this build in the current
            // culture, ignoring case, and sends their ids; the store never sees the text itself.
            alertIds =
            [
                .. AlertCatalog.All
                    .Where(definition => definition.IsInBuild
                        && Localiser.Text(AlertCentreStringKeys.TitleOf(definition)).Contains(term, StringComparison.CurrentCultureIgnoreCase))
                    .Select(definition => definition.Id),
            ];

            if (alertIds.Count == 0)
            {
                return null;
            }
        }

        // The all key, and any unknown key, sends no kind, so both kinds are read.
        AlertHistoryKind? kind = historyKind switch
        {
            KeySeen => AlertHistoryKind.Seen,
            KeyFixed => AlertHistoryKind.Fixed,
            _ => null,
        };

        // The offset is page times page size; for example page 2 skips 50 rows and reads the next
        // 25.
        return new AlertHistoryQuery(from, to, alertIds, kind, historyPage * PageSize, PageSize, historyOldestFirst);
    }

    void RenderHistory()
    {
        var rows = new List<AlertHistoryRowViewModel>();
        var nobody = Localiser.Text(AlertCentreStringKeys.HistoryNobody);
        foreach (var row in historyRows)
        {
            // Rows for alerts no longer in the catalog are skipped, so a page can show fewer rows
            // than its size while the caption still counts them.
            if (AlertCatalog.Find(row.AlertId) is not { } definition)
            {
                continue;
            }

            var fixedRow = row.Kind == AlertHistoryKind.Fixed;
            // A row whose acknowledging user is unknown, or never acknowledged, shows the nobody
            // text.
            var seenBy = row.SeenBy is { } uid && historyNames.TryGetValue(uid, out var name) ? name : nobody;
            rows.Add(new AlertHistoryRowViewModel(
                Formatter.DateAndTime(row.At),
                Localiser.Text(AlertCentreStringKeys.TitleOf(definition)),
                GlyphOf(definition.Severity),
                Localiser.Text(DashboardStringKeys.SeverityOf(definition.Severity)),
                CountPhrase(definition, row.Count),
                seenBy,
                Localiser.Text(fixedRow ? AlertCentreStringKeys.HistoryEndedFixed : AlertCentreStringKeys.HistoryEndedSeen),
                fixedRow));
        }

        KeptPageRefresh.Replace(HistoryRowViews, rows);
        HistoryCaption = Localiser.Plural(AlertCentreStringKeys.HistoryCaption, historyTotal, Count(historyTotal));
        Announce();
    }

    ReportIntent IntentTo(ReportTarget target, ReportFilter filter)
    {
        // A default target, an unrouted target or a page the person may not open all give an
        // intent that is not clickable.
        if (target == default)
        {
            return ReportIntent.NotClickable;
        }

        var destination = ReportRoutes.DestinationOf(target);
        if (destination == default)
        {
            return ReportIntent.NotClickable;
        }

        if (!canNavigate(destination))
        {
            return ReportIntent.NotClickable;
        }

        return new ReportIntent(target, filter);
    }

    string CountPhrase(AlertDefinition definition, int count) =>
        Localiser.Plural(AlertCentreStringKeys.CountOf(definition), count, Count(count));

    Dictionary<string, string> Count(int howMany) =>
        new(StringComparer.Ordinal) { ["count"] = Formatter.Count(howMany) };

    static Dictionary<string, string> One(string name, string value) =>
        new(StringComparer.Ordinal) { [name] = value };

    static string TabKey(AlertCentreTab tab) => tab switch
    {
        AlertCentreTab.Seen => KeySeen,
        AlertCentreTab.History => KeyHistory,
        _ => KeyOpen,
    };

    static string GlyphOf(DomainAlertSeverity severity) => severity switch
    {
        DomainAlertSeverity.Critical => AlertGlyphs.Critical,
        DomainAlertSeverity.Warning => AlertGlyphs.Warning,
        _ => AlertGlyphs.Information,
    };

    void Announce() => Notify(string.Empty);

    void OnDurationCommitted(object? sender, DurationSelection selection)
    {
        historyPage = 0;
        _ = LoadHistoryAsync();
    }
}
