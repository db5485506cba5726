namespace TalroVia.Application.Sales;

/// <summary>The serial a held device line waits on: the product, whether its model takes a second IMEI,
/// and the units in stock the cashier may tick.</summary>
/// <param name="Description">The product's display name.</param>
/// <param name="OffersSecondImei">Whether the model is dual-SIM, so a second IMEI may be given.</param>
/// <param name="RequiresSecondImei">Whether the second IMEI must be given before the unit is taken.</param>
public sealed record PendingSerialCapture(string Description, bool OffersSecondImei, bool RequiresSecondImei)
{
    /// <summary>
    /// The units on hand to choose from, priced ones first; empty when the stock list was refused,
    /// so the cashier can still type a code.
    /// </summary>
    public IReadOnlyList<SerialOffer> InStock { get; init; } = [];
}
