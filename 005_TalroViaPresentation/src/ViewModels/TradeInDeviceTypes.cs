using System.Collections.Generic;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The device types a take-in recognises by code.</summary>
[EditionFeature(Feature.TradeIn)]
public static class TradeInDeviceTypes
{
    /// <summary>The device types taken in.</summary>
    public static IReadOnlyList<DeviceType> Taken { get; } =
    [
        DeviceType.Phone,
        DeviceType.Laptop,
        DeviceType.OtherElectronics,
    ];

    /// <summary>True for a device type that is taken in.</summary>
    public static bool IsTradeInType(DeviceType type)
    {
        // Must list the same types as Taken; the two are kept apart and nothing ties them.
        return type is DeviceType.Phone or DeviceType.Laptop or DeviceType.OtherElectronics;
    }
}
