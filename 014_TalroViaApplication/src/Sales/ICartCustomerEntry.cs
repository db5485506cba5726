namespace TalroVia.Application.Sales;

/// <summary>
/// Attaching a customer to the sale being built. Factored out of the cart interface:
/// taking them is one enhancement's business, and nothing that adds lines, makes payments or
/// gives a receipt should carry one.
/// </summary>
public interface ICartCustomerEntry
{
    /// <summary>
    /// Attach a buyer by identity. Any lines the group changes price to are repriced at once,
    /// and a line quantity the group cannot buy is left where it was rather than refused -
    /// the cashier asked for the buyer, not to have their order trimmed behind their back.
    /// </summary>
    void SetCustomer(Guid customerUid, string displayName);
}
