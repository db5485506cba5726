/*
 * Where a device ended up: in shop, sold, written off or returned to supplier.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

[EditionFeature(Feature.DeviceHistory)]
public enum DeviceRoundOutcome
{
    InShop = 1,
    Sold = 2,
    WrittenOff = 3,
    ReturnedToSupplier = 4
}
