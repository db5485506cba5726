/*
 * Holds the text the reports frame draws, filled by asking the injected localiser for one key per
 * property, plus methods that build count- or name-dependent text each time they are called. The
 * constructor stores the localiser before calling Resolve, because Resolve reads it for every key.
 * The properties have private setters, so only Resolve changes them after construction; their
 * values stay fixed until Resolve runs again. The formatting methods are not cached: each call
 * goes to the localiser with its placeholders, so they follow whatever the localiser answers at
 * call time.
 */
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// <para>The strings drawn by the reports frame.</para>
/// </summary>
[EditionFeature(Feature.ReportsDashboard)]
public sealed class ReportFrameText : LocalisedViewModel
{
    /// <summary>
    /// Read by Resolve for every property and by each formatting method on every call.
    /// </summary>
    private readonly ILocaliser localiser;

    public ReportFrameText(ILocaliser localiser)
    {
        // This check has to run before Resolve, which dereferences the field for every key;
        // without it a null localiser would fail inside Resolve instead of at the argument.
        ArgumentNullException.ThrowIfNull(localiser);
        this.localiser = localiser;

        // Called last so the field is already set; until this line the properties hold only their
        // empty initial strings.
        Resolve();
    }

    /// <summary>
    /// The empty-string initialisers keep every property non-null before Resolve first assigns it.
    /// </summary>
    public string TabsName { get; private set; } = string.Empty;

    public string TabsMoreName { get; private set; } = string.Empty;

    public string BarName { get; private set; } = string.Empty;

    public string MoreFilters { get; private set; } = string.Empty;

    public string Export { get; private set; } = string.Empty;

    public string Any { get; private set; } = string.Empty;

    public string AppliedName { get; private set; } = string.Empty;

    public string AppliedLead { get; private set; } = string.Empty;

    public string ClearAll { get; private set; } = string.Empty;

    public string Compare { get; private set; } = string.Empty;

    public string PanelTitle { get; private set; } = string.Empty;

    public string Required { get; private set; } = string.Empty;

    public string PanelApply { get; private set; } = string.Empty;

    public string PanelClear { get; private set; } = string.Empty;

    public string PanelCancel { get; private set; } = string.Empty;

    public string KeyEscape { get; private set; } = string.Empty;

    public string KeyEnter { get; private set; } = string.Empty;

    public string Counting { get; private set; } = string.Empty;

    public string AtLeast { get; private set; } = string.Empty;

    public string AtMost { get; private set; } = string.Empty;

    public string From { get; private set; } = string.Empty;

    public string To { get; private set; } = string.Empty;

    public string Calendar { get; private set; } = string.Empty;

    public string ExportSaveAs { get; private set; } = string.Empty;

    public string ExportPdf { get; private set; } = string.Empty;

    public string ExportExcel { get; private set; } = string.Empty;

    public string ExportCsv { get; private set; } = string.Empty;

    public string ExportColumns { get; private set; } = string.Empty;

    public string ExportColumnsShown { get; private set; } = string.Empty;

    public string ExportColumnsAll { get; private set; } = string.Empty;

    public string ExportColumnsShownHint { get; private set; } = string.Empty;

    public string ExportColumnsAllHint { get; private set; } = string.Empty;

    public string ExportPrintFilters { get; private set; } = string.Empty;

    public string ExportRecorded { get; private set; } = string.Empty;

    public string ExportSave { get; private set; } = string.Empty;

    /// <summary>
    /// The export menu's last buttons; ExportTitle, further down, supplies the menu's title with
    /// the report named.
    /// </summary>
    public string ExportCancel { get; private set; } = string.Empty;

    // The chart overlay.

    public string ChartPeak { get; private set; } = string.Empty;

    /// <summary>
    /// The chart overlay strings are resolved at the very end of Resolve, after the export menu's.
    /// </summary>
    public string ChartQuiet { get; private set; } = string.Empty;

    /// <summary>
    /// The continuation after the most viewed tabs, counting the ones that will not fit.
    /// </summary>
    public string TabsMore(int count)
        => localiser.Plural(ReportsFrameStringKeys.TabsMore, count);

    /// <summary>
    /// The continuation after the named filters, counting the ones that will not fit.
    /// </summary>
    public string MoreFiltersNamed(int count)
        => localiser.Plural(ReportsFrameStringKeys.BarMoreFiltersNamed, count);

    /// <summary>A filter and its value, as one line.</summary>
    public string FilterNamed(string filter, string value)
        => localiser.Text(ReportsFrameStringKeys.BarFilterNamed, Args(("filter", filter), ("value", value)));

    /// <summary>The remove mark's accessible name.</summary>
    public string RemoveName(string chip)
        => localiser.Text(ReportsFrameStringKeys.AppliedRemove, Args(("filter", chip)));

    /// <summary>The panel's lead, naming the report it adjusts.</summary>
    public string PanelSubtitle(string report)
        => localiser.Text(ReportsFrameStringKeys.PanelSubtitle, Args(("report", report)));

    /// <summary>The panel's count line.</summary>
    public string CountLine(string what)
        => localiser.Text(ReportsFrameStringKeys.PanelCountLine, Args(("count", what)));

    /// <summary>The export menu's title, naming the report it writes.</summary>
    public string ExportTitle(string report)
        => localiser.Text(ReportsFrameStringKeys.ExportTitle, Args(("report", report)));

    /// <summary>One point's reading: its label over its figure.</summary>
    public string ChartTip(string label, string value)
        => localiser.Text(ReportsFrameStringKeys.ChartTip, Args(("label", label), ("value", value)));

    /// <inheritdoc />
    protected override void Resolve()
    {
        // Each property takes exactly one key, and property and key names do not always match
        // (MoreFilters reads BarMoreFilters, ClearAll reads AppliedClearAll), so match by key when
        // adding or moving one.
        TabsName = localiser.Text(ReportsFrameStringKeys.TabsName);
        TabsMoreName = localiser.Text(ReportsFrameStringKeys.TabsMoreName);
        BarName = localiser.Text(ReportsFrameStringKeys.BarName);
        MoreFilters = localiser.Text(ReportsFrameStringKeys.BarMoreFilters);
        Export = localiser.Text(ReportsFrameStringKeys.BarExport);
        Any = localiser.Text(ReportsFrameStringKeys.BarAny);
        // AppliedName, AppliedLead, ClearAll and Compare all come from the Applied group of keys.
        AppliedName = localiser.Text(ReportsFrameStringKeys.AppliedName);
        AppliedLead = localiser.Text(ReportsFrameStringKeys.AppliedLead);
        ClearAll = localiser.Text(ReportsFrameStringKeys.AppliedClearAll);
        Compare = localiser.Text(ReportsFrameStringKeys.AppliedCompare);
        // PanelTitle opens the panel's keys; Required, just below, breaks the run by reading
        // CommonStringKeys instead.
        PanelTitle = localiser.Text(ReportsFrameStringKeys.PanelTitle);
        // The shared wording, not restated here.
        Required = localiser.Text(CommonStringKeys.Required);
        PanelApply = localiser.Text(ReportsFrameStringKeys.PanelApply);
        PanelClear = localiser.Text(ReportsFrameStringKeys.PanelClear);
        PanelCancel = localiser.Text(ReportsFrameStringKeys.PanelCancel);
        // The key-hint labels for Escape and Enter are kept with the panel's keys.
        KeyEscape = localiser.Text(ReportsFrameStringKeys.KeyEscape);
        KeyEnter = localiser.Text(ReportsFrameStringKeys.KeyEnter);
        // Counting, AtLeast and AtMost come from the panel's keys even though their names carry no
        // Panel prefix.
        Counting = localiser.Text(ReportsFrameStringKeys.PanelCounting);
        AtLeast = localiser.Text(ReportsFrameStringKeys.PanelAtLeast);
        AtMost = localiser.Text(ReportsFrameStringKeys.PanelAtMost);
        From = localiser.Text(ReportsFrameStringKeys.PanelFrom);
        To = localiser.Text(ReportsFrameStringKeys.PanelTo);
        Calendar = localiser.Text(ReportsFrameStringKeys.PanelCalendar);
        // From here to ExportCancel each property reads the Export key of the same suffix.
        ExportSaveAs = localiser.Text(ReportsFrameStringKeys.ExportSaveAs);
        ExportPdf = localiser.Text(ReportsFrameStringKeys.ExportPdf);
        ExportExcel = localiser.Text(ReportsFrameStringKeys.ExportExcel);
        ExportCsv = localiser.Text(ReportsFrameStringKeys.ExportCsv);
        ExportColumns = localiser.Text(ReportsFrameStringKeys.ExportColumns);
        ExportColumnsShown = localiser.Text(ReportsFrameStringKeys.ExportColumnsShown);
        ExportColumnsAll = localiser.Text(ReportsFrameStringKeys.ExportColumnsAll);
        ExportColumnsShownHint = localiser.Text(ReportsFrameStringKeys.ExportColumnsShownHint);
        ExportColumnsAllHint = localiser.Text(ReportsFrameStringKeys.ExportColumnsAllHint);
        ExportPrintFilters = localiser.Text(ReportsFrameStringKeys.ExportPrintFilters);
        ExportRecorded = localiser.Text(ReportsFrameStringKeys.ExportRecorded);
        ExportSave = localiser.Text(ReportsFrameStringKeys.ExportSave);
        ExportCancel = localiser.Text(ReportsFrameStringKeys.ExportCancel);
        // The chart overlay's fixed strings; ChartTip builds the per-point reading at call time
        // instead.
        ChartPeak = localiser.Text(ReportsFrameStringKeys.ChartPeak);
        ChartQuiet = localiser.Text(ReportsFrameStringKeys.ChartQuiet);
    }

    /// <summary>
    /// Builds the placeholder map passed to localiser.Text, comparing names ordinally so "filter"
    /// and "Filter" are different keys. ToDictionary throws if a name repeats, so each caller
    /// passes distinct names; FilterNamed("Category", "Dairy") gives filter=Category and
    /// value=Dairy.
    /// </summary>
    private static Dictionary<string, string> Args(params (string Name, string Value)[] pairs)
        => pairs.ToDictionary(pair => pair.Name, pair => pair.Value, StringComparer.Ordinal);
}
