using System.Globalization;
using System.Runtime.CompilerServices;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Interchange.Products;

/// <summary>A register product an import item may attach to by exact, Unicode-aware name.</summary>
/// <param name="Uid">Ledger identity.</param>
/// <param name="Name">Stored display name.</param>
[EditionFeature(Feature.ProductsBaseNumbersSettingsImports)]
public sealed record ImportKnownProduct(Guid Uid, string Name);

/// <summary>An existing variant identity; a blank or missing UID means none.</summary>
/// <param name="ParentUid">Parent product.</param>
/// <param name="CanonicalKey">Canonical structural variant key.</param>
/// <param name="VariantUid">Persisted ledger identity; blank when unknown or not persisted.</param>
[EditionFeature(Feature.ProductsBaseNumbersSettingsImports)]
public sealed record ImportExistingVariant(Guid ParentUid, string CanonicalKey, Guid VariantUid = default);

/// <summary>
/// What the editor is permitted to do, derived from permissions and the live license with
/// the same snapshot that authorizes commit. Creation may be offered only when committing
/// may authorize it; cost is hidden without cost visibility and ignored at commit unless
/// both cost rights hold; stock adjustment needs all three stock rights.
/// </summary>
/// <param name="CanCreateProducts">Permitted to create products.</param>
/// <param name="CanSeeAndSetCost">Cost is visible and may be set.</param>
/// <param name="CanAdjustStock">Existing-product additions may also adjust stock.</param>
/// <param name="CanCreateCategories">Permitted to create categories in response to unknown tokens.</param>
/// <param name="CanCreateBrands">Permitted to create brands in response to unknown tokens.</param>
/// <param name="CanCreateAttributes">Permitted to create attribute definitions and values.</param>
[EditionFeature(Feature.ProductsBaseNumbersSettingsImports)]
public readonly record struct ImportCapabilities(
    bool CanCreateProducts,
    bool CanSeeAndSetCost,
    bool CanAdjustStock,
    bool CanCreateCategories,
    bool CanCreateBrands,
    bool CanCreateAttributes)
{
    /// <summary>Every creation and adjustment capability - the full owner.</summary>
    public static ImportCapabilities All => new(true, true, true, true, true, true);

    /// <summary>Product creation only: no cost, no stock, no new categories, brands, or attributes.</summary>
    public static ImportCapabilities CreateOnly => new(true, false, false, false, false, false);
}

/// <summary>
/// Register state an import room reads once, so preview reaches no console and classification
/// is cheap. Empty snapshots fit import-capable but structurally empty rooms.
/// </summary>
[EditionFeature(Feature.ProductsBaseNumbersSettingsImports)]
public sealed class ImportSnapshot
{
    /// <summary>The snapshot without any register state - every token is then unknown.</summary>
    public static ImportSnapshot Empty { get; } = new(null, null, null, null, null, null, null, null, null, null, default, 4);

    private readonly Dictionary<string, ImportUnit> unitsByCode;
    private readonly Dictionary<string, List<ImportCategory>> categoriesByName;
    private readonly Dictionary<Guid, ImportCategory> categoriesByUid;
    private readonly Dictionary<string, ImportBrand> brandsByName;
    private readonly Dictionary<string, ImportAttribute> attributesByName;
    // Adoptable groups only (active and not seed-baseline): a baseline or retired group may
    // not become a new product's rate or evidence.
    private readonly Dictionary<string, ImportTaxGroup> taxGroupsByCode;
    private readonly Dictionary<string, ImportTaxGroup> taxGroupsByName;
    private readonly HashSet<string> nameKeys;
    private readonly HashSet<string> existingVariantKeys;
    private readonly Dictionary<string, ImportExistingProduct> existingBySku;
    private readonly Dictionary<string, Guid> knownByName;
    private readonly Dictionary<string, Guid> existingVariantUids;
    private readonly Dictionary<string, Guid> barcodeOwnerByCode;
    /// <summary>UIDs the ledger says carry a picture.</summary>
    private readonly HashSet<Guid> pictured;
    private readonly HashSet<string> shopGtinKeys = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Guid?> ownerByGtin = new(StringComparer.Ordinal);

    /// <summary>
    /// Builds the snapshot; every collection is normalized here - trimmed, deduplicated,
    /// folded - so matching later is simple lookup. <paramref name="defaultLocationUid"/>
    /// is the single location for creation and stock; blank when none exists.
    /// </summary>
    public ImportSnapshot(
        IReadOnlyList<ImportUnit>? units = null,
        IReadOnlyList<ImportCategory>? categories = null,
        IReadOnlyList<ImportBrand>? brands = null,
        IReadOnlyList<ImportAttribute>? attributes = null,
        IReadOnlyList<ImportTaxGroup>? taxGroups = null,
        IEnumerable<string>? productNames = null,
        IEnumerable<string>? productSkus = null,
        IEnumerable<string>? barcodes = null,
        IReadOnlyList<ImportExistingProduct>? existingProducts = null,
        IReadOnlyList<ImportExistingVariant>? existingVariants = null,
        Guid defaultLocationUid = default,
        int moneyDecimalPlaces = 4,
        IReadOnlyList<ImportKnownProduct>? knownProducts = null,
        IReadOnlyDictionary<string, Guid>? barcodeOwners = null,
        IEnumerable<Guid>? productsWithPicture = null)
    {
        // Precision is limited to 0 through 4 places, which matches the default and the Empty
        // snapshot's value; anything outside throws before any state is built.
        ArgumentOutOfRangeException.ThrowIfNegative(moneyDecimalPlaces);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(moneyDecimalPlaces, 4);
        Units = units ?? [];
        Categories = categories ?? [];
        Brands = brands ?? [];
        Attributes = attributes ?? [];
        TaxGroups = taxGroups ?? [];
        ExistingProducts = existingProducts ?? [];
        ExistingVariants = existingVariants ?? [];
        DefaultLocationUid = defaultLocationUid;
        MoneyDecimalPlaces = moneyDecimalPlaces;

        unitsByCode = new(StringComparer.OrdinalIgnoreCase);
        // Codes are registered in a pass of their own before any abbreviation or name, so a unit's
        // code always wins over another unit's abbreviation or name that spells the same text.
        foreach (ImportUnit unit in Units)
        {
            unitsByCode.TryAdd(unit.Code, unit);
        }

        foreach (ImportUnit unit in Units)
        {
            if (unit.Abbreviation.Length > 0)
            {
                unitsByCode.TryAdd(unit.Abbreviation, unit);
                // The plural of the abbreviation is added too, so both "box" and its plural form
                // resolve; TryAdd means an existing code or earlier unit keeps the key.
                unitsByCode.TryAdd(UnitPlural.Of(unit.Abbreviation), unit);
            }

            // Empty abbreviations and names are skipped, so a blank cell can never match a unit.
            if (unit.Name.Length > 0)
            {
                unitsByCode.TryAdd(unit.Name, unit);
            }
        }

        // Names fold (NFKC + ordinal casing); identity always falls back to UID, so a name
        // collision can never merge two register rows - the resolvers already refuse a name
        // held by two or more.
        categoriesByName = new(StringComparer.Ordinal);
        categoriesByUid = [];
        foreach (ImportCategory category in Categories)
        {
            // Categories keep every same-named entry in a bucket rather than the first, so callers
            // can see a name held by two and refuse it; UID lookup is last-wins, which only
            // matters for repeated UIDs.
            categoriesByUid[category.Uid] = category;
            string folded = ImportText.Fold(category.Name);
            if (!categoriesByName.TryGetValue(folded, out List<ImportCategory>? bucket))
            {
                bucket = [];
                categoriesByName[folded] = bucket;
            }

            bucket.Add(category);
        }

        brandsByName = new(StringComparer.Ordinal);
        foreach (ImportBrand brand in Brands)
        {
            brandsByName.TryAdd(ImportText.Fold(brand.Name), brand);
        }

        attributesByName = new(StringComparer.Ordinal);
        foreach (ImportAttribute attribute in Attributes)
        {
            attributesByName.TryAdd(ImportText.Fold(attribute.Name), attribute);
        }

        taxGroupsByCode = new(StringComparer.OrdinalIgnoreCase);
        taxGroupsByName = new(StringComparer.Ordinal);
        foreach (ImportTaxGroup taxGroup in TaxGroups)
        {
            // Groups that are not adopted are left out of both maps, so AdoptedTaxGroup returns
            // null for them even on an exact code.
            if (taxGroup.IsAdopted)
            {
                // Codes compare case-insensitively after trimming, while names are folded and
                // compared ordinally.
                taxGroupsByCode.TryAdd(taxGroup.Code.Trim(), taxGroup);
                taxGroupsByName.TryAdd(ImportText.Fold(taxGroup.Name), taxGroup);
            }
        }

        nameKeys = new(StringComparer.Ordinal);
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        foreach (string name in productNames ?? [])
        {
            // Two forms are kept: folded keys for HasProductNamed, and trimmed case-insensitive
            // names for the exposed ProductNames set.
            nameKeys.Add(ImportText.Fold(name));
            names.Add(name.Trim());
        }

        ProductNames = names;

        knownByName = new(StringComparer.Ordinal);
        foreach (ImportKnownProduct known in knownProducts ?? [])
        {
            knownByName.TryAdd(ImportText.Fold(known.Name), known.Uid);
        }

        HashSet<string> skus = new(StringComparer.OrdinalIgnoreCase);
        foreach (string sku in productSkus ?? [])
        {
            // The emptiness test runs before trimming, so a whitespace-only SKU is added as an
            // empty string.
            if (sku.Length > 0)
            {
                skus.Add(sku.Trim());
            }
        }

        // Records carrying a SKU also carry its ordinal map, so the record tier can classify
        // an update from its row IDENTITY - the SKU is external and may change as an edit.
        existingBySku = new(StringComparer.OrdinalIgnoreCase);
        foreach (ImportExistingProduct product in ExistingProducts)
        {
            if (product.Sku.Length > 0)
            {
                // First record wins for a repeated SKU; its SKU also joins ProductSkus so the
                // exposed set covers SKUs known only from existing products.
                existingBySku.TryAdd(product.Sku.Trim(), product);
                skus.Add(product.Sku.Trim());
            }
        }

        ProductSkus = skus;

        HashSet<string> barcodeSet = new(StringComparer.OrdinalIgnoreCase);
        foreach (string barcode in barcodes ?? [])
        {
            // As with SKUs, whitespace-only barcodes pass this test and are stored trimmed to
            // empty.
            if (barcode.Length > 0)
            {
                barcodeSet.Add(barcode.Trim());
            }
        }

        Barcodes = barcodeSet;

        // The same GTIN often rides in different spellings across sources - bare digits from the
        // shop, ITF-14 packaging from a supplier, legacy DataBar from a label. Ownership is a
        // property of the code, not of its spelling, so a non-exact form of a known barcode is
        // a duplicate, never a new product.
        foreach (string barcode in barcodeSet)
        {
            string? canonical = GtinForms.Canonical(barcode);
            // Codes with no canonical GTIN form stay matchable only by their exact spelling.
            if (canonical is not null)
            {
                shopGtinKeys.Add(canonical);
            }
        }

        existingVariantKeys = new(StringComparer.Ordinal);
        existingVariantUids = new(StringComparer.Ordinal);
        foreach (ImportExistingVariant variant in ExistingVariants)
        {
            // The key joins the parent in "N" format and the canonical key with a U+0001
            // separator, e.g. a 32-hex-digit parent, then U+0001, then "size=M"; the separator
            // keeps parent and key from running together.
            string identity = VariantIdentity(variant.ParentUid, variant.CanonicalKey);
            existingVariantKeys.Add(identity);
            // An empty variant UID still marks the variant as existing, but FindVariantUid then
            // returns null for it.
            if (variant.VariantUid != Guid.Empty)
            {
                existingVariantUids.TryAdd(identity, variant.VariantUid);
            }
        }

        barcodeOwnerByCode = new(StringComparer.OrdinalIgnoreCase);
        // Two parents printing the same GTIN is a GS1 reuse - a shop holding it surfaces in
        // `BarcodeOwnersOf` but neither owns the code, so BOTH spellings of the SAME number must
        // be withdrawn. Keyed by the value read from the spreadsheet: that is where the Bare row
        // and the Qr row agree, and where the Qr row's cell errors. A code claimed by one parent
        // keeps its owner - Bare and Qr of ONE code must still agree.
        //
        // `ownerByGtin` is the canonical-form twin: the dialects store the SAME digits in
        // different CELL TYPES - a 14-digit text code versus the same number as a float
        // (12543768063834) - and trimming cannot equate those. The exact map stays
        // authoritative; the canonical fallback withdraws a contested GTIN under EVERY spelling
        // of the code, which `barcodeOwnerByCode` structurally cannot.
        foreach (KeyValuePair<string, Guid> claim in barcodeOwners ?? new Dictionary<string, Guid>())
        {
            // TryAdd keeps the first owner seen for an exact trimmed spelling; a later claim on
            // the same spelling is dropped, not reported as contested.
            barcodeOwnerByCode.TryAdd(claim.Key.Trim(), claim.Value);
            string? canonical = GtinForms.Canonical(claim.Key.Trim());
            if (canonical is null)
            {
                continue;
            }

            // A canonical GTIN claimed by two different owners is set to null rather than removed,
            // so FindBarcodeOwner returns null for every spelling of it while the key stays known;
            // a third claim by either owner keeps it null, since null never equals a Guid.
            if (!ownerByGtin.TryAdd(canonical, claim.Value) &&
                ownerByGtin[canonical] != claim.Value)
            {
                ownerByGtin[canonical] = null;
            }
        }

        // Null means no product has a picture, so HasPicture is false for every UID.
        pictured = [.. productsWithPicture ?? []];
    }

    /// <summary>The register's unit codes, units first - duplicates are ignored, never fatal.</summary>
    public IReadOnlyList<ImportUnit> Units { get; }

    /// <summary>Existing categories with their register UIDs - the balanced rule's identity key.</summary>
    public IReadOnlyList<ImportCategory> Categories { get; }

    /// <summary>Existing brands.</summary>
    public IReadOnlyList<ImportBrand> Brands { get; }

    /// <summary>Existing attribute definitions.</summary>
    public IReadOnlyList<ImportAttribute> Attributes { get; }

    /// <summary>Adopted tax groups with their evidence ledgers.</summary>
    public IReadOnlyList<ImportTaxGroup> TaxGroups { get; }

    /// <summary>Existing register products with their ordinal maps - record-tier identity.</summary>
    public IReadOnlyList<ImportExistingProduct> ExistingProducts { get; }

    /// <summary>Existing variants with their ordinal maps - record-tier identity.</summary>
    public IReadOnlyList<ImportExistingVariant> ExistingVariants { get; }

    /// <summary>The register's exact product names - guidance tiers only.</summary>
    public IReadOnlySet<string> ProductNames { get; }

    /// <summary>The register's exact SKUs - guidance tiers only.</summary>
    public IReadOnlySet<string> ProductSkus { get; }

    /// <summary>The register's existing barcodes.</summary>
    public IReadOnlySet<string> Barcodes { get; }

    /// <summary>
    /// Whether the barcode (trimmed) names any code the shop holds - in ANY spelling. Barcode
    /// ownership is a property of the GTIN, not of its string form: the same ITF-14 wears Bare,
    /// Qr and Plu forms across dialects, and the exact set alone let a published duplicate slip
    /// past both the in-batch firewall and the commit guard as a second source barcode.
    /// </summary>
    public bool HoldsBarcode(string barcode)
    {
        ArgumentNullException.ThrowIfNull(barcode);
        // The exact set is probed with the trimmed value and case-insensitively, matching how
        // it was built.
        if (Barcodes.Contains(barcode.Trim()))
        {
            return true;
        }

        // Trimming matches how shopGtinKeys were built from trimmed barcodes.
        string? canonical = GtinForms.Canonical(barcode.Trim());
        return canonical is not null && shopGtinKeys.Contains(canonical);
    }

    /// <summary>The ONE location creation and stock use; blank when the install has no location.</summary>
    public Guid DefaultLocationUid { get; }

    /// <summary>
    /// The guidance cap for freshly created products - the money DISPLAY precision (the
    /// register's standard), NOT the storage precision. Import never coins a deeper-precision
    /// system; any until-commit price already above this cap blocks the commit.
    /// </summary>
    public int MoneyDecimalPlaces { get; }

    /// <summary>An existing unit by trimmed code; archived units resolve to null (archived guidance).</summary>
    public ImportUnit? FindUnit(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        // An archived unit still occupies its code, abbreviation and name keys, so it hides any
        // later unit spelled the same instead of falling through to it.
        return unitsByCode.TryGetValue(code.Trim(), out ImportUnit? unit) && !unit.IsArchived ? unit : null;
    }

    /// <summary>Whether the trimmed name is an exact product name - the COST guard's sensitivity cue, never identity.</summary>
    public bool HasProductNamed(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return nameKeys.Contains(ImportText.Fold(name));
    }

    /// <summary>The UID of the live register product with this exact name (trimmed, Unicode-folded); null when none.</summary>
    public Guid? FindProductUidByName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return knownByName.TryGetValue(ImportText.Fold(name), out Guid uid) ? uid : null;
    }

    /// <summary>
    /// The existing product with this exact SKU (trimmed), with its ordinal map; null when
    /// none - a SKU is only an identity once recorded, structurally-empty snapshots included.
    /// </summary>
    public ImportExistingProduct? FindProductBySku(string sku)
    {
        ArgumentNullException.ThrowIfNull(sku);
        return existingBySku.TryGetValue(sku.Trim(), out ImportExistingProduct? existing) ? existing : null;
    }

    /// <summary>Whether the parent already has an active variant with this canonical key (exact, ordinal compare).</summary>
    public bool HasVariant(Guid parentUid, string canonicalKey)
    {
        ArgumentNullException.ThrowIfNull(canonicalKey);
        return existingVariantKeys.Contains(VariantIdentity(parentUid, canonicalKey));
    }

    /// <summary>
    /// The UID of the existing product currently owning the barcode (trimmed, case-insensitive,
    /// codes are never folded); null when no owner or the barcode is blank. Lets the
    /// editor name non-live, unmastered, or unloaded owners the ordinal map cannot see.
    /// </summary>
    public Guid? FindBarcodeOwner(string barcode)
    {
        ArgumentNullException.ThrowIfNull(barcode);
        string trimmed = barcode.Trim();

        // Exact spelling first - the stored CELL TYPE is authoritative - then the
        // spelling-neutral identity, so one held GTIN withdraws its owner under Bare, Qr AND
        // Plu. `HoldsBarcode` already knows the number is held the object below intercepts;
        // the two must tell the same story.
        if (barcodeOwnerByCode.TryGetValue(trimmed, out Guid owner))
        {
            return owner;
        }

        string? canonical = GtinForms.Canonical(trimmed);
        // A contested canonical entry holds null, so this returns null both for no owner and for a
        // GTIN claimed by two parents.
        return canonical is not null && ownerByGtin.TryGetValue(canonical, out Guid? byCanonical)
            ? byCanonical
            : null;
    }

    /// <summary>The existing variant UID when the parent already has a variant with the canonical key; null when absent or unknown.</summary>
    public Guid? FindVariantUid(Guid parentUid, string canonicalKey)
    {
        ArgumentNullException.ThrowIfNull(canonicalKey);
        return existingVariantUids.TryGetValue(VariantIdentity(parentUid, canonicalKey), out Guid variant)
            ? variant
            : null;
    }

    /// <summary>Whether the register product has a picture - the object-tier evidence.</summary>
    public bool HasPicture(Guid productUid) => pictured.Contains(productUid);

    /// <summary>The categories folded to this exact name (empty when none).</summary>
    internal List<ImportCategory> CategoriesNamed(string foldedName)
        => categoriesByName.TryGetValue(foldedName, out List<ImportCategory>? bucket) ? bucket : [];

    /// <summary>The category with this register UID, or null.</summary>
    internal ImportCategory? CategoryByUid(Guid uid)
        => categoriesByUid.TryGetValue(uid, out ImportCategory? category) ? category : null;

    /// <summary>The brand folded to this exact name, or null.</summary>
    internal ImportBrand? BrandNamed(string foldedName)
        => brandsByName.TryGetValue(foldedName, out ImportBrand? brand) ? brand : null;

    /// <summary>The attribute folded to this exact name, or null.</summary>
    internal ImportAttribute? AttributeNamed(string foldedName)
        => attributesByName.TryGetValue(foldedName, out ImportAttribute? attribute) ? attribute : null;

    /// <summary>The adopted tax group with this exact code or folded name, or null.</summary>
    internal ImportTaxGroup? AdoptedTaxGroup(string codeOrName)
    {
        // The code is tried before the name, so a group whose code equals another group's name
        // resolves by code.
        string trimmed = codeOrName.Trim();
        if (taxGroupsByCode.TryGetValue(trimmed, out ImportTaxGroup? byCode))
        {
            return byCode;
        }

        // The name is folded after trimming, matching how taxGroupsByName keys were built.
        return taxGroupsByName.TryGetValue(ImportText.Fold(trimmed), out ImportTaxGroup? byName) ? byName : null;
    }

    /// <summary>The category's slash path - the ONE composition the summary display also uses, so preview and commit agree.</summary>
    internal string PathOf(ImportCategory category)
    {
        // Only one level of parent is joined; a parent UID missing from the snapshot falls back to
        // the bare name.
        if (category.ParentUid is { } parentUid && CategoryByUid(parentUid) is { } parent)
        {
            return CategoryPaths.Join([parent.Name, category.Name]);
        }

        return category.Name;
    }

    private static string VariantIdentity(Guid parentUid, string canonicalKey)
        => parentUid.ToString("N", CultureInfo.InvariantCulture) + "\u0001" + canonicalKey;
}
