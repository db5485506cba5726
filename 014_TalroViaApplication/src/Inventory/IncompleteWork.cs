using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// What the owner still has to complete before it can be sold: the devices and products that
/// are not yet finished, with the total count of each.
/// </summary>
[EditionFeature(Feature.CoreInventory)]
public sealed record IncompleteWork(int DeviceCount,int ProductCount,
    IReadOnlyList<IncompleteDeviceItem> Devices,IReadOnlyList<IncompleteProductItem> Products)
{
    /// <summary>How many things the owner still has to complete.</summary>
    public int Total=>DeviceCount+ProductCount;
}

/// <summary>One device that is not yet complete.</summary>
/// <param name="Gaps">Which facts are missing.</param>
/// <param name="CameIn">When the device was received.</param>
[EditionFeature(Feature.CoreInventory)]
public sealed record IncompleteDeviceItem(Guid SerialUid,string Name,string VariantLabel,string Code,
    DeviceGaps Gaps,DateTimeOffset CameIn);

/// <summary>One product that is not yet complete.</summary>
/// <param name="Gaps">Which facts are missing.</param>
[EditionFeature(Feature.CoreInventory)]
public sealed record IncompleteProductItem(Guid ProductUid,string Name,string Sku,ProductGaps Gaps);
