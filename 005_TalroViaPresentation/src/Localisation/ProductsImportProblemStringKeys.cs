namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The products import's problem text, <c>products.import.problem.*</c> - domain-owned in
/// English, translated here at the boundary. The domain writes one sentence per problem
/// KEY and fills its named slots, so the SENTENCE never concatenates and the translator
/// sees the whole sentence with markers where the value goes.
///
/// Two problem families are data-driven through their OWN keys rather than through this
/// map:
/// - the category check's verdicts ride <see cref="ProductsCategoryStringKeys"/>, on the
///   slots the domain composed the follow-up clause FROM (so the clause is translated
///   once, and the problem keeps its kind, its fix and its untranslated fallback);
/// - the unknown-unit verdict rides <see cref="ProductsUnitStringKeys"/>, the
///   denominations' own <c>units.unknown</c> (with the slot presentation DISPLAYS,
///   the stored lookup value).
///
/// <see cref="MessageOf"/> maps a KNOWN key onto this resource and any other onto the
/// generic last-resort key, the import error map's own discipline: an untranslated
/// problem falls back to the one generic sentence, never to an internal identifier.
/// The verifications' partition it.
/// </summary>
public static class ProductsImportProblemStringKeys
{
    /// <summary>The last-resort key an unknown problem renders through - English: "That value - {0} - isn't accepted here."</summary>
    public static readonly ResourceKey Generic = ResourceKey.For("import.cell.generic");

    /// <summary>The English fix for the generic last-resort key: "Check what this column is asking."</summary>
    public static readonly ResourceKey GenericFix = ResourceKey.For("import.cell.generic.fix");

    /// <summary>The write-commit refusal - import gap - nine rows got the writer's own Problem texts.</summary>
    public static readonly ResourceKey WriteRefused = ResourceKey.For("import.write.refused");

    /// <summary>The write-commit refusal's English fix.</summary>
    public static readonly ResourceKey WriteRefusedFix = ResourceKey.For("import.write.refused.fix");

    /// <summary>The forced lead's failure - import gap - one row, {0} rows' worth of cells below it.</summary>
    public static readonly ResourceKey WriteParentFailed = ResourceKey.For("import.write.parent-failed");

    /// <summary>The forced lead's failure's English fix.</summary>
    public static readonly ResourceKey WriteParentFailedFix = ResourceKey.For("import.write.parent-failed.fix");

    /// <summary>The mid-group write stop - a FORCED notice, and next time the stop is for a going-missing file or a closing shop.</summary>
    public static readonly ResourceKey WritePartlyCreated = ResourceKey.For("import.write.partly-created");

    /// <summary>The mid-group write stop's English fix.</summary>
    public static readonly ResourceKey WritePartlyCreatedFix = ResourceKey.For("import.write.partly-created.fix");

    /// <summary>
    /// The fix resource is the problem key with this suffix added, e.g. "import.cell.price-bad"
    /// gives "import.cell.price-bad.fix"; Generic and GenericFix do not follow this rule, so a
    /// resource file must hold both spellings for every known key.
    /// </summary>
    private const string FixSuffix = ".fix";

    /// <summary>
    /// The known key's own resource - the problem KEY names it - or
    /// <see cref="Generic"/> for a key this map doesn't carry (a domain key the map
    /// doesn't own, a freeform sentence, or a spelling the service names
    /// differently). Never null, never a blank.
    /// </summary>
    public static ResourceKey MessageOf(string problemKey)
        => IsKnown(problemKey) ? ResourceKey.For(problemKey) : Generic;

    /// <summary>
    /// The known key's own fix resource - its <c>.fix</c> companion - or
    /// <see cref="GenericFix"/> alongside an unknown key, so a folk never sees a fix
    /// naming a translation it doesn't have beside an English sentence.
    /// </summary>
    public static ResourceKey FixOf(string problemKey)
        => IsKnown(problemKey) ? ResourceKey.For(problemKey + FixSuffix) : GenericFix;

    /// <summary>True for a problem key this map owns - the only keys rendered through it.</summary>
    public static bool IsKnown(string problemKey) =>
        problemKey is not null && Known.Contains(problemKey);

    /// <summary>
    /// Every key the domain MAY emit through this map - the one place that enumeration
    /// lives, so the message parity theory (every key the domain writes has a
    /// translation) and the fix parity theory (every <c>.fix</c> resource belongs to a
    /// known key) iterate the same set the map renders through.
    /// </summary>
    public static IReadOnlyCollection<string> All => Known;

    /// <summary>
    /// The problem keys rendered through this map - the import error map's own
    /// discipline (import established pattern): the keys the domain writes whose text differs
    /// from the key, a verification's the partition. (An earlier change cleared the last two
    /// the gap HE routed here from their own maps - the warnings' wording tests that
    /// carried them were twinned by the key's own in the same patch.)
    /// </summary>
    private static readonly HashSet<string> Known = new(StringComparer.Ordinal)
    {
        "import.cell.name-missing",
        "import.cell.name-too-long",
        "import.cell.price-missing",
        "import.cell.price-bad",
        "import.cell.bad-yesno",
        "import.cell.bad-enum",
        "import.cell.bad-money",
        "import.cell.bad-percent",
        "import.cell.bad-quantity",
        "import.cell.bad-integer",
        "import.cell.bad-colour",
        "import.cell.too-many-tags",
        "import.cell.bad-barcode",
        "import.cell.variant-bad-key",
        "import.cell.too-long",
        "import.cell.bad-category",
        "import.cell.category-too-deep",
        "import.cell.no-default-unit",
        "import.cell.unknown-unit",
        "import.cell.too-many-decimals",
        "import.cell.ambiguous-category",
        "import.cell.category-denied",
        "import.cell.category-not-created",
        "import.cell.category-archived",
        "import.cell.category-name-taken",
        "import.cell.brand-denied",
        "import.cell.brand-not-created",
        "import.cell.brand-archived",
        "import.cell.unknown-tax-group",
        "import.cell.sku-taken",
        "import.cell.sku-repeated",
        "import.cell.barcode-taken",
        "import.cell.barcode-repeated",
        "import.warn.cost-ignored",
        "import.cell.min-price-above-price",
        "import.cell.price-above-mrp",
        "import.warn.expiry-days-ignored",
        "import.cell.opening-needs-permission",
        "import.cell.opening-tracked-product",
        "import.cell.opening-serial-product",
        "import.cell.opening-not-stocked",
        "import.cell.serial-not-stocked",
        "import.cell.device-type-missing",
        "import.cell.medicine-with-details",
        "import.cell.medicine-and-serial",
        "import.warn.opening-without-cost",
        "import.warn.markup-mismatch",
        "import.cell.pack-duplicate-factor",
        "import.cell.pack-duplicate-unit",
        "import.cell.pack-incomplete",
        "import.cell.pack-price-below-minimum",
        "import.cell.pack-two-defaults",
        "import.cell.pack-default-unavailable",
        "import.cell.pack-orphan",
        "import.cell.pack-unit-same",
        "import.cell.pack-not-allowed",
        "import.cell.variant-parent-is-variant",
        "import.cell.variant-parent-unknown",
        "import.cell.variant-incomplete",
        "import.cell.attribute-denied",
        "import.cell.variant-not-created",
        "import.cell.variant-axes-differ",
        "import.cell.variant-parent-left-out",
        "import.cell.option-price-missing",
        "import.cell.opening-on-main-product",
        "import.cell.too-many-options",
        "import.cell.family-held-back",
        // The forced-lead write stops - import gap.
        "import.write.refused",
        "import.write.parent-failed",
        "import.write.partly-created",
    };
}
