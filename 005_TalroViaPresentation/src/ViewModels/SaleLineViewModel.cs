namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One line of the sale being printed on the receipt — the product reference,
/// the quantity, the per-unit price, and the line amount, each already formatted
/// for printing.
/// </summary>
public sealed record SaleLineViewModel(
    string Item,
    string Quantity,
    string UnitPrice,
    string Amount);
