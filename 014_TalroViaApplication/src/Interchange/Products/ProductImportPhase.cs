/*
 * Steps of a product import in numbered order, from loading the shop to done.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

[EditionFeature(Feature.BulkImportWithPreview)]
public enum ProductImportPhase
{
	LoadingShop = 1,
	Planning = 2,
	CreatingTaxonomy = 3,
	WritingProducts = 4,
	Done = 5
}
