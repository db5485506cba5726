using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>
/// Columnar view over one catalog snapshot for the bulk-edit sheet's
/// filtering. Pure projection of <see cref="ProductListSnapshot"/>:
/// categories, brands and option values are interned to integer codes in
/// document order, and every regular, non-parent product row carries its
/// category code, brand code, stock bits and option-value codes.
///
/// <para>Scoped derivation — <see cref="Scoped(IReadOnlySet{Guid})"/> —
/// narrows the columnar input to a known member set and derives a sibling
/// index over just it. The derived index KEEPS the basis's category, brand,
/// and option-value code space verbatim (unused codes simply never match),
/// while product row positions renumber — they index only this scoped
/// context.</para>
///
/// <para><see cref="Facets"/> and <see cref="Resolve"/> evaluate every
/// product through the same compiled selection, so the sheet's counts and
/// its resolved set never diverge.</para>
/// </summary>
[EditionFeature(Feature.BulkEdit)]
public sealed class BulkEditFilterIndex
{
    /// <summary>
    /// Separate bits let one row match several stock filters and let a filter combine them with a
    /// single AND.
    /// </summary>
    private const int InStockBit = 1, LowBit = 2, OutBit = 4;
    private static readonly int[] NoValues = [];

    // ── Products: this index's rows, carrying full-space codes. ─────────

    private readonly Guid[] productUids;
    private readonly bool[] archived;

    private readonly int[] categoryOf, brandOf;
    private readonly byte[] stockBits;

    /// <summary>Product i's option-value codes.</summary>
    private readonly int[][] valuesOf;

    // ── Full-space code tables. ─────────────────────────────────────────

    /// <summary>Category ids in snapshot document order; a category's code
    /// is its position here.</summary>
    private readonly Guid[] categoryUids;

    /// <summary>Category i's ancestors as codes, self first. Scoped indexes
    /// share these arrays.</summary>
    private readonly int[][] categoryChain;

    /// <summary>May this category appear in the category facets? False for
    /// archived categories and, in a scoped index, for categories no member
    /// uses.</summary>
    private readonly bool[] categoryOffered;
    private readonly Dictionary<Guid, int> categoryIndex;

    private readonly Guid[] brandUids;
    private readonly Dictionary<Guid, int> brandIndex;

    private readonly Guid[] valueUids;

    /// <summary>Attribute ordinal per value code: codes are handed out per
    /// attribute in catalog group order.</summary>
    private readonly int[] valueAttribute;
    private readonly Dictionary<Guid, int> valueIndex;
    private readonly Dictionary<Guid, int> attributeIndex;

    /// <summary>Width of a selection's per-attribute stamp array: the
    /// attribute count of the built index, carried over unchanged by
    /// <see cref="Scoped"/>.</summary>
    private readonly int attributeSlots;

    private BulkEditFilterIndex(
        IReadOnlyList<ProductListCategory> categories,
        IReadOnlyList<ProductListBrand> brands,
        IReadOnlyList<BulkEditOptionGroup> attributes,
        Guid[] productUids, bool[] archived,
        int[] categoryOf, int[] brandOf, byte[] stockBits,
        int[][] valuesOf, int[][] categoryChain,
        Guid[] categoryUids, bool[] categoryOffered,
        Dictionary<Guid, int> categoryIndex,
        Guid[] brandUids, Dictionary<Guid, int> brandIndex,
        Guid[] valueUids, int[] valueAttribute, Dictionary<Guid, int> valueIndex,
        Dictionary<Guid, int> attributeIndex, int attributeSlots = -1)
    {
        // Default = full attribute set; Scoped passes its own width.
        this.attributeSlots = attributeSlots < 0 ? attributes.Count : attributeSlots;
        Categories = categories; Brands = brands; Attributes = attributes;
        this.productUids = productUids; this.archived = archived;
        this.categoryOf = categoryOf; this.brandOf = brandOf; this.stockBits = stockBits;
        this.valuesOf = valuesOf; this.categoryChain = categoryChain;
        this.categoryUids = categoryUids; this.categoryOffered = categoryOffered;
        this.categoryIndex = categoryIndex;
        this.brandUids = brandUids; this.brandIndex = brandIndex;
        this.valueUids = valueUids; this.valueAttribute = valueAttribute;
        this.valueIndex = valueIndex;
        this.attributeIndex = attributeIndex;
    }

    /// <summary>The non-archived categories this index offers (in a scoped
    /// index, only those some member uses).</summary>
    public IReadOnlyList<ProductListCategory> Categories { get; }

    /// <summary>The non-archived brands this index offers (in a scoped
    /// index, only those some member uses).</summary>
    public IReadOnlyList<ProductListBrand> Brands { get; }

    /// <summary>The option groups this index offers; in a scoped index only
    /// groups with a value some member carries, narrowed to those values.</summary>
    public IReadOnlyList<BulkEditOptionGroup> Attributes { get; }

    /// <summary>Filterable rows under this index.</summary>
    public int ProductCount => productUids.Length;

    /// <summary>An index over no products.</summary>
    public static BulkEditFilterIndex Empty { get; } = new(
        [], [], [],
        [], [], [], [], [], [], [],
        [], [], new Dictionary<Guid, int>(),
        [], new Dictionary<Guid, int>(),
        [], [], new Dictionary<Guid, int>(),
        new Dictionary<Guid, int>());

    public static BulkEditFilterIndex Build(
        ProductListSnapshot facts,
        IReadOnlyDictionary<Guid, StockListRow> stockRows,
        IReadOnlyList<BulkEditProductOption> optionPairs,
        IReadOnlyList<BulkEditOptionGroup> attributes)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(stockRows);
        ArgumentNullException.ThrowIfNull(optionPairs);
        ArgumentNullException.ThrowIfNull(attributes);

        var basis = ProductListComputation.Prepare(facts, stockRows);

        // ── Categories, in document order. ──────────────────────────────
        var categoryCount = facts.Categories.Count;
        var categoryUids = new Guid[categoryCount];
        var categoryOffered = new bool[categoryCount];
        var categoryIndex = new Dictionary<Guid, int>(categoryCount);
        for (var i = 0; i < categoryCount; i++)
        {
            var category = facts.Categories[i];
            categoryUids[i] = category.Uid;
            categoryOffered[i] = !category.IsArchived;
            // Document order with last-wins on a duplicate id.
            categoryIndex[category.Uid] = i;
        }

        // ── Ancestor chain codes: self first, hop cap = category count
        // (the cap and the revisit check guard a corrupt parent cycle).
        var categoryChain = new int[categoryCount][];
        for (var i = 0; i < categoryCount; i++)
        {
            List<int> chain = [i];
            var parent = facts.Categories[i].ParentUid;
            while (parent is { } anchored)
            {
                // The hop cap and revisit test end the walk on a parent cycle or an unknown parent
                // id. For example, with A→B→A the chain for A is [A, B]. Without them a cycle
                // would loop forever.
                if (chain.Count > categoryCount
                    || !categoryIndex.TryGetValue(anchored, out var up)
                    || chain.Contains(up))
                {
                    break;
                }
                chain.Add(up);
                parent = facts.Categories[up].ParentUid;
            }
            categoryChain[i] = chain.ToArray();
        }

        // ── Brands, in document order. ──────────────────────────────────
        var brandCount = facts.Brands.Count;
        var brandUids = new Guid[brandCount];
        var brandIndex = new Dictionary<Guid, int>(brandCount);
        for (var i = 0; i < brandCount; i++)
        {
            var brand = facts.Brands[i];
            brandUids[i] = brand.Uid;
            brandIndex[brand.Uid] = i;
        }

        // ── Attribute catalog → interned value ids. ─────────────────────
        // Ids are handed out per attribute in catalog group order; a value
        // listed twice keeps its first id.
        var valueUids = new List<Guid>();
        var valueAttribute = new List<int>();
        var valueIndex = new Dictionary<Guid, int>();
        var attributeIndex = new Dictionary<Guid, int>(attributes.Count);
        for (var ordinal = 0; ordinal < attributes.Count; ordinal++)
        {
            attributeIndex[attributes[ordinal].Uid] = ordinal;
            foreach (var value in attributes[ordinal].Values)
            {
                // TryAdd keeps the first code for a value id, so a value listed under a second
                // group stays attributed to the first group's ordinal.
                if (valueIndex.TryAdd(value.Uid, valueUids.Count))
                {
                    valueUids.Add(value.Uid);
                    valueAttribute.Add(ordinal);
                }
            }
        }

        // ── Product ↔ value pairs: one distinct code per (product, value)
        // pair; values outside the catalog are dropped.
        var pairs = new Dictionary<Guid, List<int>>();
        foreach (var pair in optionPairs)
        {
            // Pairs whose value is not in the catalog are dropped, since they would have no code
            // and no attribute slot.
            if (valueIndex.TryGetValue(pair.ValueUid, out var code))
            {
                if (!pairs.TryGetValue(pair.ProductUid, out var codes))
                {
                    codes = [];
                    pairs[pair.ProductUid] = codes;
                }
                // Duplicate (product, value) pairs collapse to one code, so each carried value is
                // counted once per row in the facets.
                if (!codes.Contains(code))
                {
                    codes.Add(code);
                }
            }
        }

        // ── Regular, non-parent rows → column-major arrays, sorted by name
        // (ordinal, case-insensitive), then by id. A product without its
        // own category or brand takes its parent's. Rows that are not
        // active are flagged archived.
        var rows = new List<(string Name, Guid Uid, bool Archived, int Category, int Brand, byte Stock, int[] Values)>(basis.Rows.Count);
        foreach (var row in basis.Rows)
        {
            // Only regular, non-parent rows are filterable. Parents never become rows, but their
            // facts still supply fallback category and brand.
            if (row.Kind != ProductListRowKind.Product || row.IsParent)
            {
                continue;
            }
            // Rows without facts are skipped, so every row's category and brand come from known
            // facts.
            if (!basis.FactsByUid.TryGetValue(row.ProductUid, out var childFacts))
            {
                continue;
            }

            var family = childFacts.ParentUid is { } parentUid
                && basis.FactsByUid.TryGetValue(parentUid, out var parentFacts) ? parentFacts : null;
            // The row's own category wins and the parent's is used only when the row has none. An
            // id missing from the index becomes -1.
            var categoryUid = childFacts.CategoryUid ?? family?.CategoryUid;
            var brandUid = childFacts.BrandUid ?? family?.BrandUid;

            var bits = 0;
            // A row counts as in stock only when its on-hand amount is above zero. A missing
            // OnHand sets no in-stock bit.
            if (row.OnHand is { } onHand && onHand.ScaledUnits > 0) bits |= InStockBit;
            if (row.Stock == StockStatus.Low) bits |= LowBit;
            // A row with no stock record (no bin) is folded into the out bit, so the Out filter
            // also matches products with no bin.
            if (row.Stock is StockStatus.Out or null) bits |= OutBit;

            rows.Add((
                row.Name,
                row.ProductUid,
                row.State != ProductState.Active,
                categoryUid is { } category ? categoryIndex.GetValueOrDefault(category, -1) : -1,
                brandUid is { } brand ? brandIndex.GetValueOrDefault(brand, -1) : -1,
                (byte)bits,
                pairs.TryGetValue(row.ProductUid, out var codes) ? [.. codes] : NoValues));
        }
        // The id is the tie-break, so rows with equal names (ignoring case) still get a stable
        // order, and Resolve output is deterministic.
        rows.Sort((left, right) =>
        {
            var cmp = StringComparer.OrdinalIgnoreCase.Compare(left.Name, right.Name);
            return cmp != 0 ? cmp : left.Uid.CompareTo(right.Uid);
        });

        var productCount = rows.Count;
        var productUids = new Guid[productCount];
        var archived = new bool[productCount];
        var categoryOf = new int[productCount];
        var brandOf = new int[productCount];
        var stockBits = new byte[productCount];
        var valuesOf = new int[productCount][];
        for (var i = 0; i < productCount; i++)
        {
            productUids[i] = rows[i].Uid;
            archived[i] = rows[i].Archived;
            categoryOf[i] = rows[i].Category;
            brandOf[i] = rows[i].Brand;
            stockBits[i] = rows[i].Stock;
            valuesOf[i] = rows[i].Values;
        }

        // Offer width: the non-archived categories and brands.
        IReadOnlyList<ProductListCategory> live = [.. facts.Categories.Where(category => !category.IsArchived)];
        return new BulkEditFilterIndex(
            live, [.. facts.Brands.Where(brand => !brand.IsArchived)],
            attributes,
            productUids, archived, categoryOf, brandOf, stockBits, valuesOf, categoryChain,
            categoryUids, categoryOffered, categoryIndex,
            brandUids, brandIndex,
            [.. valueUids], [.. valueAttribute], valueIndex,
            attributeIndex);
    }

    /// <summary>Narrows to a known MEMBER SET and derives a sibling index
    /// over just it, keeping this index's category/brand/value code space
    /// verbatim (unused codes never match). Product row positions DO
    /// renumber: they index this scoped context only. The derived
    /// Categories/Brands are exactly the used ones, in this index's order,
    /// and its Attributes keep only groups with a value some member product
    /// carries, narrowed to those values.</summary>
    public BulkEditFilterIndex Scoped(IReadOnlySet<Guid> members)
    {
        ArgumentNullException.ThrowIfNull(members);

        var indexes = new List<int>();
        // Members are taken in this index's row order, so the scoped rows keep the basis's name
        // ordering and only their positions renumber.
        for (var i = 0; i < productUids.Length; i++)
        {
            if (members.Contains(productUids[i]))
            {
                indexes.Add(i);
            }
        }

        var productCount = indexes.Count;
        var scopedUids = new Guid[productCount];
        var scopedArchived = new bool[productCount];
        var scopedCategoryOf = new int[productCount];
        var scopedBrandOf = new int[productCount];
        var scopedStockBits = new byte[productCount];
        var scopedValuesOf = new int[productCount][];
        // The subset's used codes; a used category marks its whole chain.
        var categoryUsed = new bool[categoryUids.Length];
        var brandUsed = new bool[brandUids.Length];
        var valueUsed = new bool[valueUids.Length];
        for (var i = 0; i < productCount; i++)
        {
            var origin = indexes[i];
            scopedUids[i] = productUids[origin];
            scopedArchived[i] = archived[origin];
            scopedCategoryOf[i] = categoryOf[origin];
            scopedBrandOf[i] = brandOf[origin];
            scopedStockBits[i] = stockBits[origin];
            scopedValuesOf[i] = valuesOf[origin];
            if (categoryOf[origin] >= 0)
            {
                // The whole chain is marked, so ancestors of a used category stay offered in the
                // scoped facets.
                foreach (var code in categoryChain[categoryOf[origin]])
                {
                    categoryUsed[code] = true;
                }
            }
            if (brandOf[origin] >= 0)
            {
                brandUsed[brandOf[origin]] = true;
            }
            foreach (var code in valuesOf[origin])
            {
                valueUsed[code] = true;
            }
        }

        var scopedOfferWidth = new bool[categoryOffered.Length];
        for (var i = 0; i < scopedOfferWidth.Length; i++)
        {
            // A scoped category is offered only when it is both live in the basis and used by a
            // member.
            scopedOfferWidth[i] = categoryOffered[i] && categoryUsed[i];
        }
        var scopedGroups = new List<BulkEditOptionGroup>();
        foreach (var group in Attributes)
        {
            // Values the catalog never coded are dropped from the scoped groups, and a group left
            // with no used value is omitted.
            var used = group.Values.Where(value =>
                valueIndex.TryGetValue(value.Uid, out var code) && valueUsed[code]).ToArray();
            if (used.Length > 0)
            {
                scopedGroups.Add(new BulkEditOptionGroup(group.Uid, group.Name, used));
            }
        }
        IReadOnlyList<ProductListCategory> scopedCategories =
            [.. Categories.Where(category => categoryIndex.TryGetValue(category.Uid, out var code) && categoryUsed[code])];
        IReadOnlyList<ProductListBrand> scopedBrands =
            [.. Brands.Where(brand => brandIndex.TryGetValue(brand.Uid, out var code) && brandUsed[code])];
        return new BulkEditFilterIndex(
            scopedCategories,
            scopedBrands,
            scopedGroups, scopedUids, scopedArchived,
            scopedCategoryOf, scopedBrandOf, scopedStockBits, scopedValuesOf, categoryChain,
            categoryUids, scopedOfferWidth, categoryIndex,
            brandUids, brandIndex,
            valueUids, valueAttribute, valueIndex,
            attributeIndex, attributeSlots);
    }

    /// <summary>Facet counts for one selection. Each facet is counted under
    /// the OTHER facets' constraints, never its own; the result also carries
    /// the number of rows matching the whole selection and the number of
    /// rows considered. Archived rows count only when the filter includes
    /// them.</summary>
    public BulkEditFilterFacets Facets(BulkEditFilter filter)
    {
        ArgumentNullException.ThrowIfNull(filter);

        var selection = Compile(filter);
        var categories = new int[categoryUids.Length];
        var brands = new int[brandUids.Length];
        var attributes = new int[valueUids.Length];
        var inStock = 0;
        var low = 0;
        var outOfStock = 0;
        var matched = 0;
        var total = 0;
        for (var i = 0; i < productUids.Length; i++)
        {
            // Archived rows are skipped before total, so total and every count cover only the rows
            // a non-archived filter could return.
            if (archived[i] && !filter.IncludeArchived)
            {
                continue;
            }
            total++;

            selection.Evaluate(i,
                out var categoryPasses, out var brandPasses,
                out var stockPasses, out var attributeFails, out var failedAttribute);

            // Each facet drops its own constraint, so a count shows what choosing that option
            // would yield beside the other current choices.
            var matchedCategory = brandPasses && stockPasses && attributeFails == 0;
            var matchedBrand = categoryPasses && stockPasses && attributeFails == 0;
            var matchedStock = categoryPasses && brandPasses && attributeFails == 0;
            // The attribute check is left out here on purpose; the attribute block below applies
            // it per value.
            var matchedWhole = categoryPasses && brandPasses && stockPasses;

            // Parents are attributed by the conjunction of the OTHER facets'
            // constraints — never by their own.
            if (matchedCategory && categoryOf[i] >= 0)
            {
                foreach (var code in categoryChain[categoryOf[i]])
                {
                    categories[code]++;
                }
            }
            if (matchedBrand && brandOf[i] >= 0)
            {
                brands[brandOf[i]]++;
            }

            if (matchedStock)
            {
                var bits = stockBits[i];
                if ((bits & InStockBit) != 0) inStock++;
                if ((bits & LowBit) != 0) low++;
                if ((bits & OutBit) != 0) outOfStock++;
            }

            // A value's OWN attribute is excluded; every OTHER chosen
            // attribute constrains.
            if (matchedWhole && attributeFails <= 1)
            {
                foreach (var code in valuesOf[i])
                {
                    if (attributeFails == 0 || failedAttribute == valueAttribute[code])
                    {
                        attributes[code]++;
                    }
                }
            }

            // Rows matching the whole selection.
            if (matchedCategory && categoryPasses)
            {
                matched++;
            }
        }

        var categoryFacets = new Dictionary<Guid, int>(categoryUids.Length);
        // Only offered categories are reported. Archived categories, and in a scoped index the
        // ones no member uses, still take part in matching through chains but get no facet entry.
        for (var i = 0; i < categoryUids.Length; i++)
        {
            if (categoryOffered[i])
            {
                categoryFacets[categoryUids[i]] = categories[i];
            }
        }
        var brandFacets = new Dictionary<Guid, int>(brandUids.Length);
        for (var i = 0; i < brandUids.Length; i++)
        {
            brandFacets[brandUids[i]] = brands[i];
        }
        var attributeFacets = new Dictionary<Guid, int>(valueUids.Length);
        for (var i = 0; i < valueUids.Length; i++)
        {
            attributeFacets[valueUids[i]] = attributes[i];
        }
        var stockCounts = new Dictionary<ProductStockFilter, int>(3)
        {
            [ProductStockFilter.InStock] = inStock,
            [ProductStockFilter.Low] = low,
            [ProductStockFilter.Out] = outOfStock,
        };
        return new BulkEditFilterFacets(matched, categoryFacets, brandFacets, stockCounts, attributeFacets, total);
    }

    /// <summary>The selected product ids, in <c>productUids</c> order. An
    /// <c>Exclude</c> selection returns the COMPLEMENT over this index's
    /// rows: "exclude these" means "everything else", never "nothing".</summary>
    public IReadOnlyList<Guid> Resolve(BulkEditFilter filter)
    {
        ArgumentNullException.ThrowIfNull(filter);

        var selection = Compile(filter);
        var result = new List<Guid>();
        var exclude = filter.Exclude;
        for (var i = 0; i < productUids.Length; i++)
        {
            // Archived rows are dropped even under Exclude, so the complement never brings back
            // archived rows unless IncludeArchived is set.
            if (archived[i] && !filter.IncludeArchived)
            {
                continue;
            }
            selection.Evaluate(i,
                out var categoryPasses, out var brandPasses, out var stockPasses, out var attributeFails, out _);
            var chosen = categoryPasses && brandPasses && stockPasses && attributeFails == 0;
            // XOR with exclude: a non-exclude filter keeps chosen rows, and an exclude filter
            // keeps every non-archived-or-included row that is not chosen.
            if (chosen != exclude)
            {
                result.Add(productUids[i]);
            }
        }
        return result;
    }

    // ── Shared compilation: chosen categories and brands become code sets
    // (null = no constraint), stock folds to a bitmask, and option values
    // stage chosen value codes plus the chosen attribute slots. Both
    // operations evaluate products through the same Selection, so the
    // sheet's narrowing and its counts can never diverge.

    private Selection Compile(BulkEditFilter filter)
    {
        bool[]? chosenCategories = null;
        // An empty category list means no constraint (null). A non-empty list made only of unknown
        // ids gives an all-false set that no row passes.
        if (filter.CategoryUids.Count > 0)
        {
            chosenCategories = new bool[categoryUids.Length];
            foreach (var uid in filter.CategoryUids)
            {
                if (categoryIndex.TryGetValue(uid, out var code))
                {
                    chosenCategories[code] = true;
                }
            }
        }

        bool[]? chosenBrands = null;
        if (filter.BrandUids.Count > 0)
        {
            chosenBrands = new bool[brandUids.Length];
            foreach (var uid in filter.BrandUids)
            {
                if (brandIndex.TryGetValue(uid, out var code))
                {
                    chosenBrands[code] = true;
                }
            }
        }

        var stockMask = 0;
        foreach (var stock in filter.Stocks)
        {
            // Unrecognised stock values contribute 0. If only such values are given the mask stays
            // 0 and stock is unconstrained.
            stockMask |= stock switch
            {
                ProductStockFilter.InStock => InStockBit,
                ProductStockFilter.Low => LowBit,
                ProductStockFilter.Out => OutBit,
                _ => 0,
            };
        }

        // Chosen value codes, plus the attribute slots the walk checks.
        var chosenValues = new bool[valueUids.Length];
        var activeAttributes = new List<int>();
        var unknownAttributes = 0;
        foreach (var (attribute, values) in filter.OptionValues)
        {
            // An attribute listed with no values is treated as not chosen rather than as failing.
            if (values.Count == 0)
            {
                continue;
            }
            if (!attributeIndex.TryGetValue(attribute, out var ordinal))
            {
                // An attribute that does not exist fails for every product.
                unknownAttributes++;
                continue;
            }
            activeAttributes.Add(ordinal);
            foreach (var uid in values)
            {
                // A value id filed under a different attribute than the one it is listed with is
                // ignored. Its attribute slot stays active, so rows fail it unless another listed
                // value applies.
                if (valueIndex.TryGetValue(uid, out var code) && valueAttribute[code] == ordinal)
                {
                    chosenValues[code] = true;
                }
            }
        }

        return new Selection(this, chosenCategories, chosenBrands, stockMask, chosenValues, activeAttributes.ToArray(), unknownAttributes);
    }

    /// <summary>One selection's compiled state: chosen code sets, the stock
    /// mask, and the chosen attribute slots. attributeFails counts chosen
    /// attributes (unknown ones included) for which the product carries no
    /// chosen value; failedAttribute is the last such slot, or -1.</summary>
    private sealed class Selection(
        BulkEditFilterIndex index,
        bool[]? chosenCategories, bool[]? chosenBrands, int stockMask, bool[] chosenValues,
        int[] activeAttributes, int unknownAttributes)
    {
        public void Evaluate(int product,
            out bool categoryPasses, out bool brandPasses, out bool stockPasses,
            out int attributeFails, out int failedAttribute)
        {
            categoryPasses = true;
            if (chosenCategories is not null)
            {
                categoryPasses = false;
                var category = index.categoryOf[product];
                if (category >= 0)
                {
                    foreach (var code in index.categoryChain[category])
                    {
                        if (chosenCategories[code])
                        {
                            categoryPasses = true;
                            break;
                        }
                    }
                }
            }
            var brand = index.brandOf[product];
            // As with categories, a row without a brand passes only when no brand is chosen.
            brandPasses = chosenBrands is null || (brand >= 0 && chosenBrands[brand]);
            // Stock choices are OR'ed: any shared bit passes. A row can carry both the in-stock
            // and the low bit.
            stockPasses = stockMask == 0 || (index.stockBits[product] & stockMask) != 0;

            // Unknown attributes are counted up front and never get a slot, so failedAttribute
            // stays -1 when they are the only failures.
            attributeFails = unknownAttributes;
            failedAttribute = -1;
            // When no known attribute is chosen, attributeFails already equals the unknown count
            // and there is nothing to stamp.
            if (activeAttributes.Length == 0)
            {
                return;
            }
            // Stamp each attribute slot covered by one of this product's
            // chosen values, then count the chosen slots left unstamped.
            stamp++;
            foreach (var code in index.valuesOf[product])
            {
                if (chosenValues[code])
                {
                    hit[index.valueAttribute[code]] = stamp;
                }
            }
            foreach (var slot in activeAttributes)
            {
                if (hit[slot] != stamp)
                {
                    attributeFails++;
                    failedAttribute = slot;
                }
            }
        }

        /// <summary>
        /// Sized to the built index's attribute count, not to the scoped Attributes list, because
        /// value codes keep their full-space attribute ordinals. Any ordinal from valueAttribute
        /// therefore stays in range.
        /// </summary>
        private readonly int[] hit = new int[index.attributeSlots];
        /// <summary>
        /// Bumping stamp for each evaluation makes the previous product's marks stale, so hit never
        /// has to be cleared. A slot counts as covered only when it equals the current stamp.
        /// </summary>
        private int stamp;
    }
}
