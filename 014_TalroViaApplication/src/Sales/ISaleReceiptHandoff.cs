namespace TalroVia.Application.Sales;

/// <summary>Hands a finalised document's receipt to where it is printed.</summary>
public interface ISaleReceiptHandoff
{
    /// <summary>Queues the receipt for the coordinator, or prints it here; the answer says which, and why not.</summary>
    SaleReceiptHandoff Hand(global::TalroVia.Application.Printing.FinalisedDocumentReceipt document);
}
