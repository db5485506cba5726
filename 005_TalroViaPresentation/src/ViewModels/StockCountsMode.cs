using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The four states the Stock Counts page can be in, carried over from the previous port -- the id is how the page
/// remembers where it was across a launch, so an existing machine still lands on the count it left.
/// </summary>
[EditionFeature(Feature.StockCounts)]
public enum StockCountsMode
{
    /// <summary>
    /// These ids are remembered across a launch. Add new modes at the end only.
    /// </summary>
    List = 0,
    Counting = 1,
    Review = 2,
    Finished = 3,

    /// <summary>One finished count, read from the record -- opened out of the list and back into it, and the whole of the view for a count that does not need the others loaded.</summary>
    Record = 4
}
