// ============================================================
//  TalroVia.Domain — Catalog
//  Product.cs
//
//  The business-level item — what the shopkeeper sells.
//
//  Wire FKs (Be=Brand, Cg=Category, Tg=Taxgroup) are resolved to
//  Guids at import time. The domain model never carries a typo code.
// ============================================================

using TalroVia.Core.Devices;
using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Catalog;

/// <summary>
/// A product in the catalog. The business-level sellable. What the
/// shopkeeper calls "Coke" or "iPhone 15 Pro Max".
///
/// Immutable. Mutate via the `with` expression.
///
/// Every wire FK (Be, Cg, Taxgroup typo codes) is resolved to a Guid
/// before this object is constructed.
/// </summary>
public sealed record Product
{
    // ---- Identity ------------------------------------------

    /// <summary>Global product identifier.</summary>
    public required Guid Uid { get; init; }

    // ---- Naming & identification ---------------------------

    /// <summary>Shopkeeper-visible name.</summary>
    public required string Name { get; init; }

    /// <summary>Roman-Urdu alias.</summary>
    public string NameUrdu { get; init; } = string.Empty;

    /// <summary>Print-friendly name for receipts, if distinct.</summary>
    public string ReceiptName { get; init; } = string.Empty;

    /// <summary>
    /// Unit-of-measure code (Pcs, Kg, Ltr, Dz...). Continuous quantities
    /// like 0.500 kg are allowed — see <see cref="IsWeighed"/>.
    /// </summary>
    public required string UnitCode { get; init; }

    // ---- Pricing -------------------------------------------

    /// <summary>Retail (selling) price.</summary>
    public Money? RetailPrice { get; init; }

    /// <summary>True if the price above includes GST.</summary>
    public bool PriceIsTaxInclusive { get; init; }

    /// <summary>Reference cost price, for profit reporting.</summary>
    public Money? CostPrice { get; init; }

    // ---- Codes ---------------------------------------------

    /// <summary>SKU from the supplier's catalog.</summary>
    public string Sku { get; init; } = string.Empty;

    /// <summary>Shopkeeper-internal code.</summary>
    public string ProductCode { get; init; } = string.Empty;

    // ---- Classification (wire FKs resolved) ----------------

    /// <summary>Resolved category FK. Replaces wire Product.Cg typo.</summary>
    public Guid? CategoryUid { get; init; }

    /// <summary>Resolved brand FK. Replaces wire Product.Be typo.</summary>
    public Guid? BrandUid { get; init; }

    /// <summary>Resolved tax-group FK. Replaces wire Product.Taxgroup typo.</summary>
    public Guid? TaxGroupUid { get; init; }

    // ---- Type / Lifecycle ----------------------------------

    /// <summary>Type (Stocked/Service/Composite).</summary>
    public ProductType Type { get; init; } = ProductType.Stocked;

    /// <summary>Lifecycle state. Orthogonal to stock.</summary>
    public ProductState State { get; init; } = ProductState.Active;

    /// <summary>
    /// True if essential fields are missing — pending completion before sale.
    /// </summary>
    public bool IsIncomplete { get; init; }

    /// <summary>
    /// True if quantity is fractional (sold by weight).
    /// </summary>
    public bool IsWeighed { get; init; }

    // ---- Tags / Discovery ----------------------------------

    public IReadOnlyList<string> Tags { get; init; } = [];

    // ---- Display -------------------------------------------

    /// <summary>Long-form description.</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// Short label that prints on the kitchen ticket instead of the full
    /// product name (which appears on the customer receipt). e.g. receipt
    /// "Karak Tea (500ml)" → kitchen "Karak".
    /// </summary>
    public string KitchenName { get; init; } = string.Empty;

    /// <summary>Whether this product can be entered as a custom-entry row.</summary>
    public bool IsLooseSaleAllowed { get; init; }

    /// <summary>Markup percentage in basis points.</summary>
    public int? MarkupBasisPoints { get; init; }

    /// <summary>Floor below which the line should not be sold.</summary>
    public Money? MinSellingPrice { get; init; }

    /// <summary>MRP (Maximum Retail Price).</summary>
    public Money? Mrp { get; init; }

    // ---- Cashier permissions -------------------------------

    /// <summary>If false, the cashier may not change the price of this product.</summary>
    public bool PriceChangeAllowed { get; init; } = true;

    /// <summary>If true, no discount on this product.</summary>
    public bool DiscountProhibited { get; init; }

    /// <summary>True if it should appear on the POS favourites page.</summary>
    public bool IsFavourite { get; init; }

    /// <summary>Hex colour for favourites tile (e.g. "#FFCC00"). Empty = default.</summary>
    public string TileColour { get; init; } = string.Empty;

    // ---- Image (inline BLOB) -------------------------------
    //
    // Held directly on the product row. A small hash travels with it so
    // storage can tell whether cached bytes are still current.

    /// <summary>Decoded image bytes, or null when the product has none.</summary>
    public byte[]? Image { get; init; }

    /// <summary>
    /// Media type for <see cref="Image"/>, usually <c>image/jpeg</c>.
    /// Empty when the product has no image.
    /// </summary>
    public string ImageMediaType { get; init; } = string.Empty;

    /// <summary>
    /// A hash of the image content the catalog vouches for. Empty when
    /// the catalog carries no image.
    /// </summary>
    public string? ImageHash { get; init; } = string.Empty;

    // ---- Perishable / consumable tracking ------------------

    /// <summary>
    /// True when this line is perishable/consumable — it carries a
    /// shelf life and a dated batch.
    /// </summary>
    public bool ExpiryTracked { get; init; }

    /// <summary>
    /// True when this line was received as batches. This may be broader
    /// than <see cref="ExpiryTracked"/>; a batch can carry no expiry date.
    /// </summary>
    public bool BatchTracked { get; init; }

    /// <summary>
    /// True when this line is tracked by batch or by expiry.
    /// </summary>
    public bool TracksConsignments => BatchTracked || ExpiryTracked;

    /// <summary>
    /// Days before expiry at which this line becomes returnable to the
    /// supplier. Null when expiry is not tracked.
    /// </summary>
    public int? ExpiryReturnDays { get; init; }

    /// <summary>
    /// Days before expiry at which this line becomes sellable at a
    /// discount. Null when expiry is not tracked.
    /// </summary>
    public int? ExpiryDiscountDays { get; init; }

    /// <summary>
    /// What an expired batch does to selling. Defaults to
    /// <see cref="ExpiryAction.Block"/>.
    /// </summary>
    public ExpiryAction OnExpiry { get; init; } = ExpiryAction.Block;

    /// <summary>
    /// Whether the supplier takes unsold, within-date stock back.
    /// False means the stock is bought outright.
    /// </summary>
    public bool ReturnableToSupplier { get; init; }

    // ---- Warranty / insurance ------------------------------

    /// <summary>
    /// The warranty this product offers, in whole months: 12 for a
    /// year, 36 for three. Null means no warranty is offered at all,
    /// which is distinct from an explicit zero.
    /// </summary>
    public int? WarrantyMonths { get; init; }

    /// <summary>
    /// What the stated warranty actually covers, verbatim — e.g.
    /// <c>["1 year manufacturing", "1 year accidental", "1 year loss"]</c>.
    /// </summary>
    public IReadOnlyList<WarrantyCover> WarrantyCovers { get; init; } = [];

    /// <summary>
    /// The free text printed after the warranty period, e.g.
    /// <c>"(With Memory)"</c> vs <c>"(Without Memory)"</c>. Kept separate
    /// from <see cref="WarrantyCovers"/> so nothing has to parse it back out.
    /// </summary>
    public string WarrantyTerms { get; init; } = string.Empty;

    // ---- Medicine attributes -------------------------------
    //
    // Plain round-trip data, not FKs.

    /// <summary>Generic (non-brand) name of a medicine.</summary>
    public string GenericName { get; init; } = string.Empty;

    /// <summary>See <see cref="GenericName"/>.</summary>
    public string SaltComposition { get; init; } = string.Empty;

    /// <summary>See <see cref="GenericName"/>.</summary>
    public string Strength { get; init; } = string.Empty;

    /// <summary>See <see cref="GenericName"/>.</summary>
    public string DosageForm { get; init; } = string.Empty;

    /// <summary>See <see cref="GenericName"/>.</summary>
    public string StorageConditions { get; init; } = string.Empty;

    /// <summary>True when the product is flagged as a medicine.</summary>
    public bool IsMedicine { get; init; }

    /// <summary>Whether any drug-specific attribute is populated: generic name, salt,
    /// strength, dosage form, or storage.</summary>
    public bool CarriesMedicineDetails =>
        !string.IsNullOrWhiteSpace(GenericName) ||
        !string.IsNullOrWhiteSpace(SaltComposition) ||
        !string.IsNullOrWhiteSpace(Strength) ||
        !string.IsNullOrWhiteSpace(DosageForm) ||
        !string.IsNullOrWhiteSpace(StorageConditions);

    /// <summary>True when the item is serial-tracked and is either flagged as a medicine
    /// or carries medicine details.</summary>
    public bool IsMedicineAndSerial => (IsMedicine || CarriesMedicineDetails) && SerialTracked;

    // ---- POS / store behaviour -----------------------------

    /// <summary>Shelf slot in the storage hierarchy, held as a path string.</summary>
    public string ShelfLocation { get; init; } = string.Empty;

    // ---- Serial capture ------------------------------------

    /// <summary>How this line is serial-tracked. A SIM has one ICCID slot; a phone
    /// has an IMEI and, for many packages, a second one; groceries have no serial at all.</summary>
    public SerialCaptureMode SerialCaptureMode { get; init; }

    /// <summary>The device type this line expects.</summary>
    public DeviceType DeviceType { get; init; }

    /// <summary>True when the line captures a serial at all.
    /// Derived from <see cref="SerialCaptureMode"/> so the two cannot diverge.</summary>
    public bool SerialTracked => SerialCaptureMode != SerialCaptureMode.Off;

    /// <summary>
    /// True when this line permits a second IMEI at all. Derived, never
    /// stored: it is mode-implied.
    /// </summary>
    public bool OffersSecondImei => SerialCaptureMode
        is SerialCaptureMode.DualRequired or SerialCaptureMode.DualOptional;

    /// <summary>True when the second capture cannot be declined.</summary>
    public bool RequiresSecondImei => SerialCaptureMode == SerialCaptureMode.DualRequired;

    // ---- Hierarchy -----------------------------------------

    /// <summary>Non-null when this product is a variant of a parent.</summary>
    public Guid? ParentUid { get; init; }

    /// <summary>True when this product is a variant of a parent (<see cref="ParentUid"/> is set).</summary>
    public bool IsVariant => ParentUid is not null;

    /// <summary>Variant discriminator key (e.g. "500ml", "330ml"). Populated only when ParentUid is set.</summary>
    public string VariantKey { get; init; } = string.Empty;

    // ---- Derived -------------------------------------------

    /// <summary>True if this product affects stock (i.e. it's a Stocked type).</summary>
    public bool AffectsStock => Type == ProductType.Stocked;

    /// <summary>The name to print — ReceiptName if set, otherwise Name.</summary>
    public string PrintableName => ReceiptName.Length == 0 ? Name : ReceiptName;

    // ---- Factory -------------------------------------------

    /// <summary>
    /// Minimal constructor for hand-written test fixtures.
    /// Returns null when name, unit code or price is missing.
    /// </summary>
    public static Product? Create(Guid uid, string name, Money? price, string unitCode) =>
        string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(unitCode) || price is null
            ? null
            : new Product { Uid = uid, Name = name.Trim(), RetailPrice = price, UnitCode = unitCode };
}
