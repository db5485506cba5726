using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// What to cut the period by: the <see cref="ReportFilter"/>, the grouping, and
/// how many rows to ship.
/// </summary>
[EditionFeature(Feature.SalesReports)]
public readonly record struct SalesGroupRequest(
    ReportFilter Filter,
    SalesGrouping Grouping,
    int RowLimit)
{
    /// <summary>The shipped default page size. <see cref="For"/> uses it; a caller adjusts <see cref="RowLimit"/> itself.</summary>
    public const int ShippedRowLimit = 500;

    /// <summary>A request with the shipped <see cref="ShippedRowLimit"/>.</summary>
    public static SalesGroupRequest For(ReportFilter filter, SalesGrouping grouping) =>
        new(filter, grouping, ShippedRowLimit);

    /// <summary>The range this request reports over — shorthand for <c>Filter.Range</c>.</summary>
    public ReportRange Range => Filter.Range;
}
