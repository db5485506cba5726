using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The kind of business document a device entry belongs to (mig 017) —
/// one value per writer, not one shared string a later reader has to parse
/// back out. Sits beside, rather than replacing, the free-text DocumentType/
/// DocumentLabel names the earlier writers already put there: naming the kind
/// now keeps an unknown future value readable as itself instead of parsed
/// against a word list that does not yet have it.
/// None is what an older mirror returns before its companion migration has
/// run here, and what a caller names when it has no document to attribute to.
/// </summary>
[EditionFeature(Feature.DeviceHistory)]
public enum DeviceDocumentKind
{
    /// <summary>
    /// The zero value: no kind given, or an older mirror.
    /// </summary>
    None = 0,
    Sale = 1,
    SaleReturn = 2,
    GoodsReceipt = 3,
    PurchaseBill = 4,
    PurchaseReturn = 5,
    Adjustment = 6,

    /// <summary>A transfer document — the Transfer table, mig 009, New(6).</summary>
    Transfer = 7,

    /// <summary>A stock count document — the Count table, mig 016, New(18).</summary>
    Count = 8
}
