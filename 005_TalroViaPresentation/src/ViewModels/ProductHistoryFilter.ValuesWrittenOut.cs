/*
 * Product history filters: All as zero, then five narrower kinds.
 */
namespace TalroVia.Presentation.ViewModels;

public enum ProductHistoryFilter
{
    All = 0,
    Sales = 1,
    Purchases = 2,
    Returns = 3,
    Adjustments = 4,
    PriceAndCost = 5,
}
