using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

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
