using Avalonia.Media;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Fonts;

namespace TalroVia.Presentation.Receipts;

// =============================================================================
// Turns Domain catalog, inventory and sales types into the label snapshot.
//
// The lookups are injected as functions rather than services so this stays
// testable without a database. Attribute, value, level and parent-name
// answers are cached per builder.
// =============================================================================
[EditionFeature(Feature.LabelPrinting)]
public sealed class LabelSubjectBuilder
{
    // The attribute code the size fields are read from when no attribute is chosen.
    public const string SizeAttributeCode = "SIZE";

    // The nominal logo side in dots.
    public const int NominalLogoDots = 96;

    private readonly Func<Guid, string> brandName;
    private readonly Func<Guid, string> categoryName;
    private readonly Func<Guid, string> barcodeOf;
    private readonly Func<IReadOnlyCollection<Guid>, IReadOnlyDictionary<Guid, IReadOnlyList<LabelLevel>>>? levelsOf;
    private readonly Func<Guid, IReadOnlyList<VariantCoordinate>> coordinatesOf;
    private readonly Func<Guid, ProductAttribute?> attribute;
    private readonly Func<Guid, ProductAttributeValue?> attributeValue;
    private readonly string businessName;
    private readonly string shopPhone;
    private readonly RoundingMode promotionRounding;
    private readonly Func<Guid, string>? parentNameOf;
    private readonly LabelWeighedSources? weighedSources;
    private readonly Func<int, MonochromeBitmap> logoAtDots;
    // Drawn on the first label and then reused, so a run decodes the logo once.
    private MonochromeBitmap? logo;

    /// <summary>
    /// Levels cached per product uid; a product with no levels holds an empty list, so a later
    /// lookup never queries again.
    /// </summary>
    private readonly Dictionary<Guid, IReadOnlyList<LabelLevel>> knownLevels = [];
    private readonly Dictionary<Guid, ProductAttribute?> knownAttributes = [];
    private readonly Dictionary<Guid, ProductAttributeValue?> knownValues = [];
    private readonly Dictionary<Guid, string> knownParentNames = [];
    /// <summary>
    /// Loaded on the first weighed label and then reused for the life of this builder.
    /// </summary>
    private IReadOnlyList<BarcodeTemplate>? scaleTemplates;

    public LabelSubjectBuilder(
        Func<Guid, string> brandName,
        Func<Guid, string> categoryName,
        Func<Guid, string> barcodeOf,
        Func<Guid, IReadOnlyList<VariantCoordinate>> coordinatesOf,
        Func<Guid, ProductAttribute?> attribute,
        Func<Guid, ProductAttributeValue?> attributeValue,
        string businessName,
        string shopPhone,
        Func<int, MonochromeBitmap> logoAtDots,
        Func<IReadOnlyCollection<Guid>, IReadOnlyDictionary<Guid, IReadOnlyList<LabelLevel>>>? levelsOf = null,
        RoundingMode promotionRounding = RoundingMode.Standard,
        Func<Guid, string>? parentNameOf = null,
        LabelWeighedSources? weighedSources = null)
    {
        ArgumentNullException.ThrowIfNull(brandName);
        ArgumentNullException.ThrowIfNull(categoryName);
        ArgumentNullException.ThrowIfNull(barcodeOf);
        ArgumentNullException.ThrowIfNull(coordinatesOf);
        ArgumentNullException.ThrowIfNull(attribute);
        ArgumentNullException.ThrowIfNull(attributeValue);
        ArgumentNullException.ThrowIfNull(businessName);
        ArgumentNullException.ThrowIfNull(shopPhone);
        ArgumentNullException.ThrowIfNull(logoAtDots);

        this.brandName = brandName;
        this.categoryName = categoryName;
        this.barcodeOf = barcodeOf;
        this.levelsOf = levelsOf;
        this.coordinatesOf = coordinatesOf;
        this.attribute = attribute;
        this.attributeValue = attributeValue;
        this.businessName = businessName;
        this.shopPhone = shopPhone;
        this.promotionRounding = promotionRounding;
        this.parentNameOf = parentNameOf;
        this.weighedSources = weighedSources;
        this.logoAtDots = logoAtDots;
    }

    public LabelSubject Build(
        Product product,
        Batch? batch = null,
        string? categoryNameOverride = null,
        LabelLevel? level = null,
        LinePromotion? promotion = null,
        LabelDevice? device = null,
        Guid? sizeAttributeUid = null,
        LabelNameMode nameMode = LabelNameMode.FullName,
        LabelWeighedInput? weighed = null)
    {
        // The remaining parameters may be null; each null takes the fallback chosen below.
        ArgumentNullException.ThrowIfNull(product);

        // Weighed before the barcode is chosen: a printable weighed label
        // supplies the barcode every rendering below must show.
        var resolvesManually = level is null && device is null;
        var weighedLabel = resolvesManually
            && weighed is { } typed
            ? Weigh(product, typed)
            : null;

        // A weighed label that cannot print does not supply the barcode; the normal resolution
        // order then applies.
        var barcode = weighedLabel is { CanPrint: true }
            ? weighedLabel.Barcode
            // The resolution order: a device's own code wins, then a level's,
            // then the product's own barcode.
            : device is not null ? device.Code : level is not null ? level.Barcode : barcodeOf(product.Uid);
        var size = SizeOf(product, sizeAttributeUid);

        return new LabelSubject(
            product,
            barcode,
            BarcodeGenerator.Classify(barcode.Length > 0 ? barcode : null),
            batch,
            categoryNameOverride
                ?? (product.CategoryUid is { } category ? categoryName(category) : string.Empty),
            businessName,
            logo ??= logoAtDots(NominalLogoDots),
            product.BrandUid is { } brand ? brandName(brand) : string.Empty,
            string.Empty,
            shopPhone,
            string.Empty,
            VariantWordsOf(product),
            level,
            size.Code,
            size.Name,
            level is null && promotion is { } linePromotion
                ? new LabelPromotion(linePromotion, promotionRounding)
                : null,
            device,
            sizeAttributeUid is { } chosen ? AttributeOf(chosen)?.Name ?? string.Empty : string.Empty,

            // The parent's name, only in the family name mode.
            nameMode == LabelNameMode.MainProduct ? MainNameOf(product) : string.Empty,
            weighedLabel);
    }

    // The weighed planner over the injected lookups, or over empty ones
    // when no sources were supplied.
    private WeighedLabel? Weigh(Product product, LabelWeighedInput typed)
    {
        // Without sources the planner still runs, with no unit, no own barcodes and no scale
        // templates.
        if (weighedSources is null)
        {
            return WeighedLabelPlanner.Plan(new WeighedLabelRequest(
                typed, product.RetailPrice, null, [], [], this.promotionRounding));
        }

        // The template set is fetched once; its result is not refreshed for this builder.
        scaleTemplates ??= weighedSources.ScaleTemplates();
        return WeighedLabelPlanner.Plan(new WeighedLabelRequest(
            typed, product.RetailPrice,
            weighedSources.UnitOf(product.UnitCode),
            weighedSources.OwnBarcodesOf(product.Uid),
            scaleTemplates, this.promotionRounding));
    }

    // The parent's name, resolved once per parent.
    private string MainNameOf(Product product)
    {
        // A variant without a parent, or a builder without a parent lookup, yields an empty name
        // and is not cached.
        if (product.ParentUid is not { } parentUid || parentNameOf is null)
        {
            return string.Empty;
        }

        if (!this.knownParentNames.TryGetValue(parentUid, out var name))
        {
            name = parentNameOf(parentUid);
            // The answer is cached as returned, so repeated labels for siblings call the lookup
            // once per parent.
            this.knownParentNames[parentUid] = name;
        }

        return name;
    }

    // THROWS ArgumentNullException — productUids.
    // Resolves the levels of every product not yet known in ONE call;
    // anything not found maps to an empty list so a later LevelsOf is a
    // cache hit that does not re-query.
    public void Prefetch(IEnumerable<Guid> productUids)
    {
        ArgumentNullException.ThrowIfNull(productUids);
        if (levelsOf is null)
        {
            return;
        }

        // Distinct so a uid repeated in the input is asked for once; already cached uids are left
        // out.
        var missing = productUids.Distinct().Where(uid => !knownLevels.ContainsKey(uid)).ToArray();
        if (missing.Length == 0)
        {
            return;
        }

        var resolved = levelsOf(missing);
        foreach (var uid in missing)
        {
            // An uid the lookup did not answer maps to an empty list, so it counts as known and is
            // not asked for again.
            knownLevels[uid] = resolved.TryGetValue(uid, out var levels) ? levels : [];
        }
    }

    public IReadOnlyList<LabelLevel> LevelsOf(Product product)
    {
        ArgumentNullException.ThrowIfNull(product);
        // A single-product prefetch is a no-op when already cached, and when levelsOf is null the
        // result is always empty.
        Prefetch([product.Uid]);
        return knownLevels.TryGetValue(product.Uid, out var levels) ? levels : [];
    }

    // The current level with the held one's identity, else the held copy
    // marked as withdrawn.
    public LabelLevel Refresh(Product product, LabelLevel held)
    {
        ArgumentNullException.ThrowIfNull(held);
        // Matched on PackUid alone; other fields of the held level are replaced by the current
        // ones.
        return LevelsOf(product).FirstOrDefault(current => current.PackUid == held.PackUid)
               ?? held.AsWithdrawn();
    }

    // Resolves a level by its packaging identity alone.
    public LabelLevel Resolve(Product product, Guid packUid)
    {
        return Refresh(product, new(packUid, string.Empty, 0, null, string.Empty, LabelLevelProblem.Withdrawn));
    }

    private (string Code, string Name) SizeOf(Product product, Guid? chosen)
    {
        // A product with no variant key has no coordinates worth reading, so the lookup is
        // skipped.
        if (product.VariantKey.Length == 0)
        {
            return (string.Empty, string.Empty);
        }

        foreach (var coordinate in coordinatesOf(product.Uid))
        {
            if (chosen is { } selected)
            {
                // With a chosen attribute only its coordinate counts; the SIZE code is never
                // consulted.
                if (coordinate.AttributeUid != selected)
                {
                    continue;
                }

                var value = ValueOf(coordinate.ValueUid);
                // The chosen path returns LabelCode as is, even when empty, while the SIZE path
                // falls back to Code.
                return value is null ? (string.Empty, string.Empty) : (value.LabelCode, value.Name);
            }

            var dimension = AttributeOf(coordinate.AttributeUid);
            if (dimension is not null
                && string.Equals(dimension.Code, SizeAttributeCode, StringComparison.OrdinalIgnoreCase)
                && ValueOf(coordinate.ValueUid) is { } size)
            {
                // First matching SIZE coordinate wins; later ones are ignored.
                return (size.LabelCode.Length > 0 ? size.LabelCode : size.Code, size.Name);
            }
        }

        return (string.Empty, string.Empty);
    }

    private ProductAttribute? AttributeOf(Guid uid)
    {
        // Null answers are cached too, so a missing attribute is not re-queried.
        if (!knownAttributes.TryGetValue(uid, out var value))
        {
            value = attribute(uid);
            knownAttributes[uid] = value;
        }

        return value;
    }

    private ProductAttributeValue? ValueOf(Guid uid)
    {
        if (!knownValues.TryGetValue(uid, out var value))
        {
            value = attributeValue(uid);
            knownValues[uid] = value;
        }

        return value;
    }

    // In the attributes' display order, never alphabetical.
    private string VariantWordsOf(Product product)
    {
        if (product.VariantKey.Length == 0)
        {
            return string.Empty;
        }

        var parts = new List<(int Order, Guid Attribute, string Value)>();
        foreach (var coordinate in coordinatesOf(product.Uid))
        {
            // Values without a name are skipped rather than leaving an empty slot between
            // separators.
            if (ValueOf(coordinate.ValueUid) is not { Name.Length: > 0 } value)
            {
                continue;
            }

            // An attribute with no record sorts last.
            var order = AttributeOf(coordinate.AttributeUid)?.DisplayOrder ?? int.MaxValue;
            parts.Add((order, coordinate.AttributeUid, value.Name));
        }

        // Attribute uid breaks ties in display order so the word order stays stable between runs.
        // Example: orders 2 "Red" and 1 "Large" give "Large / Red".
        return string.Join(" / ", parts.OrderBy(each => each.Order).ThenBy(each => each.Attribute).Select(each => each.Value));
    }
}

// =============================================================================
// The injected lookups weighed planning may need — all of them or none.
//
// UnitOf is the unit catalog lookup, OwnBarcodesOf is every barcode the
// product already owns, and ScaleTemplates is the scale barcode set.
// =============================================================================
[EditionFeature(Feature.LabelPrinting)]
public sealed record LabelWeighedSources(
    Func<string, UnitDefinition?> UnitOf,
    Func<Guid, IReadOnlyList<string>> OwnBarcodesOf,
    Func<IReadOnlyList<BarcodeTemplate>> ScaleTemplates);
