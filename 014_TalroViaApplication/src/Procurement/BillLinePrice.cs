using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// The wholesale unit price a stock-in receipt line is planned or recorded at.
/// </summary>
/// <param name="UnitPrice">The unit's price in the list's own currency.</param>
/// <param name="LineTotal">
/// The line total, when it disagrees with quantity × price.
/// </param>
[EditionFeature(Feature.Stocktake)]
public readonly record struct BillLinePrice(
    Guid ReceiptLineUid,
    Money UnitPrice,
    Money? LineTotal = null);
