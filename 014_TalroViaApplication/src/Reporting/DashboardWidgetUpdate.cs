using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting
{
    /// <summary>
    /// One widget's own reading. At most one field holds the widget's value; the rest stay null.
    /// </summary>
    /// <remarks>
    /// Its own type rather than a <see cref="DashboardSnapshot"/> padded with the widgets nothing was asked for yet.
    /// </remarks>
    [EditionFeature(Feature.Reporting)]
    public readonly record struct DashboardWidgetUpdate(
        DashboardWidget Widget,
        DashboardWidgetOutcome Outcome,
        Money? Amount,
        SalesSummary? Sales,
        IReadOnlyList<TrendDay>? Days,
        ShelfSummary? Shelves)
    {
        /// <summary>
        /// A null amount is reported as withheld, not failed: only Failed marks an attempt that
        /// went wrong.
        /// </summary>
        public static DashboardWidgetUpdate Figure(DashboardWidget widget, Money? amount) =>
            amount is { } money
                ? new DashboardWidgetUpdate(widget, DashboardWidgetOutcome.Read, money, null, null, null)
                : Withheld(widget);

        /// <summary>
        /// Always reports the TodaysSales widget; the caller does not choose which widget a summary
        /// belongs to.
        /// </summary>
        public static DashboardWidgetUpdate Period(SalesSummary? summary) =>
            summary is { } read
                ? new DashboardWidgetUpdate(
                    DashboardWidget.TodaysSales, DashboardWidgetOutcome.Read, null, read, null, null)
                : Withheld(DashboardWidget.TodaysSales);

        /// <summary>
        /// An empty list still counts as read, since a trend with no days is a real answer; only
        /// null is withheld.
        /// </summary>
        public static DashboardWidgetUpdate Trend(IReadOnlyList<TrendDay>? days) =>
            days is not null
                ? new DashboardWidgetUpdate(
                    DashboardWidget.SalesTrend, DashboardWidgetOutcome.Read, null, null, days, null)
                : Withheld(DashboardWidget.SalesTrend);

        /// <summary>
        /// Like Period, the widget is fixed to Shelves and a null summary becomes withheld.
        /// </summary>
        public static DashboardWidgetUpdate Shelf(ShelfSummary? shelves) =>
            shelves is { } read
                ? new DashboardWidgetUpdate(
                    DashboardWidget.Shelves, DashboardWidgetOutcome.Read, null, null, null, read)
                : Withheld(DashboardWidget.Shelves);

        /// <summary>
        /// The widget has no figure to show (<see cref="DashboardWidgetOutcome"/>).
        /// </summary>
        public static DashboardWidgetUpdate Withheld(DashboardWidget widget) =>
            new(widget, DashboardWidgetOutcome.Withheld, null, null, null, null);

        /// <summary>
        /// The reading was attempted but failed.
        /// </summary>
        public static DashboardWidgetUpdate Failed(DashboardWidget widget) =>
            new(widget, DashboardWidgetOutcome.Failed, null, null, null, null);
    }
}
