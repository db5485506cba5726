namespace TalroVia.Presentation.Localisation;

using TalroVia.Core.Editions;

/// <summary>
/// The report page's own chrome: the `reports: header` half of the
/// archetype's filters, export panel and private-works and tabbing, plus the
/// near-zero verdict glyphs.
/// Per-report text (prices, hours) stays with each report's columns.
/// </summary>
[EditionFeature(Feature.Reports)]
public static class ReportsFrameStringKeys
{
    /// <summary>"Reports" — the tab strip's group name.</summary>
    public static readonly ResourceKey TabsName = ResourceKey.For("reports.frame.tabs.name");

    /// <summary>"All {0}" — the tab strip's popover, naming how many hidden ones.</summary>
    public static readonly ResourceKey TabsMore = ResourceKey.For("reports.frame.tabs.more");

    /// <summary>"View more {0}" — the popover's rail-collapsed trigger subject.</summary>
    public static readonly ResourceKey TabsMoreName = ResourceKey.For("reports.frame.tabs.more_name");

    /// <summary>"Filter reports" — the action bar group's name.</summary>
    public static readonly ResourceKey BarName = ResourceKey.For("reports.frame.bar.name");

    /// <summary>"{0} more filters" — a report's private surface found on the bar.</summary>
    public static readonly ResourceKey BarMoreFilters = ResourceKey.For("reports.frame.bar.more_filters");

    /// <summary>"More filters, {count} set" — the button's name when filters are set.</summary>
    public static readonly ResourceKey BarMoreFiltersNamed = ResourceKey.For("reports.frame.bar.more_filters_named");

    /// <summary>"Export…" — the bar's export filter.</summary>
    public static readonly ResourceKey BarExport = ResourceKey.For("reports.frame.bar.export");

    /// <summary>"Any {0}" — a host-supplied choice filter's "unset" half.</summary>
    public static readonly ResourceKey BarAny = ResourceKey.For("reports.frame.bar.any");

    /// <summary>"{0}: {1}" — a filter's bar name and its current choice ("Cashier: Any").</summary>
    public static readonly ResourceKey BarFilterNamed = ResourceKey.For("reports.frame.bar.filter_named");

    /// <summary>"Applied filters" — the applied chip row group's name: it reads what the user applied, so AutomationID and accessibility expose the same words as the group's heading.</summary>
    public static readonly ResourceKey AppliedName = ResourceKey.For("reports.frame.applied.name");

    /// <summary>"Filtered by" — the applied-filters row's lead-in.</summary>
    public static readonly ResourceKey AppliedLead = ResourceKey.For("reports.frame.applied.lead");

    /// <summary>"Clear all filters" — the chip row's trailing clear-all chip.</summary>
    public static readonly ResourceKey AppliedClearAll = ResourceKey.For("reports.frame.applied.clear_all");

    /// <summary>"Compared on" — lead-in naming the filter the second numbers see, or that they read alone (the suffix "none (only these numbers can compare)" when no filter choice was bounded).</summary>
    public static readonly ResourceKey AppliedCompare = ResourceKey.For("reports.frame.applied.compare");

    /// <summary>"Remove filter {0}" — one applied filter's remove action.</summary>
    public static readonly ResourceKey AppliedRemove = ResourceKey.For("reports.frame.applied.remove");

    /// <summary>"Report filters" — the filters panel's title.</summary>
    public static readonly ResourceKey PanelTitle = ResourceKey.For("reports.frame.panel.title");

    /// <summary>"Choose what this report shows." — the panel's subtitle.</summary>
    public static readonly ResourceKey PanelSubtitle = ResourceKey.For("reports.frame.panel.subtitle");

    /// <summary>"Apply filters (n)" — the panel's action.</summary>
    public static readonly ResourceKey PanelApply = ResourceKey.For("reports.frame.panel.apply");

    /// <summary>"Clear" — the panel's clear action.</summary>
    public static readonly ResourceKey PanelClear = ResourceKey.For("reports.frame.panel.clear");

    /// <summary>"Cancel" — the panel's cancel action.</summary>
    public static readonly ResourceKey PanelCancel = ResourceKey.For("reports.frame.panel.cancel");

    /// <summary>"Esc" — the key chip on the panel's Cancel chrome, also read as its accessible name instead of the act (which reads as "press Escape" when said aloud, which is not this chrome's claim).</summary>
    public static readonly ResourceKey KeyEscape = ResourceKey.For("reports.frame.key.escape");

    /// <summary>"Enter" — the key chip on the panel's Apply chrome, also read as its accessible name instead of the act (which reads as "press Enter" when said aloud, which is not this chrome's claim).</summary>
    public static readonly ResourceKey KeyEnter = ResourceKey.For("reports.frame.key.enter");

    /// <summary>"{0} of {1} filters have a choice." — the panel's count line: "filters" counts what the user sees panel rows for, not what it applies, so a private filter row with no choice lands in neither count rather than in both.</summary>
    public static readonly ResourceKey PanelCountLine = ResourceKey.For("reports.frame.panel.count_line");

    /// <summary>"counting…" — the panel's count line while it still counts.</summary>
    public static readonly ResourceKey PanelCounting = ResourceKey.For("reports.frame.panel.counting");

    /// <summary>"At least ___" — a bound editor's buy-side label.</summary>
    public static readonly ResourceKey PanelAtLeast = ResourceKey.For("reports.frame.panel.at_least");

    /// <summary>"At most ___" — a bound editor's sell-side label.</summary>
    public static readonly ResourceKey PanelAtMost = ResourceKey.For("reports.frame.panel.at_most");

    /// <summary>"From" — a date-range editor's earliest label.</summary>
    public static readonly ResourceKey PanelFrom = ResourceKey.For("reports.frame.panel.from");

    /// <summary>"To" — a date-range editor's latest label.</summary>
    public static readonly ResourceKey PanelTo = ResourceKey.For("reports.frame.panel.to");

    /// <summary>"Calendar" — a date-range editor's single calendar action: a Window now, not a system popup.</summary>
    public static readonly ResourceKey PanelCalendar = ResourceKey.For("reports.frame.panel.calendar");

    /// <summary>"Export" — the card's title and accessible name.</summary>
    public static readonly ResourceKey ExportTitle = ResourceKey.For("reports.frame.export.title");

    /// <summary>"Save as" — the card's heading leg, wrapping the three format buttons.</summary>
    public static readonly ResourceKey ExportSaveAs = ResourceKey.For("reports.frame.export.save_as");

    /// <summary>"PDF" — the PDF format button.</summary>
    public static readonly ResourceKey ExportPdf = ResourceKey.For("reports.frame.export.pdf");

    /// <summary>"Excel" — the Excel format button.</summary>
    public static readonly ResourceKey ExportExcel = ResourceKey.For("reports.frame.export.excel");

    /// <summary>"CSV" — the CSV format button.</summary>
    public static readonly ResourceKey ExportCsv = ResourceKey.For("reports.frame.export.csv");

    /// <summary>"Columns" — the card's columns leg and its whole-or-present cycle button; composes "Columns, present" / "Columns, whole" with the shared toggle's state phrase, read as the same name the export's written record keeps.</summary>
    public static readonly ResourceKey ExportColumns = ResourceKey.For("reports.frame.export.columns");

    /// <summary>"present" — the columns cycle's present state word, passed to the shared toggle's name formats as {1}.</summary>
    public static readonly ResourceKey ExportColumnsShown = ResourceKey.For("reports.frame.export.columns_shown");

    /// <summary>"whole" — the columns cycle's whole state word, passed to the shared toggle's name formats as {1}.</summary>
    public static readonly ResourceKey ExportColumnsAll = ResourceKey.For("reports.frame.export.columns_all");

    /// <summary>"The columns as they are on screen" — the hint under Shown columns only.</summary>
    public static readonly ResourceKey ExportColumnsShownHint = ResourceKey.For("reports.frame.export.columns_shown_hint");

    /// <summary>"Every column the report has" — the hint under All columns.</summary>
    public static readonly ResourceKey ExportColumnsAllHint = ResourceKey.For("reports.frame.export.columns_all_hint");

    /// <summary>"Also print the filters" — the card's settings-line switch.</summary>
    public static readonly ResourceKey ExportPrintFilters = ResourceKey.For("reports.frame.export.print_filters");

    /// <summary>"Each export is noted in the audit log." — the card's note that each export is audited.</summary>
    public static readonly ResourceKey ExportRecorded = ResourceKey.For("reports.frame.export.recorded");

    /// <summary>"Save" — the card's save action.</summary>
    public static readonly ResourceKey ExportSave = ResourceKey.For("reports.frame.export.save");

    /// <summary>"Cancel" — the card's cancel action, aliased to the shared `general` register's entry.</summary>
    public static readonly ResourceKey ExportCancel = ResourceKey.For("reports.frame.export.cancel");

    /// <summary>"Hover a bar for its figure." — the switchboard chart's teaching tip.</summary>
    public static readonly ResourceKey ChartTip = ResourceKey.For("reports.frame.chart.tip");

    /// <summary>"Biggest on {0}" — the chart's peak emphasis label; {0} is the busiest label plus the value, so the verdict never travels on colour alone.</summary>
    public static readonly ResourceKey ChartPeak = ResourceKey.For("reports.frame.chart.peak");

    /// <summary>"Quietest on {0}" — the chart's floor emphasis label, including the near-zero floor a fully seeded everyday hour always has.</summary>
    public static readonly ResourceKey ChartQuiet = ResourceKey.For("reports.frame.chart.quiet");
}
