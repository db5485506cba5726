using System.Collections.ObjectModel;
using TalroVia.Application.Interchange;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Setup;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange;

/// <summary>The product import page: the import wizard, the recent product imports and, with the rights, the
/// import history as a second tab. Leaving on purpose asks first; a step still running keeps the page.</summary>
[EditionFeature(Feature.FullCatalog)]
public sealed class ProductsImportPageViewModel : LocalisedViewModel, IPageLifecycle, IPageKeepGate, IDraftSource
{
    /// <summary>A recent-import row comes from the last this many saved product imports; the import history is the
    /// full record.</summary>
    private const int RecentShown = 5;

    /// <summary>The "New import" tab key.</summary>
    private const string NewKey = "new";

    /// <summary>The "Import history" tab key.</summary>
    private const string HistoryKey = "history";

    private readonly ProductsImportServices services;
    private readonly StepEndingOnLeave stepEnding = new();
    private IDisposable? leaveRegistration;
    private bool recentLoaded;
    private bool recentLoading;

    /// <param name="services">The page's services and seams.</param>
    public ProductsImportPageViewModel(ProductsImportServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        Flow = new ProductImportFlowViewModel(
            services.Flow,
            ProductsImportStringKeys.WizardLeave,
            ProductsImportStringKeys.WizardLeaveName);
        Words = new ImportExportWords(services.Flow.Localiser);
        // A finished import refreshes the rail so the new import appears; the task is not awaited,
        // the event handler returns at once.
        Flow.Imported += (_, _) => _ = LoadRecentAsync();
        Flow.PropertyChanged += (_, e) =>
        {
            // A null or empty property name means every property may have changed, so both
            // landing-dependent flags are re-raised then too.
            if (e.PropertyName is nameof(ProductImportFlowViewModel.IsLanding) or null or "")
            {
                Notify(nameof(ShowsRecent));
                Notify(nameof(ShowsLanding));
            }
        };
        // Seeing the recent imports rests on the audit right, not on the import right that gates
        // the history tab.
        CanSeeRecent = services.Flow.Permissions.Has(Permissions.AuditView);
        RecentRows = new ObservableCollection<RecentImportRow>();
        var history = services.Records;
        // The history tab exists only when a history store is supplied and the principal may
        // import products; otherwise Records stays null and no tabs are offered.
        if (history is not null && services.Flow.Permissions.Has(Permissions.ProductImport))
        {
            Records = new ImportHistoryViewModel(services.Flow.Localiser, services.Flow.Formatter, history)
            {
                ImportIsRunning = () => Flow.IsRunning,
            };
            Records.PropertyChanged += (_, e) =>
            {
                // The history chip carries the total as its second label, so a changed total
                // rebuilds the chips.
                if (e.PropertyName is nameof(ImportHistoryViewModel.TotalText) or null or "")
                {
                    ReconcileTabs();
                }
            };
        }

        // Resolve runs once here so the strings and the tab chips exist before the page is first
        // shown.
        Resolve();
    }

    /// <summary>The surface's search entries: the import, the template and the recent imports.</summary>
    public static IReadOnlyList<SettingSpec> Specs { get; } =
    [
        new(
            "import.products",
            ProductsImportStringKeys.SearchImport,
            ProductsImportStringKeys.SearchImportText,
            Permission: DataClasses.ImportPermissionOf(DataClass.Products),
            Feature: Feature.FullCatalog),
        new(
            "import.template",
            ProductsImportStringKeys.SearchTemplate,
            ProductsImportStringKeys.SearchTemplateText,
            Permission: DataClasses.ExportPermissionOf(DataClass.Products),
            Feature: Feature.FullCatalog),
        new(
            "import.recent",
            ProductsImportStringKeys.SearchRecent,
            ProductsImportStringKeys.SearchRecentText,
            Permission: Permissions.AuditView,
            Feature: Feature.FullCatalog),
    ];

    /// <summary>
    ///     The flow: the choices, the running part, and the outcomes of the import this page drives. Reaching back from a step
    ///     keeps everything picked (the flow survives navigation); leaving on purpose asks first and discards it.
    /// </summary>
    public ProductImportFlowViewModel Flow { get; }

    /// <summary>The import-history rows: the shared table of every import across every class; <c>null</c> without the rights.</summary>
    public ImportHistoryViewModel? Records { get; }

    /// <summary>The selected chip, keyed <see cref="NewKey" /> or <see cref="HistoryKey" />.</summary>
    private ChipOption? selectedTab;

    private bool tabsReconciling;

    #region The two tabs (FR-237e)

    /// <summary><c>true</c> exactly when <see cref="Tabs" /> is offered (the history view is present).</summary>
    public bool HasTabs => Records is not null;

    /// <summary>The tab group's accessible label: empty while there are no tabs, otherwise the tab strip's localised label.</summary>
    public string TabsName => Records?.Words["tabs_name"] ?? string.Empty;

    /// <summary>
    ///     The tab in force, two-way: the renderer writes it on every selection change; setting it by hand reconciles (a
    ///     language's re-resolved chip becomes the selected one, by key).
    /// </summary>
    public ChipOption? SelectedTab
    {
        get => selectedTab;
        set
        {
            // A null write and the renderer's echo while the chips are being replaced are ignored,
            // so clearing Tabs never drops the selection.
            if (value is null || tabsReconciling || Equals(value, selectedTab))
            {
                return;
            }

            selectedTab = value;
            Notify(nameof(SelectedTab));
            Notify(nameof(IsNewImportTab));
            Notify(nameof(IsHistoryTab));
            Notify(nameof(ShowsLanding));
            if (IsHistoryTab)
            {
                // Opening the history tab starts its load without awaiting it, keeping the setter
                // synchronous.
                _ = Records?.OpenAsync();
            }
        }
    }

    /// <summary>The new-import pane shows whenever the history tab is not the one in force (including no history).</summary>
    public bool IsNewImportTab => !IsHistoryTab;

    /// <summary>The landing shows while the new-import tab is in force and the flow stands at its landing.</summary>
    public bool ShowsLanding => IsNewImportTab && Flow.IsLanding;

    /// <summary>The history pane shows exactly while the history tab is in force.</summary>
    public bool IsHistoryTab => Records is not null && selectedTab?.Key == HistoryKey;

    /// <summary>Holds both tabs; the plain new import (no history right) has no strip over it.</summary>
    public ObservableCollection<ChipOption> Tabs { get; } = [];

    /// <summary>Renews the tab chips' two labels from the current strings (the cadence of <see cref="Resolve" />).</summary>
    private void ReconcileTabs()
    {
        var history = Records;
        if (history is null)
        {
            return;
        }

        // Clearing and refilling Tabs makes the renderer write SelectedTab; the flag makes the
        // setter ignore those writes.
        tabsReconciling = true;
        try
        {
            ChipOption[] set =
            [
                new(NewKey, services.Flow.Localiser.Text(ImportHistoryStringKeys.TabNew), string.Empty, StatTone.Neutral),
                new(HistoryKey, services.Flow.Localiser.Text(ImportHistoryStringKeys.TabHistory), history.TotalText, StatTone.Neutral),
            ];
            // The chips are replaced only when their keys or labels differ, so an unchanged set
            // keeps the renderer's items and selection.
            if (!Tabs.SequenceEqual(set))
            {
                Tabs.Clear();
                foreach (var option in set)
                {
                    Tabs.Add(option);
                }
            }

            // Re-selects by key from the fresh chips, defaulting to the new-import tab; First
            // cannot fail because both keys are always in the set.
            selectedTab = Tabs.First(option => option.Key == (selectedTab?.Key ?? NewKey));
        }
        finally
        {
            tabsReconciling = false;
        }

        // Raised after the flag is cleared so the renderer's write-back of the same chip passes
        // through the setter as an equal value.
        Notify(nameof(SelectedTab));
        Notify(nameof(TabsName));
    }
    #endregion

    /// <summary>The shared import and export wording.</summary>
    public ImportExportWords Words { get; }
    #region The recent-imports rail (FR-237a d)

    /// <summary>The principal may see the audit, and so the recent imports.</summary>
    public bool CanSeeRecent { get; }

    /// <summary>Shows the section: a right that may see it and the landing only; mid-wizard the rows go with their files.</summary>
    public bool ShowsRecent => CanSeeRecent && Flow.IsLanding;

    /// <summary>The saved product imports, at most <see cref="RecentShown" />, in the chosen order.</summary>
    public ObservableCollection<RecentImportRow> RecentRows { get; }

    /// <summary><c>true</c> exactly while newest-first is in force (the two order radios bind these two properties).</summary>
    public bool RecentNewestFirst => recentNewestFirst;

    /// <summary><c>true</c> exactly while oldest-first is in force.</summary>
    public bool RecentOldestFirst => !recentNewestFirst;

    /// <summary>The order toggle: reverse the shown list in place.</summary>
    public void ToggleRecentOrder()
    {
        recentNewestFirst = !recentNewestFirst;
        ShowRecentRows();
        Notify(nameof(RecentNewestFirst));
        Notify(nameof(RecentOldestFirst));
    }

    /// <summary>
    /// The last read rows, newest first; RecentRows is only ever this list or its reverse.
    /// </summary>
    private IReadOnlyList<RecentImportRow> recentShown = [];
    private bool recentNewestFirst = true;

    /// <summary>Refills <see cref="RecentRows" /> from <see cref="recentShown" /> in the current order.</summary>
    private void ShowRecentRows()
    {
        RecentRows.Clear();
        // Reversing the newest-first list gives oldest first without another reading.
        var rows = recentNewestFirst ? recentShown : recentShown.Reverse();
        foreach (var row in rows)
        {
            RecentRows.Add(row);
        }
    }

    /// <summary>Some rows to show this time.</summary>
    public bool HasRecentRows => RecentRows.Count > 0;

    /// <summary><c>true</c> exactly when the reading came back with nothing (and so is not still running).</summary>
    public bool ShowRecentEmpty => recentLoaded && RecentRows.Count == 0;

    /// <summary><c>true</c> exactly while the reading runs off the UI: the section's loading screen.</summary>
    public bool IsRecentLoading => recentLoading;

    #region Resolution

    /// <inheritdoc />
    protected override void Resolve()
    {
        LandingHeading = services.Flow.Localiser.Text(ProductsImportStringKeys.LandingHeading);
        LandingLine = services.Flow.Localiser.Text(ProductsImportStringKeys.LandingLine);
        RecentHeading = services.Flow.Localiser.Text(ProductsImportStringKeys.RecentHeading);
        RecentEmpty = services.Flow.Localiser.Text(ProductsImportStringKeys.RecentEmpty);
        RecentLoadingText = services.Flow.Localiser.Text(ProductsImportStringKeys.RecentLoading);
        // The flow and the history re-resolve their own strings before the chips read the
        // history's total.
        Flow.Refresh();
        Records?.Refresh();
        ReconcileTabs();
    }
    #endregion

    /// <summary>The landing's heading.</summary>
    public string LandingHeading { get; private set; } = string.Empty;

    /// <summary>The landing's line under the heading.</summary>
    public string LandingLine { get; private set; } = string.Empty;

    /// <summary>The recent-imports section's heading.</summary>
    public string RecentHeading { get; private set; } = string.Empty;

    /// <summary>The recent-imports section's text when there is nothing to show.</summary>
    public string RecentEmpty { get; private set; } = string.Empty;

    /// <summary>The recent-imports section's text while it loads.</summary>
    public string RecentLoadingText { get; private set; } = string.Empty;
    #endregion

    /// <inheritdoc />
    public NavigationDestination Destination => NavigationDestination.ProductsImport;

    /// <inheritdoc />
    public bool IsDirty => Flow.IsDirty;

    /// <inheritdoc />
    public void AskToLeave(Action proceed) => Flow.LeaveQuestion.Ask(proceed);

    /// <inheritdoc />
    public void OnShown(bool firstTime)
    {
        if (leaveRegistration is null)
        {
            // Registers for the leave prompt only once per showing; OnHidden disposes it so a
            // later showing registers again.
            leaveRegistration = services.DraftLeave?.Register(this);
        }

        Records?.Resume();
        // The first showing skips the reading; later showings re-read, since imports may have
        // happened elsewhere meanwhile.
        if (!firstTime)
        {
            _ = LoadRecentAsync();
        }

        if (IsHistoryTab)
        {
            _ = Records?.OpenAsync();
        }
    }

    /// <inheritdoc />
    public void OnHidden()
    {
        leaveRegistration?.Dispose();
        leaveRegistration = null;
        Records?.Release();
        // Hands any step still working to stepEnding, which decides through MayBeShownAgain
        // whether this page can be shown again.
        stepEnding.Hidden(Flow.IsWorking, Flow.EndSteps);
    }

    /// <inheritdoc />
    public bool MayBeShownAgain => stepEnding.MayBeShownAgain;

    #region The recent-imports reading

    /// <summary>Reads the saved product imports off the UI, from the history, and refills the rail.</summary>
    public async Task LoadRecentAsync()
    {
        // Without the right or a signed-in principal the rail is left as it was and no loading
        // state is raised.
        if (!CanSeeRecent || services.Flow.Actor() is not { } who)
        {
            return;
        }

        recentLoading = true;
        Notify(nameof(IsRecentLoading));
        try
        {
            // The history is read on the thread pool; ConfigureAwait(true) brings the continuation
            // back to the UI thread, which the collection updates need.
            var entries = await Task.Run(() => services.History(who)).ConfigureAwait(true);
            recentShown =
            [
                .. entries
                    .Where(each => each.Kind == InterchangeEventKind.Import && each.Class == DataClass.Products)
                    .OrderByDescending(each => each.At)
                    .Take(RecentShown)
                    .Select(entry => new RecentImportRow(
                        services.Flow.Formatter.DateAndTime(entry.At),
                        ImportFlowViewModel.CountsOf(services.Flow.Localiser, services.Flow.Formatter, entry),
                        ImportFlowViewModel.WhoOf(services.Flow.Localiser, services.NameOf(entry.ActorUid)))),
            ];
            ShowRecentRows();
            recentLoaded = true;
        }
        finally
        {
            // Cleared even when the reading throws, so the loading text never stays up;
            // recentLoaded stays false then and the empty text is not shown.
            recentLoading = false;
            Notify(nameof(IsRecentLoading));
        }

        Notify(nameof(HasRecentRows));
        Notify(nameof(ShowRecentEmpty));
    }
    #endregion
}
