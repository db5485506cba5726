/*
 * Stock levels that can be stepped: reorder point, reorder quantity, low stock.
 */
namespace TalroVia.Presentation.ViewModels;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Reordering)]
public enum SteppableLevel
{
    ReorderPoint = 0,
    ReorderQuantity = 1,
    LowStockQuantity = 2,
}
