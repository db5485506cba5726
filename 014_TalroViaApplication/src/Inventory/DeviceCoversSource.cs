using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Whose cover a device has today when the unit bought it before mig 027 added
/// its own tracked cover. Derived at read time — no new
/// column — from whether the unit has any cover at all and whether its product
/// covers the device.
/// </summary>
[EditionFeature(Feature.DeviceHistory)]
public enum DeviceCoversSource
{
    /// <summary>No cover in any form.</summary>
    None,

    /// <summary>The unit has its own open cover — the model's own promise, the same notice a value product gets.</summary>
    SaleLine,

    /// <summary>The cover is the product's own — a unit bought or made under it. The tracked-unit data model's own "what if a product said this is a promise too", implemented the way that file describes it rather than the way other notes now disagree about.</summary>
    Product
}
