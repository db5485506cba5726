using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// Everything one folder import completes inside a single transaction:
/// creates and activates its products, posts the counted opening stock,
/// links reviewed barcodes, sets optional reorder levels, and writes the
/// staging record's terminal row.
/// </summary>
[EditionFeature(Feature.BusinessFunctions)]
public sealed record CompleteImportRecord(
    Guid RecordUid,
    Guid ActorUid,
    Guid? RegisterUid,
    Guid LocationUid,
    IReadOnlyList<Guid> ProductUids,
    int Added,
    int Skipped,
    int Failed,
    IReadOnlyList<OpeningStockLine> Stock,
    IReadOnlyList<LibraryLink> Links,
    Guid? ApprovedBy,
    Guid StockKey,
    IReadOnlyList<OpeningLevelsLine>? Levels = null)
{
    /// <summary>The most opening-stock lines posted per atomic stock step.</summary>
    public const int StockChunkLines = 1000;
}
