using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// One unit of an import write, with the continuation lines that belong to it.
/// </summary>
[EditionFeature(Feature.Catalog)]
public sealed record ImportWriteUnit(
    int Line,
    IReadOnlyList<int> ContinuationLines,
    ProductImportRow Product,
    string UnitCode,
    Guid? CategoryUid,
    string? CategoryPath,
    Guid? BrandUid,
    string? BrandName,
    Guid? TaxGroupUid,
    ImportVariantRef? Variant,
    IReadOnlyList<ImportPackLevel> Packs,
    bool IsIncomplete)
{
    /// <summary>
    /// The product's opening quantity, zero when the row gives none.
    /// </summary>
    public decimal OpeningQuantity => Product.OpeningQuantity ?? 0m;
}
