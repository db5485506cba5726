using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>A file row that names a product the shop or the file already holds.</summary>
/// <param name="Line">The row's line in the file.</param>
/// <param name="Subject">The row's name, or its SKU when it has no name.</param>
/// <param name="Reason">Why the row counts as a duplicate.</param>
[EditionFeature(Feature.ProductImport)]
public sealed record ImportDuplicate(int Line, string Subject, DuplicateReason Reason);
