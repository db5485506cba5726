using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// What an owner can do with a dashboard widget once they can see it.
///
/// <para>This is the seam a forecast or a slow-stock signal slots into
/// later (R-07 milestone 3): a backend reading whose answer changes with
/// a period or a branch is a <see cref="Filtered"/> backend, and the
/// shelf reading is <see cref="PositionAtAnInstant"/> not because of what
/// it computes but because stock is current at the posting's effective
/// date (PR_F - "your documents do not change retroactively"), the same
/// way the receivables balance is. A period-only balance slots in as
/// <see cref="PeriodOnly"/>: one reading, bounded by a fixed window, out
/// of reach of the period and branch controls.</para>
/// </summary>
[EditionFeature(Feature.Reporting)]
public enum WidgetFilterability
{
    /// <summary>No report reading behind it at all.</summary>
    None,

    /// <summary>
    /// A balance or total that is true as of now and says so, rather than
    /// one that recomputes over a window the owner picked.
    ///
    /// <para>These carry the <em>period</em> in the title (Tenet 13 is
    /// the same request as PR_F's over-current-stock pages) and ignore
    /// the period and branch controls, which is true not merely because a
    /// receivable balance has no closing date - the control is withheld
    /// from the screen entirely, not shown and ignored.</para>
    /// </summary>
    PositionAtAnInstant,

    /// <summary>
    /// One reading, but its window is fixed by what it says ("today") and
    /// the branch selector is withheld: a station's own profit is the
    /// question answered here, not a shop-wide one.
    /// </summary>
    PeriodOnly,

    /// <summary>
    /// Reacts to the period and branch controls and carries their
    /// applied/defaulted confession. Today's sales is exactly this
    /// backend and nothing else on the positional screen, because it is
    /// the only one whose documents decide the answer rather than the
    /// figures being recomputed now.
    /// </summary>
    Filtered
}

/// <summary>
/// Extension points on the dashboard widget enum. The enum itself carries
/// no dependency on the report types so the settings catalogue and the
/// layout store can use it from Domain-adjacent positions.
/// </summary>
[EditionFeature(Feature.Reporting)]
public static class DashboardWidgets
{
    /// <summary>How far the widget's reading reaches when it has one.</summary>
    public static WidgetFilterability FilterabilityOf(DashboardWidget widget) =>
        widget switch
        {
            DashboardWidget.Cash => WidgetFilterability.PositionAtAnInstant,
            DashboardWidget.StockValue => WidgetFilterability.PositionAtAnInstant,
            DashboardWidget.Receivables => WidgetFilterability.PositionAtAnInstant,
            DashboardWidget.Shelves => WidgetFilterability.PositionAtAnInstant,
            DashboardWidget.TodaysProfit => WidgetFilterability.PeriodOnly,
            DashboardWidget.TodaysSales => WidgetFilterability.Filtered,
            DashboardWidget.SalesTrend => WidgetFilterability.Filtered,
            _ => WidgetFilterability.None
        };

    /// <summary>
    /// The full detail report behind the headline, which Enter opens when
    /// one exists. Shelves deliberately goes nowhere (the screen's brief:
    /// scoped to itself for now, "nothing to jump to yet"), and none of
    /// the valuation tiles open valuation at all - the dashboard's
    /// sampled styling is not the committed-figure styling, and the
    /// boundary the screen itself confesses extends to the jump.
    /// </summary>
    public static ReportTarget TargetOf(DashboardWidget widget) =>
        widget switch
        {
            DashboardWidget.TodaysSales => ReportTarget.SalesSummary,
            _ => ReportTarget.None
        };
}
