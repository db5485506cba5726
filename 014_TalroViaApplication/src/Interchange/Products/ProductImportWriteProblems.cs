using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// The problem keys a product write returns.
/// </summary>
/// <remarks>
/// API contract. The keys are the contract's own strings rather than
/// references to it — application carries no dependency on the interface layer.
/// </remarks>
[EditionFeature(Feature.ProductImport)]
public static class ProductImportWriteProblems
{
    /// <summary>
    /// Each key is the contract's literal string, so changing one changes what callers receive; new
    /// keys also need an entry in All.
    /// </summary>
    public const string Refused = "import.write.refused";
    public const string ApprovalNeeded = "import.write.approval-needed";
    public const string SkuTaken = "import.write.sku-taken";
    public const string BarcodeTaken = "import.write.barcode-taken";
    public const string ProductRefused = "import.write.product-refused";
    public const string TaxonomyFailed = "import.write.taxonomy-failed";
    public const string ParentFailed = "import.write.parent-failed";
    public const string VariantFailed = "import.write.variant-failed";
    public const string PackFailed = "import.write.pack-failed";
    public const string ReorderFailed = "import.write.reorder-failed";
    public const string OpeningFailed = "import.write.opening-failed";
    public const string NoLocation = "import.write.no-location";
    public const string PermissionMissing = "import.write.permission-missing";
    public const string Unexpected = "import.write.unexpected";

    /// <summary>
    /// The GTIN already belongs to another product's variant.
    /// Deliberately separate from <see cref="BarcodeTaken"/>: a barcode that belongs to
    /// another *variant of the same product* is a valid pack barcode, not a conflict.
    /// </summary>
    public const string FamilyRefused = "import.write.family-refused";

    /// <summary>
    /// Lists every key once, in declaration order, with FamilyRefused added last; anything that
    /// checks a returned key against the known set reads this list, so a key missing here is
    /// treated as unknown.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        Refused, ApprovalNeeded, SkuTaken, BarcodeTaken, ProductRefused, TaxonomyFailed,
        ParentFailed, VariantFailed, PackFailed, ReorderFailed, OpeningFailed, NoLocation,
        PermissionMissing, Unexpected, FamilyRefused,
    ];
}
