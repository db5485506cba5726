/*
 * Which way a device moved between shop and customer: bought, sold or returned.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

[EditionFeature(Feature.DeviceHistory)]
public enum CustomerDeviceDirection
{
    BoughtFromThem = 1,
    SoldToThem = 2,
    ReturnedByThem = 3
}
