namespace TalroVia.Application.Sales;

/// <summary>
/// Where the return history is read from.
///
/// The same argument as <see cref="IOrdersDashboardStore"/>: the real queries sit behind a
/// seam the clerk can fake.
/// </summary>
public interface IReturnHistoryStore
{
    /// <summary>
    /// Gives one page at a time.
    /// </summary>
    ReturnHistoryPage SearchReturns(ReturnHistorySearch search);

    /// <summary>
    /// Loads one return's detail by its uid.
    /// </summary>
    ReturnHistoryDetail ReturnDetail(Guid uid);

    /// <summary>
    /// What the reason box offers first: reasons this business has already recorded.
    /// Typing any other reason is still allowed.
    /// </summary>
    IReadOnlyList<string> ReturnReasons(Guid? userUid, DateOnly? fromBusinessDay);
}
