using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>What an import run wrote, and what it did not.</summary>
/// <param name="Created">Products created.</param>
/// <param name="PackLevelsCreated">Pack levels added, to new products and to existing ones.</param>
/// <param name="OpeningStockRows">Products given opening stock.</param>
/// <param name="NewCategories">Categories created.</param>
/// <param name="NewBrands">Brands created.</param>
/// <param name="NewAttributes">Variant attributes created.</param>
/// <param name="NewAttributeValues">Variant attribute values created.</param>
/// <param name="LeftOut">Rows left out, continuations included.</param>
/// <param name="Defaulted">Products written with at least one default.</param>
/// <param name="Duplicates">Rows skipped because they name a product already held.</param>
/// <param name="Failures">The rows the write could not finish.</param>
/// <param name="Completed">Existing products a duplicate row added something to.</param>
/// <param name="FamiliesCreated">Product families created.</param>
/// <param name="OptionsCreated">Family options created.</param>
/// <param name="OptionBarcodesIssued">Barcodes issued to options that had none.</param>
[EditionFeature(Feature.ProductImport)]
public sealed record ProductImportResult(
    int Created,
    int PackLevelsCreated,
    int OpeningStockRows,
    int NewCategories,
    int NewBrands,
    int NewAttributes,
    int NewAttributeValues,
    int LeftOut,
    int Defaulted,
    int Duplicates,
    IReadOnlyList<ImportWriteFailure> Failures,
    int Completed = 0,
    int FamiliesCreated = 0,
    int OptionsCreated = 0,
    int OptionBarcodesIssued = 0);
