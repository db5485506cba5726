using TalroVia.Application.Interchange.Library;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>How an import request ended, with what it worked out on the way.</summary>
/// <param name="Verdict">How the request ended.</param>
/// <param name="Plan">The checked plan; null when the file was never planned.</param>
/// <param name="Selection">What the plan writes in the request's mode; null when nothing was selected.</param>
/// <param name="Result">What the run wrote; null when nothing was run.</param>
/// <param name="Summary">The file's summary, for a summary-only request.</param>
/// <param name="Pictures">How the pictures the file names are to be attached; null when there is nothing to say.</param>
[EditionFeature(Feature.ProductImport)]
public sealed record ProductImportOutcome(
    ProductImportVerdict Verdict,
    ImportPlan? Plan,
    ImportSelection? Selection,
    ProductImportResult? Result,
    ImportFileSummary? Summary = null,
    ImportPictureLaunch? Pictures = null)
{
    /// <summary>How the workbook's rows divided between the shop and the library; null when nothing went to the library.</summary>
    public CatalogueRoutingSummary? Routing { get; init; }

    /// <summary>The library record the run was filed under; null when none was written.</summary>
    public ImportRecordSummary? Record { get; init; }
}
