using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Inventory;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Core.Search;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Catalog;

/// <summary>
/// Finds products by prefix: the cashier's read at the point of sale, and
/// the only catalogue the barcode scanner touches.
///
/// <para><b>One read, two forms.</b> The prefix the cashier typed — <c>pana</c>
/// — and the prefix the scanner sends — the same, followed by Carriage
/// Return — are the same request: the terminator is stripped on the way in.
/// A scanner that does not send one costs the sale nothing; a terminator
/// that slipped through unstripped would match nothing, because no word
/// ends in Carriage Return.</para>
///
/// <para><b>What a read is allowed to find</b>. The
/// index holds every product on the register, and every one of them is
/// findable, because a sale can begin with a barcode and continue with a
/// keystroke. <b>Retired</b> products are the exception: they are seen
/// when the caller names them, and replacement is never automatic — the
/// original confirms it, they do not.</para>
///
/// <para><b>Four things a read must never do.</b> It never holds at the
/// database. It never matches the middle of a word. It never returns a
/// value nobody asked for. And it never reads
/// more than a screenful, because the set as a whole can outgrow the
/// device that holds it.</para>
///
/// <para><b>Packs first, and the price follows the pack.</b> A prefix that
/// reaches a pack row's own words stands in for that pack, and the price
/// beside it is that pack's own price — as a scale or a keypad reports it,
/// and without a read through the levels table, because the words that
/// reached the term are already on the device. <b>A nested pack whose path
/// cannot be multiplied out to the base is left out, and the parent carries
/// the row</b> — its root multiplier is still exact, and a cashier would
/// rather see the box with the right muster than a nested one without one.</para>
/// </summary>
public sealed partial class ProductSearchOperation : GuardedOperation<ProductSearchRequest, ProductSearchResult>
{
    /// <summary>
    /// The ceiling on the candidates one index prefix read gathers; the
    /// read reports itself truncated when the prefix reaches more.
    /// </summary>
    public const int MaximumCandidates = 100_000;

    /// <summary>
    /// The spare rows the first lookup reads past Limit, for the products
    /// the page then leaves out (archived, out of scope, unavailable).
    /// </summary>
    private const int FirstChunkSpare = 10;

    /// <summary>
    /// The chunk width used for every lookup after the first.
    /// </summary>
    private const int LaterChunk = 100;

    private static readonly SearchWeightMask CodeFields = SearchWeightMask.Of(SearchTermWeight.Barcode, SearchTermWeight.Sku);
    private static readonly IReadOnlyDictionary<Guid, int> NoPopularity = new Dictionary<Guid, int>();
    private readonly ISearchIndexStore index;
    private readonly IProductStore products;
    private readonly CounterStockReader? stock;
    private readonly IUnitStore? units;
    private readonly IVariantOptionWords? variants;
    private readonly Search.ISearchCatalogueHost? catalogue;
    private readonly IPackLevelStore? packLevels;
    private readonly Func<ICartGroupPrices>? groupPrices;
    private readonly IParentStockHeld? parentStock;
    private readonly IBarcodeStore? barcodes;
    private readonly IProductAvailability? availability;
    private readonly ICategoryStore? categories;
    private readonly IBrandStore? brands;
    private readonly IProductTagReader? tags;

    /// <summary>
    /// How many expandable products a unit-only query carries over the
    /// ones a row matched. One such product owns the whole set: an
    /// ounce query asks how many bottles hold that many ounces, one
    /// answer to one question. Several stay together and clearly
    /// related: a query that ends in a unit's precise measurement
    /// may also be sold as a pack with words of its own, and
    /// a cashier who typed that measurement was shown that pack's row
    /// and nothing else — every bottle of it has to be a tap from
    /// there. A rank cap is not a cliff: matches past it strand the
    /// cashier exactly as far.
    /// </summary>
    public const int MaximumUnitOnlyProducts = 8;

    public ProductSearchOperation(
        ISearchIndexStore index,
        IProductStore products,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        CounterStockReader? stock = null,
        IUnitStore? units = null,
        IVariantOptionWords? variants = null,
        Search.ISearchCatalogueHost? catalogue = null,
        IPackLevelStore? packLevels = null,
        Func<ICartGroupPrices>? groupPrices = null,
        IParentStockHeld? parentStock = null,
        IBarcodeStore? barcodes = null,
        ICategoryStore? categories = null,
        IBrandStore? brands = null,
        IProductAvailability? availability = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(products);
        this.availability = availability;
        this.categories = categories;
        this.brands = brands;
        // Tags are read only when the product store itself implements IProductTagReader.
        tags = products as IProductTagReader;
        this.parentStock = parentStock;
        this.barcodes = barcodes;
        this.index = index;
        this.products = products;
        this.stock = stock;
        this.units = units;
        this.variants = variants;
        this.catalogue = catalogue;
        this.packLevels = packLevels;
        this.groupPrices = groupPrices;
    }

    protected override PermissionKey RequiredPermission => Permissions.CatalogView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    protected override Task<ProductSearchResult> ExecuteAsync(
        UserActor actor, ProductSearchRequest request, CancellationToken cancellationToken)
    {
        var first = SearchOnce(request);
        if (string.IsNullOrWhiteSpace(request.Query))
        {
            return Task.FromResult(first);
        }

        // A scanner that types its code into the prefix box without a
        // terminator reaches here as a plain query. Only suffix-reading
        // modes ask it, and only when the typed reading found no exact hit.
        var typed = (request.Query ?? string.Empty).Trim();
        // The barcode recovery below runs only in suffix-reading modes with a barcode store, and
        // only when the typed reading found no exact hit.
        if (!ProductSearchModes.ReadsSuffixTerms(request.Mode)
            || barcodes is null
            || first.Hits.Any(hit => hit.MatchTier == SearchMatchTier.Exact))
        {
            return Task.FromResult(first);
        }

        // The scanner's own stutter is stripped first — the same read the
        // terminator takes — so a code rung twice still resolves.
        if (!TalroVia.Application.Sales.RepeatedScanCode.TryCollapse(typed, out var collapsed))
        {
            return Task.FromResult(WithGtinForms(request, typed, first));
        }

        // A collapsed code that is itself assigned to a pack or to a
        // multiplied quantity is a real code, not a stutter: the typed
        // reading stands.
        var assigned = barcodes!.Find(collapsed);
        // A quantity multiplier other than 1 also marks the collapsed code as assigned.
        if (assigned is not null && (assigned.PackUid is not null
            || assigned.QuantityMultiplier != 1))
        {
            return Task.FromResult(first);
        }

        var forms = request with { Query = collapsed };
        var second = SearchOnce(forms);
        // A scanner's beep signals a SUCCESSFUL read —
        // a read that still cannot find the product exactly falls back to
        // what the typed reading found.
        if (!second.Hits.Any(hit => hit.MatchTier == SearchMatchTier.Exact))
        {
            return Task.FromResult(first);
        }

        // The caller resolves the barcode it was actually handed, not the
        // digits it typed.
        return Task.FromResult(second with { RepeatedScanUnit = collapsed });
    }

    /// <summary>
    /// Retail reads also ask for the typed GTIN's other form — a
    /// SCAN-keyed product may carry whole REFERENCE 8 while
    /// the bar types 13, or the reverse. On a NoGtinForms read (the search
    /// box result list) the second lookup would merge manual lines with
    /// digits-only barcode behaviour and open a second pending-resolver
    /// instance — the session passes NoGtinForms there for that reason.
    /// </summary>
    private ProductSearchResult WithGtinForms(ProductSearchRequest request, string typed,
        ProductSearchResult first)
    {
        if (request.NoGtinForms || barcodes is null
            || !TalroVia.Domain.Catalog.GtinForms.IsGtin(typed))
        {
            return first;
        }

        var rows = barcodes.FindAny(TalroVia.Domain.Catalog.GtinForms.OtherForms(typed));
        if (rows.Count == 0)
        {
            return first;
        }

        // Other-form ownership must stay readable when normal search excludes
        // the matched product.
        var distinctMatchedProducts = rows.Select(each => each.ProductUid).Distinct().Skip(1).Any();
        var forms = distinctMatchedProducts
            ? request with
            {
                IncludeArchived = true,
                Scope = ProductSearchScope.All,
                Only = null
            }
            : request;

        var exact = new List<ProductHit>();
        foreach (var value in rows.Select(each => each.Value).Distinct(StringComparer.Ordinal))
        {
            // Each distinct other-form value gets its own search. A value that reaches no exact
            // hit adds nothing.
            var other = SearchOnce(forms with { Query = value });
            foreach (var hit in other.Hits)
            {
                // A hit is taken once per product and pack level. The same product may appear
                // again under a different pack level.
                if (hit.MatchTier == SearchMatchTier.Exact
                    && exact.TrueForAll(each => each.Uid != hit.Uid
                        || each.Pack?.LevelUid != hit.Pack?.LevelUid))
                {
                    exact.Add(hit);
                }
            }
        }

        if (!distinctMatchedProducts)
        {
            if (exact.Count == 0)
            {
                return first;
            }

            // Only the uids that contributed exact rows come up clean — a different
            // product that merely sits beside one of them may leave the page, but
            // the barcode's other owner does not.
            var own = new HashSet<Guid>();
            foreach (var hit in exact.Select(each => each.Uid))
            {
                own.Add(hit);
            }

            return first with
            {
                Hits = [.. exact, .. first.Hits.Where(hit => !own.Contains(hit.Uid))]
            };
        }

        // Several products own the other forms: none of them is exact any
        // more, and the whole page is marked ambiguous.
        var listed = new HashSet<Guid>();
        foreach (var hit in exact.Select(each => each.Uid))
        {
            listed.Add(hit);
        }

        List<ProductHit> ambiguous =
        [
            .. exact.Select(each => each with
            {
                MatchTier = SearchMatchTier.TitlePrefix,
                GtinFormsAmbiguous = true
            }),
            .. first.Hits.Where(hit => !listed.Contains(hit.Uid))
                .Select(each => each with { GtinFormsAmbiguous = true })
        ];
        return first with { Hits = ambiguous, GtinFormsAmbiguous = true };
    }

    private ProductSearchResult SearchOnce(ProductSearchRequest request)
    {
        var normalised = SearchNormaliser.Normalise(request.Query ?? string.Empty);
        // An empty query still searches when the filters ask to start a search. Otherwise an empty
        // query finds nothing.
        var filtered = normalised.Length == 0 && request.Filters?.StartsSearch == true;
        if (normalised.Length == 0 && !filtered)
        {
            return new ProductSearchResult(Array.Empty<ProductHit>(), false);
        }

        // A Limit of zero or less returns an empty page before any read.
        if (request.Limit <= 0)
        {
            return new ProductSearchResult(Array.Empty<ProductHit>(), false);
        }

        // The mode sets the blast radius: only the named fields are read,
        // and only their weights may enter the candidate set.
        var fields = ProductSearchModes.Fields(request.Mode);

        // A catalogue that is behind is never used. In that case, or when the mode admits none of
        // the typed-word fields, ranking falls back to the index.
        var snapshot = catalogue is { IsBehind: false } ? catalogue.Current : null;
        var typedWords = fields.Admits(SearchTermWeight.Pack)
                         || fields.Admits(SearchTermWeight.AlternateName)
                         || fields.Admits(SearchTermWeight.Title);

        var ranking = filtered
            ? RankFromFilters(request)
            : snapshot is not null && typedWords
            ? RankInMemory(snapshot, normalised, fields, request)
            : RankFromIndex(normalised, fields, request);
        // Named products are merged after ranking, so they lead even filtered and index reads
        // whenever the query is not blank.
        ranking = WithAlsoProducts(ranking, request);
        if (ranking.Uids.Count == 0)
        {
            return NothingFound(request, snapshot, fields, ranking.Truncated);
        }

        var page = LoadPage(ranking.Uids, request);
        if (page.Count == 0)
        {
            return NothingFound(request, snapshot, fields, ranking.Truncated);
        }

        var heldById = stock?.Read(page)
                       ?? new Dictionary<Guid, CounterStock>();
        // Which of the page's products stand in for others — so their stock
        // reads in the family's terms ("966 vs 350").
        var parents = products.ParentsAmong([.. page.Select(each => each.Uid)]);
        // Stock reads whole families only when packs are expanded. Otherwise every parent shows
        // only its own stock.
        var family = request.ExpandPacks ? ReadFamilies(page, parents) : null;
        if (family is not null && parents.Count > 0)
        {
            heldById = WithFamilyStock(heldById, parents, family);
        }

        // Available is a per-counter domain fact; holders also carry a
        // central count on the same facade — a non-zero count means a
        // present head whose pack deductions are blocked (an anomaly).
        var blockedFamilies = request.ExpandPacks && parentStock is not null
            ? parentStock.HoldingAmong([.. page.Select(each => each.ParentUid ?? each.Uid).Distinct()])
            : new HashSet<Guid>();

        // Family options not already on the page are appended only for the variant word read. They
        // do not become page rows.
        var expanded = family is not null
            ? page.Concat(family.Options.Where(option => page.All(each => each.Uid != option.Uid))).ToList()
            : page;
        var variantAttributes = new Dictionary<Guid, IReadOnlyList<string>>();
        var withVariants = variants is null
            ? new Dictionary<Guid, IReadOnlyList<string>>()
            : variants.WordsOf(expanded, out variantAttributes);

        // One batched read each, over the main page and any out-of-page
        // options folded in (an option that landed on
        // another screenful must not hang the word read on the first one).
        Dictionary<Guid, string> parentNames;
        if (family is not null)
        {
            parentNames = family.Headings.ToDictionary(each => each.Key, each => each.Value.Name);
        }
        else
        {
            var parentUids = page
                .Where(each => each.ParentUid is not null).Select(each => each.ParentUid!.Value).Distinct().ToArray();
            parentNames = parentUids.Length == 0
                ? new Dictionary<Guid, string>()
                : products.FindMany(parentUids).ToDictionary(each => each.Uid, each => each.Name);
        }

        IReadOnlyDictionary<Guid, string> brandNames = new Dictionary<Guid, string>();
        IReadOnlyDictionary<Guid, string> categoryNames = new Dictionary<Guid, string>();
        IReadOnlyDictionary<Guid, IReadOnlyList<string>> optionTags = new Dictionary<Guid, IReadOnlyList<string>>();
        if (request.ExpandPacks)
        {
            (brandNames, categoryNames) = ReadDisplayNames();
            optionTags = tags?.TagsFor([.. page.Select(each => each.Uid)]) ?? optionTags;
        }

        // A unit that must be keyed after choosing it cannot be carried in
        // the root object's own quantity field; it belongs to a named pack.
        Dictionary<string, UnitDefinition>? unitsByCode = null;
        if (units is not null)
        {
            unitsByCode = new Dictionary<string, UnitDefinition>(StringComparer.Ordinal);
            foreach (var definition in units.List())
            {
                unitsByCode[definition.Code] = definition;
            }
        }

        var hits = new List<ProductHit>();
        foreach (var product in page)
        {
            // Scores is indexed directly, and every page uid came out of the ranking, which holds
            // a score for each one.
            var inStock = heldById.TryGetValue(product.Uid, out var stockRow);
            var (tier, weight, term, packWords) = ranking.Scores[product.Uid];
            hits.Add(new ProductHit(product.Uid, product.Name, product.Sku, product.UnitCode, product.RetailPrice,
                product.State, product.IsIncomplete,
                inStock ? stockRow.Available : null,
                inStock ? stockRow.Condition : null)
            {
                HasVariants = parents.Contains(product.Uid),
                FamilyHoldsStock = blockedFamilies.Contains(
                    product.ParentUid is { } anchor ? anchor : product.Uid),
                VariantValues = withVariants.TryGetValue(product.Uid, out var options) ? options : null,
                VariantAttributes = variantAttributes.TryGetValue(product.Uid, out var words) ? words : null,
                ParentName = product.ParentUid is { } parent
                    && parentNames.TryGetValue(parent, out var heading) ? heading : string.Empty,
                CapturesQuantityOnAdd = unitsByCode is not null
                    && unitsByCode.TryGetValue(product.UnitCode, out var unit)
                    && unit.CapturesQuantityOnAdd,
                // The ranking's own terms (ProductSearchModes).
                MatchTier = tier,
                MatchedTerm = term,
                ParentUid = product.ParentUid,
                Brand = product.BrandUid is { } brand
                    && brandNames.TryGetValue(brand, out var brandName) ? brandName : string.Empty,
                Category = product.CategoryUid is { } category
                    && categoryNames.TryGetValue(category, out var categoryName) ? categoryName : string.Empty,
                GenericName = request.ExpandPacks ? product.GenericName : string.Empty,
                SaltComposition = request.ExpandPacks ? product.SaltComposition : string.Empty,
                Tags = optionTags.TryGetValue(product.Uid, out var labels) ? labels : null
            });
        }

        // A customer group in the cart prices the plain rows the way the
        // cart will.
        if (request.ExpandPacks && !request.Group.IsNone)
        {
            PriceRowsUnderGroup(hits, page, request.Group);
        }

        // Expose the level tree the register went through to
        // find this product — every sellable pack level this box or its
        // parents carry stands in for it, priced by that pack,
        // carrying its own words so the row belongs to its term. A level
        // whose path cannot be multiplied out is withheld — the parent
        // still carries its own row.
        var expandable = request.ExpandPacks && packLevels is not null && unitsByCode is not null
            ? ExpandPacks(hits, page, heldById, unitsByCode, parentNames, normalised, request, ranking.Scores)
            : hits;

        // When the page is within one hit of the screenful, the count headline would be a
        // lie by omission: true truncation (or an index-only headline) is
        // still preferred; otherwise the count the search just settled is
        // the honest answer — the single hit never read as "2 results" at
        // the bar.
        var honestTotal = ranking.Total is { } total
            ? Math.Max(total, page.Count)
            : (int?)null;

        // A read that expanded families also summarises each family the
        // page's options belong to.
        return family is null
            ? new ProductSearchResult(expandable, ranking.Truncated)
            {
                TotalMatches = honestTotal
            }
            : new ProductSearchResult(expandable, ranking.Truncated)
            {
                Families = SummariseFamilies(page, expandable, family, heldById,
                    withVariants, variantAttributes, blockedFamilies, unitsByCode,
                    brandNames, categoryNames),
                TotalMatches = honestTotal
            };
    }

    /// <summary>
    /// A screenful is not computed for a search that matched nothing,
    /// and not for the typed words either:
    /// a search that finds no product returns a
    /// suggestion contract — the nearest distinct names, when the
    /// caller asked for them — or no hits and nothing else.
    ///
    /// <para>The suggestions are a caller's request: the
    /// item lookup asks, the barcode read never does. An empty
    /// <c>Suggest</c> returns no hits and nothing more — which is what
    /// the barcode read wants, and what a caller that asks for
    /// ordinary hits gets; a caller that asks for ordinary hits and
    /// suggestions gets both.</para>
    /// </summary>
    private static ProductSearchResult NothingFound(ProductSearchRequest request,
        Search.ProductSearchCatalogue? snapshot, SearchWeightMask fields, bool truncated)
    {
        // Suggestions are built only when asked for and only from a current catalogue snapshot,
        // and at most three are returned.
        return !request.Suggest || snapshot is null
            ? new ProductSearchResult(Array.Empty<ProductHit>(), truncated)
            : new ProductSearchResult(Array.Empty<ProductHit>(), truncated)
            {
                Suggestions = snapshot.Suggest(request.Query ?? string.Empty, fields,
                    request.IncludeArchived, 3)
            };
    }

    /// <summary>
    /// Adds the stock of each page parent's options to the parent's own
    /// row and classifies the sum against the parent's minimum. A family
    /// with no options in view simply keeps the product's own stock.
    /// </summary>
    private IReadOnlyDictionary<Guid, CounterStock> WithFamilyStock(
        IReadOnlyDictionary<Guid, CounterStock> held, IReadOnlySet<Guid> parents, FamilyRead family)
    {
        if (stock is null)
        {
            return held;
        }

        var options = family.Options
            .Where(option => parents.Contains(option.ParentUid!.Value)).ToList();
        if (options.Count == 0)
        {
            return held;
        }

        var merged = new Dictionary<Guid, CounterStock>(held);
        foreach (var group in options.GroupBy(option => option.ParentUid!.Value))
        {
            // A parent without its own stock row is left out. Its options' stock is not summed
            // anywhere here.
            if (!merged.TryGetValue(group.Key, out var existing))
            {
                continue;
            }

            var available = existing.Available;
            foreach (var option in group)
            {
                if (family.OptionStock.TryGetValue(option.Uid, out var child))
                {
                    try
                    {
                        // Quantity addition throws InvalidOperationException for a child it cannot
                        // add, and that child is skipped while the sum carries on.
                        available += child.Available;
                    }
                    catch (InvalidOperationException)
                    {
                        // A child's number the head cannot take in its own
                        // unit is left out of the sum.
                    }
                }
            }

            merged[group.Key] = existing with
            {
                Available = available,
                Condition = Replenishment.Classify(available, existing.Minimum)
            };
        }

        return merged;
    }

    /// <summary>
    /// The catalogue's search read: warm, the host's immutable catalogue
    /// serves the request, and the index is read only for the code fields
    /// and suffix terms of a single-word query in a suffix-reading mode.
    ///
    /// Exact code matches come first, then leading title matches, then the
    /// rest of the index matches, then the rest of the catalogue's. The
    /// total is reported only when the index reads were not truncated.
    /// </summary>
    private Ranking RankInMemory(
        Search.ProductSearchCatalogue snapshot, string normalised, SearchWeightMask fields,
        ProductSearchRequest request)
    {
        var matches = new Dictionary<Guid, MatchScore>();
        var ownEvidence = false;

        // A bare code is exact-precedence by its own rule: SKU/barcode rows
        // outrank everything, and an exact identifying match can only come
        // from those two fields.
        if (ProductSearchModes.ReadsSuffixTerms(request.Mode)
            && !normalised.Contains(' ', StringComparison.Ordinal))
        {
            var (prefixHits, prefixTruncated) = this.index.PrefixScan(
                SearchEntityKind.Product, normalised, MaximumCandidates, CodeFields);
            AddPrefixCandidates(matches, prefixHits, normalised);
            var suffixTruncated = false;

            var suffixPrefix = SearchNormaliser.SuffixQueryPrefix(request.Query ?? string.Empty);
            if (suffixPrefix is not null)
            {
                var (suffixHits, suffixOfTruncated) = this.index.PrefixScan(
                    SearchEntityKind.Product, suffixPrefix, MaximumCandidates, fields);
                AddSuffixCandidates(matches, suffixHits);
                suffixTruncated = suffixOfTruncated;
            }

            // Either truncated index read means the merged total is unknown, and RankInMemory then
            // reports no total.
            ownEvidence = prefixTruncated || suffixTruncated;
        }

        var ordered = Order(matches);
        // Doubling past half of int.MaxValue would overflow, so the ceiling is clamped to
        // int.MaxValue. Example: a Limit of 20 reads up to 40 catalogue matches.
        var ceiling = request.Limit > 1_073_741_823 ? int.MaxValue : request.Limit * 2;
        var partition = snapshot.Match(
            request.Query ?? string.Empty, fields, request.IncludeArchived, ceiling);
        foreach (var match in partition.Matches)
        {
            matches.TryAdd(match.ProductUid,
                new MatchScore(match.Tier, match.Weight, match.MatchedTerm, match.PackWords));
        }

        var uids = new List<Guid>(ordered.Length + partition.Matches.Count);
        var seen = new HashSet<Guid>(ordered.Length + partition.Matches.Count);
        // The first pass lists only exact code hits from the index, so an exact SKU or barcode
        // always leads the page.
        foreach (var uid in ordered)
        {
            if (matches[uid].Tier == SearchMatchTier.Exact && seen.Add(uid))
            {
                uids.Add(uid);
            }
        }

        // A title's own leading-word PREFIX — the book "creative"
        // under "creational" — is the same piece of evidence the exact title
        // matches above already are, and lost to a shipment that merely
        // mentioned the word. Curated off-product words (a chip's label) are
        // deliberately excluded inside the predicate.
        foreach (var match in partition.Matches)
        {
            if (IsLeadingTitleMatch(match) && seen.Add(match.ProductUid))
            {
                uids.Add(match.ProductUid);
            }
        }

        // The remaining index matches follow in Order's ranking. Any already listed are skipped by
        // the seen set.
        foreach (var uid in ordered)
        {
            if (seen.Add(uid))
            {
                uids.Add(uid);
            }
        }

        foreach (var match in partition.Matches)
        {
            if (seen.Add(match.ProductUid))
            {
                uids.Add(match.ProductUid);
            }
        }

        // A truncated index read cannot speak for the union's total; an
        // untruncated one adds the partition's matches past its ceiling.
        int? total = null;
        if (!ownEvidence)
        {
            // The total counts the merged list plus the catalogue matches that fell past its
            // ceiling. Example: 30 listed, with 50 matched and 40 returned by the partition, gives
            // 40.
            total = uids.Count + Math.Max(0, partition.TotalMatched - partition.Matches.Count);
        }

        return new Ranking(uids, matches, ownEvidence, total);
    }

    /// <summary>
    /// A filtered read's ranking source. The
    /// constraints define the set, so there are no words to match
    /// against; the catalogue's filter fold applies them with the same
    /// posting indexes word reads use.
    /// </summary>
    private Ranking RankFromFilters(ProductSearchRequest request)
    {
        var filters = (this.catalogue?.FindFiltersForSearch()
                       ?? Search.FindFilterIndex.Empty)
                      .Match(request.Filters!,
                          request.Limit > 1_073_741_823 ? int.MaxValue : request.Limit * 2);
        var matches = new Dictionary<Guid, MatchScore>(filters.Uids.Count);
        foreach (var uid in filters.Uids)
        {
            // Filter matches rank as Pinned and keep the filter index's own order.
            matches[uid] = new MatchScore(SearchMatchTier.Pinned, SearchTermWeight.Pack, string.Empty);
        }

        return new Ranking(filters.Uids, matches, false, filters.Total);
    }

    /// <summary>
    /// Products the caller names alongside a typed query lead the ranking,
    /// ahead of whatever the query itself found; the total grows by the
    /// ones the query did not already hold.
    /// </summary>
    private static Ranking WithAlsoProducts(Ranking ranking, ProductSearchRequest request)
    {
        var also = request.AlsoProducts;
        if (also is null || also.Count <= 0 || string.IsNullOrWhiteSpace(request.Query))
        {
            return ranking;
        }

        var uids = new List<Guid>(also.Count + ranking.Uids.Count);
        var scores = new Dictionary<Guid, MatchScore>(ranking.Scores);
        var seen = new HashSet<Guid>(also.Count + ranking.Uids.Count);
        foreach (var uid in also)
        {
            if (seen.Add(uid))
            {
                uids.Add(uid);
                scores.TryAdd(uid, new MatchScore(SearchMatchTier.Pinned, SearchTermWeight.Pack, string.Empty));
            }
        }

        foreach (var uid in ranking.Uids)
        {
            if (seen.Add(uid))
            {
                uids.Add(uid);
            }
        }

        return ranking with
        {
            Uids = uids,
            Scores = scores,
            Total = ranking.Total is { } total ? total + (uids.Count - ranking.Uids.Count) : null
        };
    }

    /// <summary>
    /// A product whose NAME the query only reaches through a
    /// sub-word's PREFIX is evidence of the same strength as one whole title
    /// word, and must outrank a product that merely mentions the word — the
    /// book "creative" under "creational" lost its ranking to a shipment
    /// merely containing "creational" among 31 siblings, because the title
    /// decomposition only walked whole words. Curated off-product words —
    /// a chip's label "chocolate" reaching what a 14-word bar contains —
    /// stay out: those are the false positives the sub-word rows exist to
    /// defer, and the substrings need no partition directive.
    /// </summary>
    private static bool IsLeadingTitleMatch(CatalogueMatch match)
    {
        // Catalog-prefix matches and matches through pack words are never leading title matches.
        return match.InOwnWords && match.Tier != SearchMatchTier.CatalogPrefix && match.PackWords is null;
    }

    /// <summary>
    /// The index path, used while the catalogue is still behind or never
    /// warmed: one prefix read over the mode's fields, and in a
    /// suffix-reading mode one more over the query's suffix terms.
    /// </summary>
    private Ranking RankFromIndex(
        string prefix, SearchWeightMask fields, ProductSearchRequest request)
    {
        var (prefixHits, prefixTruncated) = this.index.PrefixScan(
            SearchEntityKind.Product, prefix, MaximumCandidates, fields);
        var suffixTruncated = false;
        IReadOnlyList<SearchCandidate> suffixHits = Array.Empty<SearchCandidate>();
        if (ProductSearchModes.ReadsSuffixTerms(request.Mode))
        {
            // A string that could be several things at once reads as every one of
            // them: "20" also finds the products whose names and
            // skus end in 20.
            var suffixPrefix = SearchNormaliser.SuffixQueryPrefix(request.Query ?? string.Empty);
            if (suffixPrefix is not null)
            {
                var (backwardHits, backwardTruncated) = this.index.PrefixScan(
                    SearchEntityKind.Product, suffixPrefix, MaximumCandidates, fields);
                suffixHits = backwardHits;
                suffixTruncated = backwardTruncated;
            }
        }

        var matches = new Dictionary<Guid, MatchScore>();
        AddPrefixCandidates(matches, prefixHits, prefix);
        AddSuffixCandidates(matches, suffixHits);
        var ordered = Order(matches);

        var truncated = prefixTruncated || suffixTruncated;
        // A total is reported only when neither prefix read was truncated.
        return new Ranking(ordered, matches, truncated,
            truncated ? null : matches.Count);
    }

    private static Guid[] Order(Dictionary<Guid, MatchScore> scores)
    {
        // The ordering runs by tier, then higher weight, then shorter term, then uid through
        // Uuid7Comparer. The uid step makes ties deterministic between reads.
        return scores
            .OrderBy(entry => entry.Value.Tier)
            .ThenByDescending(entry => entry.Value.Weight)
            .ThenBy(entry => entry.Value.Term.Length)
            .ThenBy(entry => entry.Key, Uuid7Comparer.Instance)
            .Select(entry => entry.Key)
            .ToArray();
    }

    private static void AddPrefixCandidates(Dictionary<Guid, MatchScore> scores,
        IReadOnlyList<SearchCandidate> candidates, string prefix)
    {
        foreach (var candidate in candidates)
        {
            SearchMatchTier tier;
            if (candidate.Weight is SearchTermWeight.Sku or SearchTermWeight.Barcode)
            {
                // Only an exact SKU or barcode term reaches the Exact tier. Other fields top out
                // at ExactAttribute.
                tier = string.Equals(candidate.Term, prefix, StringComparison.Ordinal)
                    ? SearchMatchTier.Exact
                    : SearchMatchTier.TitlePrefix;
            }
            else
            {
                tier = string.Equals(candidate.Term, prefix, StringComparison.Ordinal)
                    ? SearchMatchTier.ExactAttribute
                    : SearchMatchTier.AttributePrefix;
            }

            // BarePack candidates score as Pack, so both rank at the same weight.
            var weight = candidate.Weight == SearchTermWeight.BarePack
                ? SearchTermWeight.Pack
                : candidate.Weight;
            Keep(scores, candidate.EntityUid, new MatchScore(tier, weight, candidate.Term));
        }
    }

    private static void AddSuffixCandidates(Dictionary<Guid, MatchScore> scores,
        IReadOnlyList<SearchCandidate> candidates)
    {
        foreach (var candidate in candidates)
        {
            Keep(scores, candidate.EntityUid,
                new MatchScore(SearchMatchTier.BackwardSuffix, candidate.Weight, Forward(candidate.Term)));
        }
    }

    /// <summary>
    /// Loads the ranked products a chunk at a time until the page holds
    /// Limit admitted products: archived ones only when asked for, and only
    /// those the scope, the caller's own list and availability admit.
    /// </summary>
    private List<Product> LoadPage(IReadOnlyList<Guid> ranked, ProductSearchRequest request)
    {
        var page = new List<Product>();
        var offset = 0;
        // The first chunk reads FirstChunkSpare extra rows, clamped so that Limit plus spare never
        // overflows. Each later chunk is LaterChunk wide. Reading stops once Limit products are
        // admitted or the ranking runs out.
        var chunk = request.Limit > int.MaxValue - FirstChunkSpare
            ? int.MaxValue
            : request.Limit + FirstChunkSpare;
        while (offset < ranked.Count && page.Count < request.Limit)
        {
            var width = Math.Min(chunk, ranked.Count - offset);
            var uids = ranked.Skip(offset).Take(width).ToArray();
            var found = products.FindMany(uids).ToDictionary(product => product.Uid);
            foreach (var uid in uids)
            {
                // A uid the store no longer returns is skipped, so the page can fall short of
                // Limit only when the ranking is exhausted.
                if (!found.TryGetValue(uid, out var product))
                {
                    continue;
                }

                if (product.State == ProductState.Archived && !request.IncludeArchived)
                {
                    continue;
                }

                if (!ProductSearchScopes.Admits(request.Scope, product))
                {
                    continue;
                }

                if (request.Only is not null && !request.Only.Contains(product.Uid))
                {
                    continue;
                }

                if (availability is not null && !availability.IsAvailable(product.Uid))
                {
                    continue;
                }

                page.Add(product);
                if (page.Count >= request.Limit)
                {
                    break;
                }
            }

            offset += width;
            chunk = LaterChunk;
        }

        return page;
    }

    /// <summary>
    /// Keeps the better of two scores for one product: the lower tier, then
    /// the higher weight, then the shorter term.
    /// </summary>
    private static void Keep(Dictionary<Guid, MatchScore> best, Guid uid, MatchScore score)
    {
        // A lower tier wins, then a higher weight, then a shorter term. On a full tie the first
        // score kept stands.
        if (!best.TryGetValue(uid, out var current)
            || score.Tier < current.Tier
            || (score.Tier == current.Tier
                && (score.Weight > current.Weight
                    || (score.Weight == current.Weight && score.Term.Length < current.Term.Length))))
        {
            best[uid] = score;
        }
    }

    /// <summary>
    /// Turns a suffix key — a marker followed by the term reversed — back
    /// into the term as it reads; any other key is returned as it is.
    /// </summary>
    private static string Forward(string suffixKey)
    {
        // Keys of length one or less, or without the leading marker, are not suffix keys and are
        // returned unchanged.
        if (suffixKey.Length <= 1 || suffixKey[0] != '\u0001')
        {
            return suffixKey;
        }

        return new string(Enumerable.Reverse(suffixKey.Substring(1)).ToArray());
    }

    /// <summary>
    /// Reads the families the page belongs to: the options of every parent
    /// on the page or named by a page product, their stock, and each
    /// parent's own product as the family's heading.
    /// </summary>
    private FamilyRead ReadFamilies(List<Product> page, IReadOnlySet<Guid> parents)
    {
        var heads = new HashSet<Guid>();
        foreach (var parent in parents)
        {
            heads.Add(parent);
        }

        foreach (var product in page)
        {
            if (product.ParentUid is { } parentUid)
            {
                heads.Add(parentUid);
            }
        }

        if (heads.Count == 0)
        {
            return FamilyRead.Empty;
        }

        // Only options that pass IsListedOption count toward the family.
        var options = products.VariantsOfMany([.. heads])
            .Where(IsListedOption).ToList();
        var optionStock = stock is not null && options.Count != 0
            ? stock.Read(options)
            : new Dictionary<Guid, CounterStock>();

        var headings = new Dictionary<Guid, Product>();
        foreach (var product in page)
        {
            if (heads.Contains(product.Uid))
            {
                headings[product.Uid] = product;
            }
        }

        // Parents not on the page are fetched in one batch so each family still has a heading.
        var missing = heads.Where(head => !headings.ContainsKey(head)).ToArray();
        if (missing.Length != 0)
        {
            foreach (var product in products.FindMany(missing))
            {
                headings[product.Uid] = product;
            }
        }

        return new FamilyRead(options, optionStock, headings);
    }

    /// <summary>
    /// An option counts toward its family only while it is on sale: not archived, and admitted by
    /// the edition's availability.
    /// </summary>
    private bool IsListedOption(Product option) =>
        option.State == ProductState.Active
        && (availability is null || availability.IsAvailable(option.Uid));

    private (IReadOnlyDictionary<Guid, string> Brands, IReadOnlyDictionary<Guid, string> Categories) ReadDisplayNames()
    {
        var brandNames = new Dictionary<Guid, string>();
        var categoryNames = new Dictionary<Guid, string>();
        if (brands is not null)
        {
            foreach (var brand in brands.List())
            {
                brandNames[brand.Uid] = brand.Name;
            }
        }

        if (categories is not null)
        {
            foreach (var category in categories.List())
            {
                categoryNames[category.Uid] = category.Name;
            }
        }

        return (brandNames, categoryNames);
    }

    /// <summary>
    /// One summary per family whose heading was read: its options as rows
    /// (the page's own rows where the page holds them), sorted by their
    /// option words, the price range they span, and the family's stock —
    /// the parent's own when the parent is on the page, otherwise the sum
    /// of its options.
    /// </summary>
    private static List<FamilySummary> SummariseFamilies(List<Product> page, List<ProductHit> hits,
        FamilyRead read, IReadOnlyDictionary<Guid, CounterStock> held,
        Dictionary<Guid, IReadOnlyList<string>> optionWords,
        Dictionary<Guid, IReadOnlyList<string>> optionAttributes,
        IReadOnlySet<Guid> blockedFamilies, Dictionary<string, UnitDefinition>? unitsByCode,
        IReadOnlyDictionary<Guid, string> brandNames, IReadOnlyDictionary<Guid, string> categoryNames)
    {
        var listedRows = new Dictionary<Guid, ProductHit>();
        foreach (var hit in hits)
        {
            listedRows.TryAdd(hit.Uid, hit);
        }

        var families = new List<FamilySummary>();
        var onPage = new HashSet<Guid>();
        foreach (var uid in page.Select(each => each.Uid))
        {
            onPage.Add(uid);
        }

        foreach (var group in read.Options.GroupBy(option => option.ParentUid))
        {
            // Options whose parent is unknown or has no heading read get no family summary.
            if (group.Key is not { } parentUid || !read.Headings.TryGetValue(parentUid, out var heading))
            {
                continue;
            }

            var rows = new List<ProductHit>();
            foreach (var option in group)
            {
                if (listedRows.TryGetValue(option.Uid, out var listed))
                {
                    rows.Add(listed);
                    continue;
                }

                var inStock = read.OptionStock.TryGetValue(option.Uid, out var optionStock);
                rows.Add(new ProductHit(option.Uid, option.Name, option.Sku, option.UnitCode, option.RetailPrice,
                    option.State, option.IsIncomplete,
                    inStock ? optionStock.Available : null,
                    inStock ? optionStock.Condition : null)
                {
                    FamilyHoldsStock = blockedFamilies.Contains(parentUid),
                    VariantValues = optionWords.TryGetValue(option.Uid, out var values) ? values : null,
                    VariantAttributes = optionAttributes.TryGetValue(option.Uid, out var attributes) ? attributes : null,
                    ParentName = heading.Name,
                    ParentUid = parentUid,
                    CapturesQuantityOnAdd = unitsByCode is not null
                        && unitsByCode.TryGetValue(option.UnitCode, out var unit)
                        && unit.CapturesQuantityOnAdd
                });
            }

            // Options sort case-insensitively by their joined option words.
            rows.Sort((left, right) => string.Compare(
                string.Join(' ', left.OptionWords), string.Join(' ', right.OptionWords),
                StringComparison.OrdinalIgnoreCase));

            Money? lowest = null;
            Money? highest = null;
            foreach (var row in rows)
            {
                if (row.RetailPrice is { } price)
                {
                    lowest = lowest is null || price < lowest.Value ? price : lowest;
                    highest = highest is null || price > highest.Value ? price : highest;
                }
            }

            Quantity? available = null;
            StockCondition? condition = null;
            // The parent's own stock counts only when the parent is on the page, because only then
            // was its stock merged with the family's. Otherwise the options are summed and
            // classified with no minimum.
            if (held.TryGetValue(parentUid, out var own) && onPage.Contains(parentUid))
            {
                available = own.Available;
                condition = own.Condition;
            }
            else
            {
                foreach (var option in group)
                {
                    if (read.OptionStock.TryGetValue(option.Uid, out var optionStock))
                    {
                        try
                        {
                            available = available is null
                                ? optionStock.Available
                                : available.Value + optionStock.Available;
                        }
                        catch (InvalidOperationException)
                        {
                            // An option's number the family cannot take in
                            // its unit is left out of the sum.
                        }
                    }
                }

                condition = available is { } total ? Replenishment.Classify(total, null) : null;
            }

            var brandName = heading.BrandUid is { } brand
                && brandNames.TryGetValue(brand, out var namedBrand) ? namedBrand : string.Empty;
            var categoryName = heading.CategoryUid is { } category
                && categoryNames.TryGetValue(category, out var namedCategory) ? namedCategory : string.Empty;
            families.Add(new FamilySummary(parentUid, heading.Name, heading.Sku, brandName, categoryName,
                heading.GenericName, heading.SaltComposition, rows, lowest, highest, available, condition,
                blockedFamilies.Contains(parentUid)));
        }

        return families;
    }

    /// <summary>
    /// Replaces each stock-tracked, unserialised product's row by its pack
    /// rows where it has sellable pack levels. A product found only through
    /// pack words stays only while those words still reach one of its live
    /// rows. Rows the typed words chose by unit alone follow the others,
    /// at most <see cref="MaximumUnitOnlyProducts"/> products of them.
    /// </summary>
    private List<ProductHit> ExpandPacks(List<ProductHit> hits, List<Product> page,
        IReadOnlyDictionary<Guid, CounterStock> held, Dictionary<string, UnitDefinition> unitsByCode,
        Dictionary<Guid, string> headingNames, string normalisedQuery, ProductSearchRequest request,
        IReadOnlyDictionary<Guid, MatchScore> scores)
    {
        var packable = new List<Guid>();
        var foundByPackWords = false;
        for (var position = 0; position < page.Count; position++)
        {
            // Products with variants, serial-tracked products and products that do not affect
            // stock never expand into packs.
            if (page[position].AffectsStock && !page[position].SerialTracked && !hits[position].HasVariants)
            {
                packable.Add(page[position].Uid);
            }

            // The flag records whether any page product was found through pack words. Such a
            // product still needs checking below even when no product has pack levels, so it can
            // be dropped.
            foundByPackWords |= scores[page[position].Uid].PackWords is not null;
        }

        var levels = packable.Count != 0
            ? packLevels!.ForProducts(packable)
            : new Dictionary<Guid, IReadOnlyList<PackLevel>>();
        // With no levels and nothing found by pack words, nothing can change, and the hits are
        // returned as they are.
        if (levels.Count == 0 && !foundByPackWords)
        {
            return hits;
        }

        var typed = Search.PackSearchWords.Typed(normalisedQuery);
        var rowsByProduct = new List<ProductRows>();
        for (var position = 0; position < hits.Count; position++)
        {
            var hit = hits[position];
            var product = page[position];
            ProductRows? rows = levels.TryGetValue(product.Uid, out var productLevels)
                ? RowsOf(hit, product, productLevels, held,
                    code => unitsByCode.TryGetValue(code, out var unit) ? unit : null,
                    headingNames, typed, request)
                : null;

            // A product found by pack words is dropped entirely when those words no longer reach
            // any of its live rows. With no qualifying levels, rows is null, so it is always
            // dropped.
            if (scores[product.Uid].PackWords is { } packWords
                && !StillFoundByPackWords(product.Uid, packWords, rows?.LiveWords))
            {
                continue;
            }

            if (rows is not { } found)
            {
                rowsByProduct.Add(new ProductRows([hit], false, Array.Empty<string>()));
                continue;
            }

            // A product whose narrowing left no row is dropped instead of falling back to its
            // plain hit.
            if (found.Rows.Count > 0)
            {
                rowsByProduct.Add(found);
            }
        }

        var expanded = new List<ProductHit>(hits.Count);
        foreach (var rows in rowsByProduct)
        {
            // Rows that are not unit-only are added first, in page order. Unit-only products
            // follow them.
            if (!rows.UnitOnly)
            {
                expanded.AddRange(rows.Rows);
            }
        }

        var unitOnlyProducts = 0;
        foreach (var rows in rowsByProduct)
        {
            // The counter increments on every unit-only product, so only the first
            // MaximumUnitOnlyProducts of them contribute rows. Later ones are dropped without
            // being counted further.
            if (rows.UnitOnly && unitOnlyProducts++ < MaximumUnitOnlyProducts)
            {
                expanded.AddRange(rows.Rows);
            }
        }

        return expanded;
    }

    /// <summary>
    /// The base row and one row per sellable, priced pack level whose factor
    /// multiplies out to the base unit, each with its stock in whole packs.
    /// Typed words that reach only pack words narrow the rows to the packs
    /// they reach; when every typed word does, the product is unit-only.
    /// No rows are returned when no pack level qualifies.
    /// </summary>
    private static ProductRows? RowsOf(ProductHit hit, Product product, IReadOnlyList<PackLevel> levels,
        IReadOnlyDictionary<Guid, CounterStock> held, Func<string, UnitDefinition?> resolve,
        Dictionary<Guid, string> headingNames, IReadOnlyList<string> typed, ProductSearchRequest request)
    {
        // Only unarchived, sold levels with a non-zero price qualify. They are ordered by factor
        // and then uid, so position and inner counts follow from smallest pack to largest.
        var sold = levels
            .Where(level => !level.IsArchived && level.IsSold && level.SellPrice is { IsZero: false })
            .OrderBy(level => level.Factor)
            .ThenBy(level => level.Uid)
            .ToList();
        if (sold.Count == 0 || resolve(product.UnitCode) is not { } baseDefinition)
        {
            return null;
        }

        Unit baseUnit;
        try
        {
            baseUnit = baseDefinition.ToUnit(resolve);
        }
        catch (InvalidOperationException)
        {
            return null;
        }

        var inStock = held.TryGetValue(product.Uid, out var stockRow);
        List<PackCandidate> candidates =
        [
            new PackCandidate(
                Search.PackSearchWords.ForUnit(baseDefinition.Code, baseDefinition.Name,
                    baseDefinition.NameUrdu, baseDefinition.Abbreviation),
                hit with
                {
                    Pack = new PackRow(null, product.UnitCode, 1L, product.UnitCode),
                    // The root row counts its stock in the product's own unit (whole units, as the packs do).
                    AvailableStock = inStock && baseUnit.FactorToBase > 1L
                        ? Quantity.FromDecimal(decimal.Round(Math.Max(0m, stockRow.Available.ToBase().ToDecimal()) / baseUnit.FactorToBase,
                            baseUnit.DecimalPlaces, MidpointRounding.ToZero), baseUnit)
                        : hit.AvailableStock,
                })
        ];

        var position = 0;
        PackLevel? previous = null;
        foreach (var level in sold)
        {
            // A level whose factor cannot be multiplied out to the base unit is skipped without
            // advancing the position counter. The parent's base row and the other levels still
            // stand.
            if (!PackLevel.TryGetRootFactor(level.Factor, baseUnit, out var rootFactor))
            {
                continue;
            }

            var definition = resolve(level.UnitCode);
            position++;
            // The inner count is kept only when this level's factor divides evenly by the previous
            // sold level's. Example: a 12 box after a 6 pack gives 2 inner packs. A 10 after a 6,
            // or any previous factor of zero or less, gives 0 and leaves the inner unit code
            // empty.
            var innerCount = previous is not null && previous.Factor > 0L && level.Factor % previous.Factor == 0L
                ? level.Factor / previous.Factor
                : 0L;
            var innerUnitCode = innerCount > 0L ? previous!.UnitCode : string.Empty;
            previous = level;
            var words = Search.PackSearchWords.ForLevel(
                definition is null
                    ? Search.PackSearchWords.ForUnit(level.UnitCode, string.Empty, string.Empty, string.Empty)
                    : Search.PackSearchWords.ForUnit(definition.Code, definition.Name, definition.NameUrdu,
                        definition.Abbreviation),
                level.Factor);
            var packUnit = level.AsUnit(baseUnit);

            Quantity? available = null;
            StockCondition? condition = null;
            if (inStock)
            {
                var scaled = stockRow.Available.ToBase().ScaledUnits;
                // Stock is read in base scaled units and divided by one pack's base size times the
                // million scale, so only whole packs count. Example: 25 base units under a
                // factor-12 pack are 25,000,000 scaled, divided by 12,000,000, giving 2 packs.
                // Stock at or below zero shows as zero packs rather than a negative count.
                var wholePacks = scaled <= 0L ? 0L : scaled / (rootFactor * 1_000_000L);
                available = Quantity.FromDecimal(wholePacks, packUnit);
                condition = Replenishment.Classify(available.Value, stockRow.Minimum);
            }

            candidates.Add(new PackCandidate(words, hit with
            {
                RetailPrice = PriceOf(level, product, request),
                CapturesQuantityOnAdd = false,
                AvailableStock = available,
                Condition = condition,
                Pack = new PackRow(level.Uid, level.UnitCode, level.Factor, product.UnitCode)
                {
                    Position = position,
                    InnerCount = innerCount,
                    InnerUnitCode = innerUnitCode
                }
            }));
        }

        // Only the base candidate is left, so no pack level qualified. Null tells the caller to
        // keep the plain hit unchanged.
        if (candidates.Count == 1)
        {
            return null;
        }

        var ownWords = Search.PackSearchWords.NameWords(product.Name);
        IReadOnlyList<string> headingWords = product.ParentUid is { } parent
            && headingNames.TryGetValue(parent, out var headingName)
            ? Search.PackSearchWords.NameWords(headingName)
            : Array.Empty<string>();
        List<string> nameWords = [.. ownWords, .. headingWords];

        // A typed word narrows the rows only when it misses every name word, the product's own and
        // its parent's, and still reaches some pack candidate. Words that reach the name narrow
        // nothing.
        var narrowing = typed
            .Where(word => !Search.PackSearchWords.Reaches(word, nameWords)
                && candidates.Any(candidate => Search.PackSearchWords.Reaches(word, candidate.Words)))
            .ToList();
        var rows = candidates
            .Where(candidate => narrowing.All(word => Search.PackSearchWords.Reaches(word, candidate.Words)))
            .Select(candidate => candidate.Hit)
            .ToList();
        // The product is unit-only when every typed word is a narrowing word. An empty query is
        // never unit-only.
        var unitOnly = typed.Count > 0 && narrowing.Count == typed.Count;
        return new ProductRows(rows, unitOnly,
            [.. candidates.SelectMany(candidate => candidate.Words).Distinct(StringComparer.Ordinal)]);
    }

    /// <summary>
    /// Whether the typed words that found a product through its pack words
    /// still reach the words of its live rows — directly, or through a
    /// one-product catalogue built from those words.
    /// </summary>
    private static bool StillFoundByPackWords(Guid product, IReadOnlyList<string> typedWords,
        IReadOnlyList<string>? liveWords)
    {
        // A product with no live rows, or none at all, can no longer be found by its pack words.
        if (liveWords is null || liveWords.Count == 0)
        {
            return false;
        }

        if (typedWords.All(word => Search.PackSearchWords.Reaches(word, liveWords)))
        {
            return true;
        }

        // The check builds a throwaway catalogue holding just this product and its live words. It
        // answers whether the whole typed phrase matches as the real catalogue would, when no
        // single word reaches directly.
        var probe = Search.ProductSearchCatalogue.Build(new Search.SearchCatalogueInput(
            [.. liveWords.Select(word => new Search.SearchTermRow(product, word, SearchTermWeight.Attribute))],
            [new Search.ProductSearchState(product, false)],
            NoPopularity));
        return probe.Match(string.Join(' ', typedWords), SearchWeightMask.Of(SearchTermWeight.Attribute), true, 1)
            .Matches.Count > 0;
    }

    /// <summary>
    /// Prices each plain row of the page as the customer group in the cart
    /// would buy it.
    /// </summary>
    private void PriceRowsUnderGroup(List<ProductHit> hits, List<Product> page, CustomerGroupDiscount group)
    {
        var facts = groupPrices?.Invoke()?.FindMany(group.GroupUid, [.. page.Select(each => each.Uid)]);
        for (var position = 0; position < hits.Count; position++)
        {
            // Variant heads and unpriced rows keep their price. Only rows that still align with
            // the page by position are repriced.
            if (hits[position].HasVariants || hits[position].RetailPrice is not { } retail)
            {
                continue;
            }

            CartGroupPrice? own = facts is not null && facts.TryGetValue(page[position].Uid, out var found)
                ? found
                : null;
            hits[position] = hits[position] with
            {
                RetailPrice = BasePriceUnderGroup(retail, page[position], group, own)
            };
        }
    }

    private static Money BasePriceUnderGroup(Money retail, Product product, CustomerGroupDiscount group,
        CartGroupPrice? facts)
    {
        var minimum = facts?.Minimum ?? product.MinSellingPrice;
        // A group's set price overrides the discount and is still held to the group's minimum, or
        // else the product's.
        if (facts?.SetPrice is { } setPrice)
        {
            return GroupUnitPrice.ForSetPrice(setPrice, minimum).Item1;
        }

        if (!group.GivesDiscount || product.DiscountProhibited)
        {
            return retail;
        }

        try
        {
            // The price is for one base unit, so the quantity factor is 1.
            return PackPricing.PriceForGroup(retail, group, minimum, 1L, RoundingMode.HalfUp).Item1;
        }
        catch (OverflowException)
        {
            return retail;
        }
    }

    private static Money? PriceOf(PackLevel level, Product product, ProductSearchRequest request)
    {
        var price = level.SellPrice!.Value;
        if (!request.Group.GivesDiscount || product.DiscountProhibited)
        {
            return price;
        }

        try
        {
            // A pack's price goes through group pricing with the pack's factor, and the product's
            // own minimum selling price applies.
            return PackPricing.PriceForGroup(price, request.Group, product.MinSellingPrice, level.Factor,
                RoundingMode.HalfUp).Item1;
        }
        catch (OverflowException)
        {
            return price;
        }
    }

    private readonly record struct MatchScore(
        SearchMatchTier Tier, SearchTermWeight Weight, string Term,
        IReadOnlyList<string>? PackWords = null);

    private readonly record struct Ranking(
        IReadOnlyList<Guid> Uids, IReadOnlyDictionary<Guid, MatchScore> Scores, bool Truncated,
        int? Total = null);

    /// <summary>
    /// The family's headings and options and their stock, in one
    /// record — the only shape the page's enrichment cannot be handed
    /// as a bare dictionary: a caller that knows the page's parents are
    /// there (families rank by the stock they are read for).
    /// </summary>
    private sealed record FamilyRead(
        IReadOnlyList<Product> Options, IReadOnlyDictionary<Guid, CounterStock> OptionStock,
        IReadOnlyDictionary<Guid, Product> Headings)
    {
        internal static FamilyRead Empty { get; } = new(Array.Empty<Product>(),
            new Dictionary<Guid, CounterStock>(), new Dictionary<Guid, Product>());
    }

    private readonly record struct ProductRows(
        List<ProductHit> Rows, bool UnitOnly, IReadOnlyList<string> LiveWords);

    /// <summary>
    /// One level priced at one unit, as a row of the page: its unit's
    /// own words verbatim and its quantity in that unit.
    /// </summary>
    private readonly record struct PackCandidate(IReadOnlyList<string> Words, ProductHit Hit);
}
