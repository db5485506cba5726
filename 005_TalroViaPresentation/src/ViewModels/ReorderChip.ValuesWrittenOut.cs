/*
 * Reorder chips: all, low stock, out of stock.
 */
namespace TalroVia.Presentation.ViewModels;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Reordering)]
public enum ReorderChip
{
    All = 0,
    Low = 1,
    Out = 2,
}
