using TalroVia.Application.Printing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// One transferred product line on a transfer note - display parts only.
/// </summary>
/// <param name="ProductName">The product's display name.</param>
/// <param name="Quantity">The quantity with its unit, already formatted.</param>
/// <param name="BatchNo">The batch number, or <c>null</c> when the line is not batch-tracked.</param>
/// <param name="Expiry">The batch expiry date, or <c>null</c> when none is recorded.</param>
/// <param name="Value">The stock value moved, or <c>null</c> when there is no cost.</param>
/// <param name="SerialNo">The unit IMEI or serial number, or <c>null</c> when not serialised.</param>
[EditionFeature(Feature.StockTransfers)]
public readonly record struct TransferNoteLine(
    string ProductName,
    string Quantity,
    string? BatchNo,
    string? Expiry,
    string? Value,
    string? SerialNo = null);
