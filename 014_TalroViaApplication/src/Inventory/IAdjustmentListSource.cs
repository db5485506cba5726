namespace TalroVia.Application.Inventory;

/// <summary>
/// The places to read adjustments over: one <see cref="Page"/> answer fat enough that the screen's count and its rows come off the same database read, never re-queried between the two.
/// </summary>
public interface IAdjustmentListSource
{
    /// <summary>
    /// The count and the rows come from one read, so they always agree.
    /// </summary>
    AdjustmentListPage Page(AdjustmentListRequest request);
}
