namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// The product import's inputs — the single signature the product
/// preview worker and the re-import worker both take. <paramref name="Text"/> resolves the catalogue's
/// visible German rule strings.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(Core.Editions.Feature.ProductImport)]
public sealed record ImportWorkbookInputs(ImportSnapshot Snapshot, ImportEditionView View, Func<string, string> Text);
