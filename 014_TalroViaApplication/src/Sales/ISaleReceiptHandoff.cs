namespace TalroVia.Application.Sales;

/// <summary>Hands a finalised document's receipt to where it is printed (PF6-14, TD-10).</summary>
public interface ISaleReceiptHandoff
{
    /// <summary>Queues the receipt for the coordinator, or answers <see cref="SaleReceiptHandoff.LocalPrint"/> when it prints here (§19.7).</summary>
    SaleReceiptHandoff Hand(global::TalroVia.Application.Printing.FinalisedDocumentReceipt document);
}

/// <summary>
/// A closed set of ways a receipt handoff can end; the caller prints locally on LocalPrint and on
/// QueueWriteFailed.
/// </summary>
public abstract record SaleReceiptHandoff
{
    /// <summary>The receipt was queued for the coordinator (§19.7).</summary>
    public sealed record Queued(Guid ReceiptUid) : SaleReceiptHandoff;
    /// <summary>Print locally as before.</summary>
    public sealed record LocalPrint : SaleReceiptHandoff;
    /// <summary>The receipt could not be added to the queue — it prints HERE instead (P0-5).</summary>
    public sealed record QueueWriteFailed(string Title, string Message, Guid ReceiptUid) : SaleReceiptHandoff;
}
