/*
 * Records hold a product's lot and serial-unit panels, with their counts and stock totals.
 */
namespace TalroVia.Application.Catalog;

public sealed record ProductLots(
    IReadOnlyList<ProductLotDetail> Lots,
    int Count,
    decimal OnHand,
    decimal Sellable);

public sealed record ProductUnits(
    IReadOnlyList<ProductUnitDetail> Units,
    int Count);
