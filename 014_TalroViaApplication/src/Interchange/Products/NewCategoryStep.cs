namespace TalroVia.Application.Interchange.Products;

using TalroVia.Core.Editions;

/// <summary>
/// One category to create: its name, its parent's path and its own full path.
/// </summary>
[EditionFeature(Feature.ProductImportExport)]
internal sealed record NewCategoryStep(string Name, string ParentPath, string Path);
