namespace TalroVia.Application.Sales;

/// <summary>Hands a finalised document's receipt to where it is printed (PF6-14, TD-10).</summary>
public interface ISaleReceiptHandoff
{
    /// <summary>Queues the receipt for the coordinator, or prints it here (§19.7); the answer says which, and why not.</summary>
    SaleReceiptHandoff Hand(global::TalroVia.Application.Printing.FinalisedDocumentReceipt document);
}
