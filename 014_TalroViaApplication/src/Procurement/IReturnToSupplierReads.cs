using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Procurement;

/// <summary>
/// What a supplier return shows: the lines a receipt was booked against and what remains of each, so
/// the list the operator ticks down offers only what can be sent back.
/// </summary>
[EditionFeature(Feature.ReturnToSupplier)]
public interface IReturnToSupplierReads
{
    /// <summary>
    /// The receipt's lines with their returnable remainder, or null when there is no such receipt.
    /// </summary>
    ReturnableReceipt? Returnable(Guid receiptUid);
    /// <summary>
    /// Every return already booked against the receipt.
    /// </summary>
    IReadOnlyList<ReturnToSupplier> ReturnsOf(Guid receiptUid);

    /// <summary>
    /// Current stock of a product at a location, or null when none is held.
    /// </summary>
    StockAtLocation? StockAt(Guid productUid, Guid locationUid);
}

/// <summary>
/// What the receipt records against one of its lines, with the quantity standing between it and being
/// returned: everything already sent back across the receipt's returns.
/// </summary>
[EditionFeature(Feature.ReturnToSupplier)]
public sealed record ReturnableItem(
    Guid LineUid,
    Guid CostComponentUid,
    Guid? VatComponentUid,
    Guid ProductUid,
    decimal Quantity,
    decimal ReturnedQuantity,
    long LineCost);
