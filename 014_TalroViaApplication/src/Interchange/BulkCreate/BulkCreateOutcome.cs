using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>
/// The settled state of a check or a write: the overall verdict, the rows,
/// and the totals of what was made.
/// </summary>
[EditionFeature(Feature.Interchange)]
public sealed record BulkCreateOutcome(
    BulkCreateVerdict Verdict,
    ImportRefusal Refusal,
    IReadOnlyList<BulkCreateRowOutcome> Rows,
    int Made,
    int PackLevelsMade,
    int OpeningStockRows,
    int NewCategories,
    int NewBrands,
    ImportRecordSummary? Record)
{
    /// <summary>
    /// Builds an outcome that carries no rows and zero for every total, with no import record. The
    /// refusal defaults to None, so callers pass one only when the verdict comes from a refusal.
    /// The init-only counts keep their defaults: families, options and barcodes are zero,
    /// NewValuesMade is empty rather than null, and Purchase is null.
    /// </summary>
    public static BulkCreateOutcome Nothing(
        BulkCreateVerdict verdict, ImportRefusal refusal = ImportRefusal.None)
        => new(verdict, refusal, Array.Empty<BulkCreateRowOutcome>(),
            0, 0, 0, 0, 0, null);

    /// <summary>Product families made.</summary>
    public int FamiliesMade { get; init; }

    /// <summary>Options of families that already existed.</summary>
    public int OptionsMade { get; init; }

    /// <summary>Generated barcodes issued.</summary>
    public int BarcodesIssued { get; init; }

    /// <summary>
    /// Values created while the write ran. Empty when nothing was created.
    /// </summary>
    public IReadOnlyList<BulkCreateNewValue> NewValuesMade { get; init; }
        = Array.Empty<BulkCreateNewValue>();

    /// <summary>
    /// The receipt of writing the stock into a purchase, if any.
    /// </summary>
    public BulkCreatePurchaseOutcome? Purchase { get; init; }
}

/// <summary>
/// One row of an outcome.
/// </summary>
[EditionFeature(Feature.Interchange)]
public sealed record BulkCreateRowOutcome(
    int RowKey,
    BulkCreateRowResult Result,
    Guid? ProductUid,
    IReadOnlyList<string> ProblemKeys,
    IReadOnlyList<BulkCreateCellVerdict> Cells);
