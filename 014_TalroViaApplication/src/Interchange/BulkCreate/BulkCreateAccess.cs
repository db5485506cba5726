using TalroVia.Application.Interchange.Products;
using TalroVia.Application.Settings;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>What the person downloading may see, decided once from what they may do. It
/// answers two different questions: what a shared file must not reveal to them, which does
/// not depend on the operation, and what the downloaded sheet is configured for, which
/// does. The grid reads the filtered view of what this answers.</summary>
[EditionFeature(Feature.ProductImportExport)]
public readonly record struct BulkCreateAccess(
    bool CanViewCost,
    bool CanAdjustStock,
    bool CanManageLevels,
    bool ShowsMedicine,
    ImportEditionView View,
    BusinessType Type = BusinessType.Unspecified,
    DeviceType StartingDevice = DeviceType.None,
    bool Variants = false,
    bool PriceChangeAllowedByDefault = true,
    bool CanRecordPurchase = false)
{
    /// <summary>True when this product starts with a device, so the unit it is sold in is
    /// learned from those rows.</summary>
    public bool StartsWithDevice => StartingDevice != DeviceType.None && View.Serials;

    /// <summary>
    /// Maps each need to the capability it rests on; any need not listed here, including one added
    /// later, is refused rather than granted. Pack stock needs both packs in the edition and the
    /// right to adjust stock, and recording a purchase also needs the right to view cost, so a role
    /// that can record purchases but not see cost never receives those columns.
    /// </summary>
    public bool Allows(BulkCreateNeed need) => need switch
    {
        BulkCreateNeed.None         => true,
        BulkCreateNeed.ViewCost     => CanViewCost,
        BulkCreateNeed.AdjustStock  => CanAdjustStock,
        BulkCreateNeed.ManageLevels => CanManageLevels,
        BulkCreateNeed.Batches      => View.Batches,
        BulkCreateNeed.Packs        => View.Packs,
        BulkCreateNeed.PackStock    => View.Packs && CanAdjustStock,
        BulkCreateNeed.Serials      => View.Serials,
        BulkCreateNeed.Variants     => Variants,
        BulkCreateNeed.RecordPurchase => CanRecordPurchase && CanViewCost,
        _ => false,
    };
}
