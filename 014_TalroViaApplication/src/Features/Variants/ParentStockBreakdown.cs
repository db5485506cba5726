using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Features.Variants;

/// <summary>
/// One variant of the parent product, as the stock breakdown lists it beside the parent's own
/// on-hand.
/// </summary>
[EditionFeature(Feature.Variants)]
public sealed record ParentStockVariant(Guid Uid, string Name, string Sku);

/// <summary>
/// One location's part of the breakdown — its lot rows, its serial unit rows and the plain
/// remainder of its on-hand that neither covers. A location with none of this product shows
/// none at all.
/// </summary>
[EditionFeature(Feature.Variants)]
public sealed record ParentStockPlace(
    Guid LocationUid,
    string LocationName,
    Quantity Plain,
    IReadOnlyList<ParentStockLot> Lots,
    IReadOnlyList<ParentStockUnit> Units);

/// <summary>
/// The whole <b>Product Stock-Unit Breakdown</b> — one product's on-hand, location by location,
/// in its own unit, beside the variants that belong to it.
/// </summary>
[EditionFeature(Feature.Variants)]
public sealed record ParentStockBreakdown(
    Guid ProductUid,
    string Name,
    Unit OwnUnit,
    Unit BaseUnit,
    bool TracksLots,
    bool TracksUnits,
    IReadOnlyList<ParentStockPlace> Places,
    IReadOnlyList<ParentStockVariant> Variants)
{
    /// <summary>
    /// The on-hand summed over every location's plain remainder, lots and serial units (one base
    /// unit each); a negative remainder or lot counts as zero.
    /// </summary>
    public Quantity NotOnAnyVariant
    {
        get
        {
            // The sum is kept in the base unit, the unit the view operation builds Plain and lot
            // quantities in.
            var sum = Quantity.Zero(BaseUnit);
            foreach (var place in Places)
            {
                // A place whose lot rows and serial units exceed its on-hand carries a negative
                // Plain; counting it as zero keeps that shortfall from cancelling stock counted at
                // other places.
                sum += place.Plain.ScaledUnits > 0 ? place.Plain : Quantity.Zero(BaseUnit);
                foreach (var lot in place.Lots)
                {
                    // Lots are clamped the same way, though the view operation only adds lots with
                    // a positive quantity.
                    sum += lot.Quantity.ScaledUnits > 0 ? lot.Quantity : Quantity.Zero(BaseUnit);
                }
                // Each serial unit counts one base unit, so three held units add 3.
                sum += Quantity.FromDecimal(place.Units.Count, BaseUnit);
            }
            return sum;
        }
    }
}
