using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting
{
    /// <summary>
    /// One composed reading of every dashboard widget.
    /// </summary>
    /// <remarks>
    /// Every reading is its own field, so a widget that could not be read does not fail the rest.
    /// <see cref="Failed"/> names the readings that could not be made; their fields are left empty.
    /// </remarks>
    [EditionFeature(Feature.Reporting)]
    public readonly record struct DashboardSnapshot(
        Money? Cash,
        Money? StockValue,
        Money? Receivables,
        SalesSummary? Today,
        IReadOnlyList<TrendDay> Trend,
        ShelfSummary? Shelves,
        DateOnly Day,
        Currency Currency,
        Money? TodaysProfit = default,
        IReadOnlySet<DashboardWidget>? Failed = null)
    {
        /// <summary>
        /// Failed is null when nothing failed; this gives callers an empty set instead, so they can
        /// test membership without a null check.
        /// </summary>
        public IReadOnlySet<DashboardWidget> FailedWidgets =>
            Failed ?? new HashSet<DashboardWidget>();

        /// <summary>
        /// Trend is declared non-null, but a default instance of the struct leaves it null; this
        /// keeps readers from seeing null.
        /// </summary>
        public IReadOnlyList<TrendDay> TrendDays => Trend ?? Array.Empty<TrendDay>();
    }
}
