namespace TalroVia.Presentation.Purchases;

/// <summary>
/// One item row on the receipt document: product, expiry and costing lines.
/// </summary>
public sealed record ReceiptDocumentLineViewModel(
    string ProductName,
    string Detail,
    string Expires,
    string Came,
    string CostEach,
    string Worth);
