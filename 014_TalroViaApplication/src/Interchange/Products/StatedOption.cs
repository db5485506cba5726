using Editions = TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>A variant option as stated on the sheet: the line it starts on, its attribute-value pairs, and whether it is issued a barcode.</summary>
[Editions.EditionFeature(Editions.Feature.ProductImport)]
internal sealed record StatedOption(int HeadLine, IReadOnlyList<ImportVariantPair> Pairs, bool IssueBarcode);
