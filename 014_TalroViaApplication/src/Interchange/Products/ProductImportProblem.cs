/*
 * Defines the product-import problem kinds as string codes, with one catalogue row per code giving
 * its severity, whether the fill-in may write the cell, and a documentation reference. The private
 * Catalogue array pairs each constant with its rule through the Error and Warning helpers. Find
 * turns a code back into its row by a linear ordinal scan, and All hands out the array in
 * catalogue order. A new code needs both a constant and a catalogue row; without the row, Find
 * returns null for it.
 */
namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// One problem kind a product-import cell can raise — a code and a default rule.
/// The re-import substitute and the code a fix maps notes onto are built from these.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(Core.Editions.Feature.ProductImport)]
public sealed record ProductImportProblem(string Key, CellIssueSeverity Severity, bool Fixable, string DocumentedIn);

/// <summary>
/// The problem kinds a product-import cell can raise. <see cref="ProductImportProblem.Fixable"/> is the
/// "which cells can the fill-in write" rule, checked against the file.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(Core.Editions.Feature.ProductImport)]
public static class ProductImportProblems
{
    /// <summary>
    /// Find compares codes ordinally and case-sensitively, so the exact spelling of each value is
    /// its identity. Renaming a value changes which existing key strings still match a row.
    /// </summary>
    public const string NameMissing = "import.cell.name-missing";
    public const string NameTooLong = "import.cell.name-too-long";
    public const string PriceMissing = "import.cell.price-missing";
    public const string PriceBad = "import.cell.price-bad";
    public const string BadYesNo = "import.cell.bad-yesno";
    public const string BadEnum = "import.cell.bad-enum";
    public const string BadMoney = "import.cell.bad-money";
    public const string BadPercent = "import.cell.bad-percent";
    public const string BadQuantity = "import.cell.bad-quantity";
    public const string BadInteger = "import.cell.bad-integer";
    public const string BadColour = "import.cell.bad-colour";
    public const string TooManyTags = "import.cell.too-many-tags";
    public const string BadBarcode = "import.cell.bad-barcode";
    public const string VariantBadKey = "import.cell.variant-bad-key";
    public const string TooLong = "import.cell.too-long";
    public const string BadCategory = "import.cell.bad-category";
    public const string CategoryTooDeep = "import.cell.category-too-deep";
    public const string NoDefaultUnit = "import.cell.no-default-unit";
    public const string UnknownUnit = "import.cell.unknown-unit";
    public const string TooManyDecimals = "import.cell.too-many-decimals";
    public const string AmbiguousCategory = "import.cell.ambiguous-category";
    public const string CategoryDenied = "import.cell.category-denied";
    public const string CategoryNotCreated = "import.cell.category-not-created";
    public const string CategoryArchived = "import.cell.category-archived";
    public const string CategoryNameTaken = "import.cell.category-name-taken";
    public const string BrandDenied = "import.cell.brand-denied";
    public const string BrandNotCreated = "import.cell.brand-not-created";
    public const string BrandArchived = "import.cell.brand-archived";
    public const string UnknownTaxGroup = "import.cell.unknown-tax-group";
    public const string SkuTaken = "import.cell.sku-taken";
    public const string SkuRepeated = "import.cell.sku-repeated";
    public const string BarcodeTaken = "import.cell.barcode-taken";
    public const string BarcodeRepeated = "import.cell.barcode-repeated";
    /// <summary>
    /// Codes under import.warn. are exactly the ones built with Warning in the catalogue, and every
    /// import.cell. code is built with Error. Keeping that pattern lets the prefix keep telling a
    /// code's severity.
    /// </summary>
    public const string CostIgnored = "import.warn.cost-ignored";
    public const string MinPriceAbovePrice = "import.cell.min-price-above-price";
    public const string PriceAboveMrp = "import.cell.price-above-mrp";
    public const string ExpiryDaysIgnored = "import.warn.expiry-days-ignored";
    public const string OpeningNeedsPermission = "import.cell.opening-needs-permission";
    public const string OpeningTrackedProduct = "import.cell.opening-tracked-product";
    public const string OpeningSerialProduct = "import.cell.opening-serial-product";
    public const string OpeningNotStocked = "import.cell.opening-not-stocked";
    public const string SerialNotStocked = "import.cell.serial-not-stocked";
    /// <summary>
    /// The catalogue lists DeviceTypeMissing ahead of MedicineWithDetails and MedicineAndSerial, so
    /// the order All returns is not the declaration order here.
    /// </summary>
    public const string MedicineWithDetails = "import.cell.medicine-with-details";
    public const string MedicineAndSerial = "import.cell.medicine-and-serial";
    public const string DeviceTypeMissing = "import.cell.device-type-missing";
    public const string OpeningWithoutCost = "import.warn.opening-without-cost";
    public const string MarkupMismatch = "import.warn.markup-mismatch";
    public const string PackDuplicateFactor = "import.cell.pack-duplicate-factor";
    public const string PackDuplicateUnit = "import.cell.pack-duplicate-unit";
    public const string PackIncomplete = "import.cell.pack-incomplete";
    public const string PackTwoDefaults = "import.cell.pack-two-defaults";
    /// <summary>
    /// The catalogue places PackPriceBelowMinimum before PackTwoDefaults. It is one of the pack
    /// codes the fill-in cannot write.
    /// </summary>
    public const string PackPriceBelowMinimum = "import.cell.pack-price-below-minimum";
    public const string PackDefaultUnavailable = "import.cell.pack-default-unavailable";
    public const string PackOrphan = "import.cell.pack-orphan";
    public const string PackUnitSame = "import.cell.pack-unit-same";
    public const string PackNotAllowed = "import.cell.pack-not-allowed";
    public const string VariantParentIsVariant = "import.cell.variant-parent-is-variant";
    public const string VariantParentUnknown = "import.cell.variant-parent-unknown";
    public const string VariantIncomplete = "import.cell.variant-incomplete";
    public const string AttributeDenied = "import.cell.attribute-denied";
    public const string VariantNotCreated = "import.cell.variant-not-created";
    public const string VariantAxesDiffer = "import.cell.variant-axes-differ";
    public const string OptionPriceMissing = "import.cell.option-price-missing";
    public const string OpeningOnMainProduct = "import.cell.opening-on-main-product";
    public const string TooManyOptions = "import.cell.too-many-options";
    public const string FamilyHeldBack = "import.cell.family-held-back";
    /// <summary>
    /// Declared last, but placed before OptionPriceMissing in the catalogue. Like the four rows
    /// that follow it there, it is not fixable.
    /// </summary>
    public const string VariantParentLeftOut = "import.cell.variant-parent-left-out";

    /// <summary>Every problem kind, in catalogue order.</summary>
    public static IReadOnlyList<ProductImportProblem> All => Catalogue;

    /// <summary>
    /// The problem a code names, or <c>null</c> for an unknown code.
    /// </summary>
    public static ProductImportProblem? Find(string key)
    {
        // A null key throws instead of returning null, so null is never treated as an unknown
        // code.
        ArgumentNullException.ThrowIfNull(key);
        // Linear scan over the catalogue. A lookup costs up to one comparison per row, and a
        // caller resolving many cells pays that cost on each call.
        foreach (ProductImportProblem problem in Catalogue)
        {
            // Because the comparison is ordinal, a key such as "Import.cell.name-missing" or one
            // with a trailing space finds nothing. If two rows ever shared a key, the first in
            // catalogue order would win.
            if (string.Equals(problem.Key, key, StringComparison.Ordinal)) return problem;
        }
        // An unknown code yields null, which leaves the decision on how to report it to the
        // caller.
        return null;
    }

    /// <summary>
    /// Builds an Error row with fixability chosen per code: for example, NameMissing passes false
    /// and BadYesNo passes true.
    /// </summary>
    private static ProductImportProblem Error(string key, bool fixable, string documentedIn) => new(key, CellIssueSeverity.Error, fixable, documentedIn);

    /// <summary>
    /// This helper always sets Fixable to true, so every warning row is fixable. A non-fixable
    /// warning would have to be built with the record constructor directly.
    /// </summary>
    private static ProductImportProblem Warning(string key, string documentedIn) => new(key, CellIssueSeverity.Warning, Fixable: true, documentedIn);

    /// <summary>
    /// Initialised once per type. The keys are const values and are already fixed when this
    /// initialiser runs. Each constant above has exactly one row here, with no key repeated, and
    /// this array's order is what All exposes.
    /// </summary>
    private static readonly ProductImportProblem[] Catalogue =
    {
        Error(NameMissing, fixable: false, "§3"),
        Error(NameTooLong, fixable: false, "§3"),
        Error(PriceMissing, fixable: false, "§3, §4.4"),
        Error(PriceBad, fixable: false, "§3, §4.4"),
        Error(BadYesNo, fixable: true, "§3"),
        Error(BadEnum, fixable: true, "§3"),
        Error(BadMoney, fixable: true, "§4.4"),
        Error(BadPercent, fixable: true, "§3 (G4)"),
        Error(BadQuantity, fixable: true, "§4.4"),
        Error(BadInteger, fixable: true, "§3"),
        Error(BadColour, fixable: true, "§3"),
        Error(TooManyTags, fixable: true, "§3"),
        Error(BadBarcode, fixable: true, "§3 (CAT-BAR-001)"),
        Error(VariantBadKey, fixable: true, "§2.3 (G3)"),
        Error(TooLong, fixable: true, "§3"),
        Error(BadCategory, fixable: true, "§5.3"),
        Error(CategoryTooDeep, fixable: true, "§5.3 (CAT-CAT-001)"),
        Error(NoDefaultUnit, fixable: false, "§3, §4.4"),
        Error(UnknownUnit, fixable: true, "§3, §4.3, §4.4 (R1)"),
        Error(TooManyDecimals, fixable: true, "§6.1 (X-MON-02)"),
        Error(AmbiguousCategory, fixable: true, "§5.3"),
        Error(CategoryDenied, fixable: true, "§2.3 (G12)"),
        Error(CategoryNotCreated, fixable: true, "§4.3"),
        Error(CategoryArchived, fixable: true, "§5.3"),
        Error(CategoryNameTaken, fixable: true, "§5.3 (CAT-CAT-001)"),
        Error(BrandDenied, fixable: true, "§2.3 (G12)"),
        Error(BrandNotCreated, fixable: true, "§4.3"),
        Error(BrandArchived, fixable: true, "§5.3"),
        Error(UnknownTaxGroup, fixable: true, "§3 (ADR-0038)"),
        Error(SkuTaken, fixable: true, "§2.3 (G8)"),
        Error(SkuRepeated, fixable: true, "§2.3 (G8)"),
        Error(BarcodeTaken, fixable: true, "§2.3 (G8, CAT-BAR-002)"),
        Error(BarcodeRepeated, fixable: true, "§2.3 (G8, CAT-BAR-002)"),
        Warning(CostIgnored, "§6.3"),
        Error(MinPriceAbovePrice, fixable: true, "§3"),
        Error(PriceAboveMrp, fixable: false, "§3 (CAT-PRC-001)"),
        Warning(ExpiryDaysIgnored, "§3"),
        Error(OpeningNeedsPermission, fixable: true, "§6.3"),
        Error(OpeningTrackedProduct, fixable: true, "§3 (INV-BAT-008)"),
        Error(OpeningSerialProduct, fixable: true, "§3 (INV-SER-002)"),
        Error(OpeningNotStocked, fixable: true, "§3 (CAT-PRD-006)"),
        Error(SerialNotStocked, fixable: true, "§3 (INV-SER-001, CAT-BLK-043)"),
        Error(DeviceTypeMissing, fixable: false, "§3 (INV-SER-017, CAT-BLK-043)"),
        Error(MedicineWithDetails, fixable: false, "§3 (FEAT-CAT-042, CAT-PRD-028)"),
        Error(MedicineAndSerial, fixable: false, "§3 (CAT-PRD-040)"),
        Warning(OpeningWithoutCost, "§2.3 (G5)"),
        Warning(MarkupMismatch, "§2.3 (G4)"),
        Error(PackDuplicateFactor, fixable: true, "§2.3 (G2, FEAT-CAT-027 BR4)"),
        Error(PackDuplicateUnit, fixable: true, "§2.3 (G2, FEAT-CAT-027 BR4)"),
        Error(PackIncomplete, fixable: true, "§2.3 (G2, FEAT-CAT-027 BR6)"),
        Error(PackPriceBelowMinimum, fixable: false, "§3 (CAT-PRC-001)"),
        Error(PackTwoDefaults, fixable: true, "§2.3 (G2, FEAT-CAT-027 BR5)"),
        Error(PackDefaultUnavailable, fixable: true, "§2.3 (G2, FEAT-CAT-027 BR5)"),
        Error(PackOrphan, fixable: false, "§2.3 (G2)"),
        Error(PackUnitSame, fixable: true, "§2.3 (G2, FEAT-CAT-027 BR1)"),
        Error(PackNotAllowed, fixable: true, "§2.3 (G2, FEAT-CAT-027 BR1)"),
        Error(VariantParentIsVariant, fixable: true, "§2.3 (G3)"),
        Error(VariantParentUnknown, fixable: true, "§2.3 (G3)"),
        Error(VariantIncomplete, fixable: true, "§2.3 (G3)"),
        Error(AttributeDenied, fixable: true, "§2.3 (G12)"),
        Error(VariantNotCreated, fixable: true, "§4.3"),
        Error(VariantAxesDiffer, fixable: true, "§2.3 (G3)"),
        Error(VariantParentLeftOut, fixable: false, "§4.4"),
        Error(OptionPriceMissing, fixable: false, "CAT-BLK-052"),
        Error(OpeningOnMainProduct, fixable: false, "CAT-BLK-049"),
        Error(TooManyOptions, fixable: false, "CAT-BLK-048"),
        Error(FamilyHeldBack, fixable: false, "CAT-BLK-051"),
    };
}
