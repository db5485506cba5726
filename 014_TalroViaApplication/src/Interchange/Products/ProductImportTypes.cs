using System;
using System.Collections.Generic;
using TalroVia.Application.Interchange.Library;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>How far through a run the service is.</summary>
/// <param name="Phase">What the service is doing right now.</param>
/// <param name="Done">Rows finished so far.</param>
/// <param name="Total">Rows in the run.</param>
[EditionFeature(Feature.ProductImportExport)]
public readonly record struct ProductImportProgress(ProductImportPhase Phase, int Done, int Total);

/// <summary>What a run is to do — every choice the UI made, together with the rows to put through them.</summary>
/// <remarks>
/// One record for both a real run and a dry run: a dry run is a run with <see cref="PreviewOnly"/> set.
/// </remarks>
/// <param name="SheetRows">The sheet, header row included, as rows of cells.</param>
/// <param name="Mode">What becomes of rows that already exist — see <see cref="ProductImportMode"/>.</param>
/// <param name="CreateNewTaxonomy">
/// Whether categories, brands and tax groups not seen before are created rather than reported as problems.
/// </param>
/// <param name="PreviewOnly">Run everything, then roll back, and return what a real run returns.</param>
/// <param name="Progress">Optional progress channel.</param>
/// <param name="ExcludedLines">Original 1-based sheet line numbers to leave out.</param>
[EditionFeature(Feature.ProductImportExport)]
public sealed record ProductImportRequest(
    IReadOnlyList<IReadOnlyList<string>> SheetRows,
    ProductImportMode Mode,
    bool CreateNewTaxonomy,
    bool PreviewOnly,
    IProgress<ProductImportProgress> Progress = null,
    IReadOnlySet<int> ExcludedLines = null)
{
    /// <summary>Whether the run reports counts and problems only, without per-row detail.</summary>
    public bool SummaryOnly { get; init; }

    /// <summary>Where a main sheet's relative picture paths resolve; null or empty when there is none.</summary>
    public string PictureFolder { get; init; }

    /// <summary>The catalogue the sheet says it was exported from, or null when it carries none.</summary>
    public CatalogueMarker Catalogue { get; init; }

    /// <summary>The name of the imported file.</summary>
    public string FileName { get; init; }

    /// <summary>A caller's key, carried through to the run's result.</summary>
    public Guid? ClientKey { get; init; }
}

/// <summary>
/// One of a run's problems, located: the line it was found on and its compact problem key. The service
/// emits no display string; the UI localises the key.
/// </summary>
[EditionFeature(Feature.ProductImportExport)]
public sealed record ImportWriteFailure(int Line, string ProblemKey, bool PartlyCreated);
