using TalroVia.Application.Sales;

namespace TalroVia.Presentation.Sales;

/// <summary>
/// Which actions the resizable toolbar offers, in the order it shows them.
/// </summary>
/// <remarks>
/// Charging leads because it is the workflow's point; "More" follows the
/// line actions, and new sale and clear end the list because they abandon the sale
/// rather than continue it.
/// </remarks>
public static class SalesToolbar
{
    /// <summary>The actions in priority order.</summary>
    public static IReadOnlyList<SalesCommand> Order { get; } =
    [
        SalesCommand.OpenPayment,
        SalesCommand.SelectCustomer,
        SalesCommand.ChangePrice,
        SalesCommand.ChangeQuantity,
        SalesCommand.HoldSale,
        SalesCommand.ResumeHeldSale,
        SalesCommand.ApplyInvoiceDiscount,
        SalesCommand.DeleteSelectedLine,
        SalesCommand.MoreActions,
        SalesCommand.NewSale,
        SalesCommand.ClearSale
    ];
}
