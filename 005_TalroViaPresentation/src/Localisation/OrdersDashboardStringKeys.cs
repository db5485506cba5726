
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The Orders page's dashboard reads — the money tiles, the chart, its descriptions — in
/// English, because their producers never had the locale catalog: Core's
/// <c>money-dashboard-trust.v1</c> rendered labels that read exactly like catalog keys, and
/// the <c>extractions-dashboard.v1</c> provenance text arrives through the generic Rust
/// summary literal regardless. The full catalog wording is an owed follow-up, at which
/// point these columns move home with the rest. Display-only, matching the Closing and
/// Day-Review keys in <c>OrdersStringKeys</c>. A second place encoding a tile or chart key
/// mirrors it here literally, the same way <c>DashboardCopy</c>'s identifiers mirror the
/// envelopes.
/// </summary>
public static class OrdersDashboardStringKeys
{
    // The headline tiles.
    public static readonly ResourceKey Sales = ResourceKey.For("orders.dashboard.sales");
    /// <summary>
    /// Count, Average and Returns are the headline tiles beside Sales, and NoFigure stands in when
    /// a tile has no value to show.
    /// </summary>
    public static readonly ResourceKey Count = ResourceKey.For("orders.dashboard.count");
    public static readonly ResourceKey Average = ResourceKey.For("orders.dashboard.average");
    public static readonly ResourceKey Returns = ResourceKey.For("orders.dashboard.returns");
    public static readonly ResourceKey NoFigure = ResourceKey.For("orders.dashboard.no_figure");

    // The register scope: one name standing for whichever register the scope control reads,
    // and the merged search result's register column's coded label.
    public static readonly ResourceKey AllRegisters = ResourceKey.For("orders.dashboard.all_registers");
    /// <summary>
    /// Register labels a single register's column in the merged search result, while AllRegisters
    /// names the whole scope.
    /// </summary>
    public static readonly ResourceKey Register = ResourceKey.For("orders.dashboard.register");

    // The sum-line title, for one day or several.
    public static readonly ResourceKey TitleDay = ResourceKey.For("orders.dashboard.title_day");
    /// <summary>
    /// TitleDay and TitleDays are separate keys so the one-day and several-day titles can be worded
    /// differently rather than pluralised in code.
    /// </summary>
    public static readonly ResourceKey TitleDays = ResourceKey.For("orders.dashboard.title_days");

    // The chart panel's own heading and empty-state reasons.
    public static readonly ResourceKey PaidTitle = ResourceKey.For("orders.dashboard.paid_title");
    /// <summary>
    /// Each empty state comes in a today and a general form, so an empty chart early in the current
    /// day can say something other than an empty past range.
    /// </summary>
    public static readonly ResourceKey PaidEmptyToday = ResourceKey.For("orders.dashboard.paid_empty_today");
    public static readonly ResourceKey PaidEmpty = ResourceKey.For("orders.dashboard.paid_empty");
    public static readonly ResourceKey ChartEmptyToday = ResourceKey.For("orders.dashboard.chart_empty_today");
    public static readonly ResourceKey ChartEmpty = ResourceKey.For("orders.dashboard.chart_empty");

    // The sum line, per row.
    public static readonly ResourceKey Now = ResourceKey.For("orders.dashboard.now");
    /// <summary>
    /// SalesCount and Total sit next to Now as the per-row parts of the sum line.
    /// </summary>
    public static readonly ResourceKey SalesCount = ResourceKey.For("orders.dashboard.sales_count");
    public static readonly ResourceKey Total = ResourceKey.For("orders.dashboard.total");

    // The same-weekday comparison's line and its outward multiplier's direction words.
    public static readonly ResourceKey LastWeekday = ResourceKey.For("orders.dashboard.last_weekday");
    /// <summary>
    /// TipMore, TipLess and TipSame are the direction words for the multiplier; TipSoFar and
    /// TipNotYet cover a comparison taken partway through the day.
    /// </summary>
    public static readonly ResourceKey TipBy = ResourceKey.For("orders.dashboard.tip_by");
    public static readonly ResourceKey TipSoFar = ResourceKey.For("orders.dashboard.tip_so_far");
    public static readonly ResourceKey TipNotYet = ResourceKey.For("orders.dashboard.tip_not_yet");
    public static readonly ResourceKey TipMore = ResourceKey.For("orders.dashboard.tip_more");
    public static readonly ResourceKey TipLess = ResourceKey.For("orders.dashboard.tip_less");
    public static readonly ResourceKey TipSame = ResourceKey.For("orders.dashboard.tip_same");

    // The legend: one description per ring, and one per chart state where the comparison's
    // absence is the whole of what there is to say.
    public static readonly ResourceKey DescHour = ResourceKey.For("orders.dashboard.desc_hour");
    /// <summary>
    /// The pending form is shown while the hour ring's comparison is not yet available.
    /// </summary>
    public static readonly ResourceKey DescHourPending = ResourceKey.For("orders.dashboard.desc_hour_pending");
    public static readonly ResourceKey DescDay = ResourceKey.For("orders.dashboard.desc_day");

    // The chart's accessible sentence and both of its axis vocabularies.
    public static readonly ResourceKey ChartSummary = ResourceKey.For("orders.dashboard.chart_summary");
    /// <summary>
    /// The alone form is the accessible summary when there is no comparison series to describe.
    /// </summary>
    public static readonly ResourceKey ChartSummaryAlone = ResourceKey.For("orders.dashboard.chart_summary_alone");
    /// <summary>
    /// Two axis vocabularies, one scaled in lakh and one in thousands, matching the two numeral
    /// scales.
    /// </summary>
    public static readonly ResourceKey AxisLakh = ResourceKey.For("orders.dashboard.axis_lakh");
    public static readonly ResourceKey AxisThousand = ResourceKey.For("orders.dashboard.axis_thousand");

    // The extractions-dashboard.v1 provenance lines, mirrored literally from Core's
    // dashboard_copy.rs — spoken by env with `pinned: false`, so they follow the active
    // language without changing identity and without entering a register database.
    public static readonly ResourceKey ProvenanceOk = ResourceKey.For("orders.dashboard.provenance_ok");
    /// <summary>
    /// The six provenance lines are distinct keys, one for each provenance state, not one template
    /// with a count.
    /// </summary>
    public static readonly ResourceKey ProvenanceDerived = ResourceKey.For("orders.dashboard.provenance_derived");
    public static readonly ResourceKey ProvenanceOne = ResourceKey.For("orders.dashboard.provenance_one");
    public static readonly ResourceKey ProvenanceNever = ResourceKey.For("orders.dashboard.provenance_never");
    public static readonly ResourceKey ProvenanceMany = ResourceKey.For("orders.dashboard.provenance_many");
    public static readonly ResourceKey ProvenanceSeeding = ResourceKey.For("orders.dashboard.provenance_seeding");

    // The frames that were not the numbers: the user-grade refusal, transient wire trouble,
    // and the retry offer. Refused and failed are distinct frames on the wire and never
    // share a line — a refused window fetch says what happened and offers nothing, because
    // repeating it yields the same answer.
    public static readonly ResourceKey Refused = ResourceKey.For("orders.dashboard.refused");
    /// <summary>
    /// Failed is for transient trouble and is the only one of these frames paired with Retry;
    /// Refused never offers it.
    /// </summary>
    public static readonly ResourceKey Failed = ResourceKey.For("orders.dashboard.failed");
    public static readonly ResourceKey Retry = ResourceKey.For("orders.dashboard.retry");

    // A window moving before its answer is read reports itself rather than repainting silently.
    public static readonly ResourceKey Loading = ResourceKey.For("orders.dashboard.loading");
    /// <summary>
    /// Cancel lets the user stop a window move whose answer is still loading.
    /// </summary>
    public static readonly ResourceKey Cancel = ResourceKey.For("orders.dashboard.cancel");

    // The narrowed-window honesty lines: remaining steps versus the retained note, and the
    // window-vs-comparison cut.
    public static readonly ResourceKey Narrowed = ResourceKey.For("orders.dashboard.narrowed");
    /// <summary>
    /// Window and ComparisonDropped report the cut between the narrowed window and the comparison
    /// that no longer fits it.
    /// </summary>
    public static readonly ResourceKey Window = ResourceKey.For("orders.dashboard.window");
    public static readonly ResourceKey ComparisonDropped = ResourceKey.For("orders.dashboard.comparison_dropped");

    // Drill-through requests: prose the page forwards to the sale list, never reparsed.
    public static readonly ResourceKey OpenSales = ResourceKey.For("orders.dashboard.open_sales");
    /// <summary>
    /// These drill-through lines are passed on as text only; the sale list must not parse them back
    /// into filters.
    /// </summary>
    public static readonly ResourceKey OpenSalesLargest = ResourceKey.For("orders.dashboard.open_sales_largest");
    public static readonly ResourceKey OpenReturns = ResourceKey.For("orders.dashboard.open_returns");
    public static readonly ResourceKey OpenMethod = ResourceKey.For("orders.dashboard.open_method");
    public static readonly ResourceKey OpenDay = ResourceKey.For("orders.dashboard.open_day");

    /// <summary>
    /// NoAverage is separate from NoFigure so a missing average can be explained on its own.
    /// </summary>
    public static readonly ResourceKey NoAverage = ResourceKey.For("orders.dashboard.no_average");
    public static readonly ResourceKey LegendReturns = ResourceKey.For("orders.dashboard.legend_returns");
    public static readonly ResourceKey DescReturns = ResourceKey.For("orders.dashboard.desc_returns");

    // The unscoped method's own provenance line, mirrored from Core's complete_provenance
    // operational copy.
    public static readonly ResourceKey ProvenanceNone = ResourceKey.For("orders.dashboard.provenance_none");
}
