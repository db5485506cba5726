using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>Whether a unit is being sent to the supplier, or brought back from them.</summary>
[EditionFeature(Feature.DeviceHistory)]
public enum DeviceSupplierDirection
{
    /// <summary>
    /// The unit goes to the supplier.
    /// </summary>
    Send = 1,
    /// <summary>
    /// The unit comes back from the supplier.
    /// </summary>
    Back = 2
}
