using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;

namespace TalroVia.Presentation.Receipts;

/// <summary>One pack size of a product, as the label screen needs it, with any reason it cannot print to hand.</summary>
/// <remarks>
/// A level that is archived, not sold, has no price, or has no barcode cannot print, and says why.
/// </remarks>
[EditionFeature(Feature.Printing)]
public sealed record LabelLevel(Guid PackUid, string UnitCode, long Factor, Money? SellPrice, string Barcode, LabelLevelProblem Problem)
{
    /// <summary>Whether this level can put a label on paper at all.</summary>
    public bool CanPrint => Problem == LabelLevelProblem.None;

    /// <summary>
    /// The level's figures, and the first of its barcodes in ordinal order.
    /// </summary>
    public static LabelLevel Of(PackLevel level, IReadOnlyList<BarcodeAssignment> barcodes)
    {
        ArgumentNullException.ThrowIfNull(level);
        ArgumentNullException.ThrowIfNull(barcodes);

        // Ordinal ordering makes the chosen barcode the same on every run whatever order the
        // assignments arrive in; with none for this level the barcode is empty.
        var barcode = barcodes
                          .Where(assigned => assigned.PackUid == level.Uid)
                          .Select(assigned => assigned.Value)
                          .Order(StringComparer.Ordinal)
                          .FirstOrDefault()
                          ?? string.Empty;

        // The checks run in this order, so only the first problem is reported: an archived level
        // says Withdrawn even if it also lacks a price or barcode.
        var problem = level.IsArchived ? LabelLevelProblem.Withdrawn
            : !level.IsSold ? LabelLevelProblem.NotSold
            : level.SellPrice is null ? LabelLevelProblem.NoPrice
            : barcode.Length == 0 ? LabelLevelProblem.NoBarcode
            : LabelLevelProblem.None;

        return new LabelLevel(level.Uid, level.UnitCode, level.Factor, level.SellPrice, barcode, problem);
    }

    /// <summary>
    /// The same level, marked as withdrawn.
    /// </summary>
    public LabelLevel AsWithdrawn() => this with { Problem = LabelLevelProblem.Withdrawn };
}
