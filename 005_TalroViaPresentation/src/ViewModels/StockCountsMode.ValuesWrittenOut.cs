/*
 * Stock count modes, from list through counting and review to finished and record.
 */
namespace TalroVia.Presentation.ViewModels;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.StockCounts)]
public enum StockCountsMode
{
    List = 0,
    Counting = 1,
    Review = 2,
    Finished = 3,
    Record = 4,
}
