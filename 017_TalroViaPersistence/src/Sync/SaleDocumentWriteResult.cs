namespace TalroVia.Persistence.Sync;

/// <summary>
/// What writing a batch of sale documents did: the lines written for the first time, the lines
/// that were already held, and the stock movements the write produced.
/// </summary>
/// <param name="Written">Lines this call put in the database for the first time.</param>
/// <param name="AlreadyHeld">
/// Lines that were already here and were not written again: an echo from a collection taken
/// away with the backup, or the same refusal committed again after the waiter retried. The log
/// already holds what the first recording said, and the commit fails only when it says a
/// different thing, so the two outcomes at this call site are the same fact.
/// </param>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.StockControl)]
public readonly record struct SaleDocumentWriteResult(
    int Written,
    int AlreadyHeld,
    IReadOnlyList<Application.Sync.StockDeltaOperation> Movements)
{
    /// <summary>
    /// Considered is every line the call handled. A retry of a fully held batch shows Written as
    /// zero and Considered as the batch size.
    /// </summary>
    public int Considered => Written + AlreadyHeld;
}
