namespace TalroVia.Presentation.ViewModels;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;

// What a bespoke report tab is given to build its surface from.
[EditionFeature(Feature.Reports)]
public sealed record ReportTabContext(
    ReportFamily Family,
    ReportHostServices Services,
    ReportFrameText Text);

// The page behind a reports screen: tabs of reports above the pane, the filters and export
// dialogs over it.
//
// A registry tab is shown through a ReportPageViewModel, made the first time the tab is asked
// for and kept from then on. A bespoke tab carries its own content instead: it is created from
// a ReportTabContext and its surface rides CurrentContent. The host keeps which tab is selected.
[EditionFeature(Feature.Reports)]
public sealed partial class ReportFamilyPageViewModel : LocalisedViewModel, IPageLifecycle
{
    private readonly Dictionary<string, ReportTabDefinition> tabsByKey = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ReportPageViewModel> pages = new(StringComparer.Ordinal);
    private readonly Dictionary<string, IReportTabContent> bespoke = new(StringComparer.Ordinal);

    private readonly ReportHostServices services;
    private string? selectedKey;
    private ReportPageViewModel? current;
    private IReportTabContent? currentContent;

    public ReportFamilyPageViewModel(ReportHostServices services, ReportFamilyDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(definition);

        this.services = services;
        Definition = definition;
        Text = new ReportFrameText(services.Localiser);

        var items = new List<ReportTabItem>();
        foreach (var tab in definition.Tabs)
        {
            var label = Label(tab);
            // A tab whose label resolves to null is dropped, and only the first tab with a given
            // key is kept; later duplicates are skipped so keys stay unique in Tabs and tabsByKey.
            if (label is null || tabsByKey.ContainsKey(tab.Key))
            {
                continue;
            }

            tabsByKey[tab.Key] = tab;
            items.Add(new ReportTabItem(tab.Key, label));
        }

        Tabs = items;
    }

    public ReportFamilyDefinition Definition { get; }

    public ReportFrameText Text { get; }

    // Every tab the registry carries, its label resolved once at construction.
    public IReadOnlyList<ReportTabItem> Tabs { get; }

    // False only for a registry whose every tab resolved to no label.
    public bool HasTabs
    {
        get { return Tabs.Count > 0; }
    }

    public int VisibleTabs
    {
        get { return Definition.VisibleTabs; }
    }

    public string NoTabsText
    {
        get { return services.Localiser.Text(ReportsHostStringKeys.NoReports); }
    }

    // Setting it selects that tab. Setting it to the tab already on screen is a no-op.
    public string? SelectedKey
    {
        get { return selectedKey; }
        set
        {
            // Null cannot clear the selection; it is ignored like a repeat of the current key.
            if (value is null || string.Equals(value, selectedKey, StringComparison.Ordinal))
            {
                return;
            }

            Select(value);
        }
    }

    // Null until a registry tab is selected.
    public ReportPageViewModel? Current
    {
        get { return current; }
    }

    // The selected tab's own surface, for a tab that has one.
    public Avalonia.Controls.Control? CurrentContent
    {
        get { return currentContent?.View; }
    }

    public bool HasCurrent
    {
        get { return current is not null; }
    }

    public bool HasContent
    {
        get { return currentContent is not null; }
    }

    // The title over the panel: the report and the period it covers once one is shown, the
    // tab's own words until then.
    public string Heading
    {
        get
        {
            if (current is ReportPageViewModel page)
            {
                return ReportMadeLine.Join(page.Name, page.Period.Name, page.Period.Dates);
            }

            var key = selectedKey;
            if (key is not null)
            {
                // Matches keys with ordinal equality, like the dictionaries.
                var tab = System.Linq.Enumerable.FirstOrDefault(Tabs, item => item.Key == key);
                if (tab is not null)
                {
                    return tab.Label;
                }
            }

            return string.Empty;
        }
    }

    // True while the current page shows its filters or its export dialog.
    public bool IsDialogOpen
    {
        get { return current is { IsFiltersOpen: true } or { IsExportOpen: true }; }
    }

    public bool IsFiltersOpen
    {
        get { return current is { IsFiltersOpen: true }; }
    }

    public bool IsExportOpen
    {
        get { return current is { IsExportOpen: true }; }
    }

    // The export dialog's title while it is open; the panel's title otherwise.
    public string DialogAccessibleName
    {
        // Falls back to the panel title when the export dialog or its title is missing.
        get { return IsExportOpen ? current?.ExportDialog?.Title ?? Text.PanelTitle : Text.PanelTitle; }
    }

    // Run the first tab on first use.
    public Task OpenAsync()
    {
        // Only the very first call selects a tab; after that the selected tab is reopened. A
        // bespoke tab is told it opened only when no registry page is current.
        if (selectedKey is null && Tabs.Count > 0)
        {
            Select(Tabs[0].Key);
        }
        else if (current is null)
        {
            currentContent?.Opened();
        }

        // When Select just ran the first registry tab, that page's OpenAsync runs a second time
        // here.
        return current?.OpenAsync() ?? Task.CompletedTask;
    }

    // Select the tab the intent names without running it, and carry its parameters over.
    public void Take(ReportsIntent? intent)
    {
        var reference = intent?.ReportId;
        if (reference is null)
        {
            return;
        }

        // An intent naming a report this family does not carry is ignored, leaving the selection
        // as it was.
        var definition = ReportId.For(reference).Value;
        if (!tabsByKey.ContainsKey(definition))
        {
            return;
        }

        Select(definition, run: false);
        // Prefill reaches only a registry tab; a bespoke tab leaves current null, so its
        // parameters are dropped.
        current?.Prefill(intent!.Prefill);
    }

    // Show a tab by key: its page the first time it is asked for, and from the next time on.
    public void Select(string key)
    {
        Select(key, run: true);
    }

    public void Close()
    {
        // Cancels work on every page made so far, not only the visible one; the pages themselves
        // are kept.
        foreach (var page in pages.Values)
        {
            page.Cancel();
        }
    }

    // Shown again after a hide. The page that was on screen re-runs its report; every page
    // behind it is marked stale. A tab that has never been asked for stays so.
    public void OnShown(bool firstTime)
    {
        // The first showing is left to OpenAsync, so nothing refreshes twice.
        if (firstTime)
        {
            return;
        }

        foreach (var page in pages.Values)
        {
            if (ReferenceEquals(page, current))
            {
                // The refresh is started without being awaited.
                page.RefreshAsync();
            }
            else
            {
                page.MarkStale();
            }
        }

        // Only a bespoke surface is told it was shown again; a registry page was refreshed above.
        if (current is null)
        {
            currentContent?.Opened();
        }
    }

    public void OnHidden()
    {
        Close();
    }

    protected override void Resolve()
    {
        Text.Refresh();
        foreach (var page in pages.Values)
        {
            page.Refresh();
        }
    }

    // run says whether showing the tab fetches it.
    private void Select(string key, bool run)
    {
        if (!tabsByKey.TryGetValue(key, out var tab))
        {
            return;
        }

        // Unhooks the outgoing page first; otherwise a hidden page's changes would keep raising
        // this page's heading and dialog notifications.
        if (current is not null)
        {
            current.PropertyChanged -= OnPageChanged;
        }

        selectedKey = key;
        // Both are cleared so a key that maps to neither tab kind leaves no stale page or surface
        // on screen.
        current = null;
        currentContent = null;

        if (tab is RegistryReportTab report)
        {
            if (!pages.TryGetValue(key, out var page))
            {
                page = new ReportPageViewModel(
                    services,
                    ReportCatalog.Find(report.Id),
                    report.Options,
                    Text,
                    report.Options.Period ?? Definition.DefaultPeriod);
                pages[key] = page;
            }

            current = page;
            current.PropertyChanged += OnPageChanged;
            if (run)
            {
                // The returned task is not awaited here; OpenAsync awaits the current page's task
                // separately.
                page.OpenAsync();
            }
        }
        else if (tab is BespokeReportTab bespokeTab)
        {
            if (!bespoke.TryGetValue(key, out var content))
            {
                // Bespoke content is created once per key and reused, so its state lives as long
                // as this page.
                content = bespokeTab.Create(new ReportTabContext(Definition.Family, services, Text));
                bespoke[key] = content;
            }

            currentContent = content;
            if (run)
            {
                content.Opened();
            }
        }

        // Every property may have changed with the tab.
        Notify(string.Empty);
    }

    /// <summary>The picker's name for a tab, or null when the tab is not shown here: a registry report that
    /// is not in the catalogue or that the user may not view, a bespoke tab whose permission or edition
    /// feature is missing.</summary>
    private string? Label(ReportTabDefinition tab) => tab switch
    {
        RegistryReportTab report => ReportCatalog.Find(report.Id) is { } definition && services.Permissions.Has(definition.View)
            ? services.Localiser.Text(ResourceKey.For(definition.NameKey))
            : null,
        BespokeReportTab bespokeTab => (bespokeTab.View is not { } view || services.Permissions.Has(view))
            && (bespokeTab.RequiredFeature is not { } feature || EditionFeatures.Has(feature))
            ? services.Localiser.Text(bespokeTab.Label)
            : null,
        _ => null,
    };

    private void OnPageChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means every property changed, so the dialog flags are
        // re-raised for it as well as for the named ones.
        if (e.PropertyName is null or "" or "IsFiltersOpen" or "IsExportOpen" or "ExportDialog")
        {
            Notify(nameof(IsDialogOpen));
            Notify(nameof(IsFiltersOpen));
            Notify(nameof(IsExportOpen));
            Notify(nameof(DialogAccessibleName));
        }

        // Heading is raised on every page change, since the report name and period can change with
        // any property.
        Notify(nameof(Heading));
    }
}
