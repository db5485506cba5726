/*
 * Bundles the report to run, its filter and a row cap; every For factory keeps the cap within the
 * shipped limit of 500.
 */
using System;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

[EditionFeature(Feature.PurchaseOrders)]
public readonly record struct SupplierReportRequest(
    ReportFilter Filter,
    SupplierReport Report,
    int RowLimit)
{
    public const int ShippedRowLimit = 500;

    public const int TrendPoints = 24;

    public static SupplierReportRequest For(SupplierReport report, ReportRange range) =>
        new(ReportFilter.Unfiltered(range), report, ShippedRowLimit);

    public static SupplierReportRequest For(SupplierReport report, ReportFilter filter) =>
        new(filter, report, ShippedRowLimit);

    /// <summary>
    /// The caller's limit is clamped into 1 to 500, so a request for 0 rows becomes 1 and one for
    /// 900 becomes 500.
    /// </summary>
    public static SupplierReportRequest For(SupplierReport report, ReportFilter filter, int rowLimit) =>
        new(filter, report, Math.Clamp(rowLimit, 1, ShippedRowLimit));

    public ReportRange Range => Filter.Range;
}
