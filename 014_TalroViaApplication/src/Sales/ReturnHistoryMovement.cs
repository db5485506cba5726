/*
 * Records a product moved at a location, its quantity in scaled units, and when it occurred.
 */
namespace TalroVia.Application.Sales;

public sealed record ReturnHistoryMovement(
    string Product,
    Guid LocationUid,
    long QuantityScaledUnits,
    DateTimeOffset OccurredAtUtc);
