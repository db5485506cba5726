using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Application.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The catalog's current on-hand reads against the stock
/// read side's location projections: the business-wide valuation is
/// the sum of the location valuations.
///
/// The no-records answer is the valuation currency's own zero — never
/// <see cref="Money.Zero()"/>, which denominates rupiah.
/// </summary>
public sealed class InventoryStockOnHandQuery : IStockOnHandQuery
{
    private readonly IStockPositionQuery positions;
    private readonly Currency currency;

    public InventoryStockOnHandQuery(IStockPositionQuery positions, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(positions);
        this.positions = positions;
        this.currency = currency;
    }

    /// <inheritdoc/>
    public StockOnHand Read(Guid productUid, Unit unit)
    {
        // The unit is dereferenced for its base unit before any read.
        ArgumentNullException.ThrowIfNull(unit);

        var quantity = Quantity.Zero(unit.BaseUnit);
        // The total starts at zero in the configured currency, so a product with no locations
        // answers zero in that currency and every location value adds into the same currency.
        var value = Money.Zero(this.currency);

        // Every location is read in the product's base unit, so the quantities can be added
        // together without conversion.
        foreach (var stock in this.positions.AcrossLocations(productUid, unit.BaseUnit))
        {
            quantity += stock.Valuation.TotalQuantity;
            value += stock.Valuation.TotalValue;
        }

        return new StockOnHand(quantity, value);
    }
}
