using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Inventory;

/// <summary>
/// A previously-sold serial's sale: the sale's stable id, the invoice/receipt
/// number printed on the same document, the sale's business date, the
/// customer's name, and the warranty sold with the device.
///
/// It never sees the serial's number, its unit, or its current sale-state.
/// </summary>
[EditionFeature(Feature.SerialNumbers)]
public sealed record SerialSaleFacts(
    Guid SaleUid,
    string BusinessNumber,
    DateOnly BusinessDay,
    string? CustomerName,
    SoldWarranty? Warranty = null)
{
    /// <summary>
    /// The last day of the sold warranty's coverage, if any.
    /// </summary>
    public DateOnly? WarrantyEndsOn => Warranty?.LatestEnd;
}
