/*
 * Holds the problem keys that a bulk create row or product family can carry. Each key is a dotted
 * string under bulk-create, grouped by its middle segment: duplicate, near, new, tax-rate, pack or
 * bought. The family keys share the duplicate segment with the row keys, so grouping by segment
 * alone mixes the two classes.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>Problem keys a bulk create row can carry.</summary>
[EditionFeature(Feature.JsonImportExport)]
public static class BulkCreateProblems
{
    public const string DuplicateNameInShop = "bulk-create.duplicate.name-in-shop";
    public const string DuplicateNameInSheet = "bulk-create.duplicate.name-in-sheet";
    public const string DuplicateSkuInShop = "bulk-create.duplicate.sku-in-shop";
    public const string DuplicateBarcodeInShop = "bulk-create.duplicate.barcode-in-shop";
    public const string NearDuplicateInShop = "bulk-create.near.name-in-shop";
    public const string NearDuplicateSkipped = "bulk-create.near.skipped";
    public const string NewCategory = "bulk-create.new.category";
    public const string NewBrand = "bulk-create.new.brand";
    public const string TaxRateNotMade = "bulk-create.tax-rate.not-made";
    /// <summary>
    /// The carton and box keys match the NeedsBox and OutOfRange states of BulkCreateCartonState by
    /// name.
    /// </summary>
    public const string PackLadder = "bulk-create.pack.ladder";
    public const string CartonNeedsBox = "bulk-create.pack.carton-needs-box";
    /// <summary>
    /// The key string says out-of-range, although the constant says too large; the same holds for
    /// BoxTooLarge.
    /// </summary>
    public const string CartonTooLarge = "bulk-create.pack.carton-out-of-range";
    public const string BoxNeedsStrip = "bulk-create.pack.box-needs-strip";
    public const string BoxTooLarge = "bulk-create.pack.box-out-of-range";
    /// <summary>
    /// Several bought keys share a name with a BulkCreateUnbilledReason member, such as not
    /// stocked, medicine and family heading, while that enum splits tracked into SerialTracked and
    /// LotTracked.
    /// </summary>
    public const string BoughtAndOpeningStock = "bulk-create.bought.and-opening-stock";
    public const string BoughtNotPositive = "bulk-create.bought.not-positive";
    public const string BoughtTooManyDecimals = "bulk-create.bought.too-many-decimals";
    public const string BoughtNeedsCost = "bulk-create.bought.needs-cost";
    public const string BoughtNotStocked = "bulk-create.bought.not-stocked";
    public const string BoughtSerialProduct = "bulk-create.bought.serial-product";
    public const string BoughtTrackedProduct = "bulk-create.bought.tracked-product";
    public const string BoughtMedicine = "bulk-create.bought.medicine";
    public const string BoughtOnFamilyHeading = "bulk-create.bought.family-heading";
    public const string BoughtNotPermitted = "bulk-create.bought.not-permitted";
}

/// <summary>Problem keys a product family in the bulk create sheet can carry.</summary>
[EditionFeature(Feature.JsonImportExport)]
public static class BulkCreateFamilyProblems
{
    public const string FamilyAlreadyHere = "bulk-create.duplicate.family-already-here";
    public const string OptionInSheet = "bulk-create.duplicate.option-in-sheet";
}
