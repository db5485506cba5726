using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <param name="RowLimit">The detail rows a request shows at most. Shipped at
/// <see cref="ShippedRowLimit"/>.</param>
[EditionFeature(Feature.Reporting)]
public readonly record struct SalesDocumentRequest(ReportFilter Filter, int RowLimit)
{
    /// <summary>The shipped row limit.</summary>
    public const int ShippedRowLimit = 5000;

    public static SalesDocumentRequest For(ReportFilter filter) => new(filter, ShippedRowLimit);

    public ReportRange Range => Filter.Range;
}
