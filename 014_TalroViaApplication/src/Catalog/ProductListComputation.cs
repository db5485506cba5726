/*
 * Turns one captured product snapshot and per-product stock rows into filtered, sorted and paged
 * product-list pages. Prepare builds a row for every product once, folding option prices and stock
 * into their parent, and counts the worklists. PageOf then filters that basis by worklist,
 * category, brand, import set and stock, orders it, and cuts a page either as flat rows or as
 * families of a parent with its options. A search's matching UIDs become ranks that drive
 * best-match order and decide which families unfold. Paging against a held basis reuses its rows
 * instead of rebuilding them.
 */
namespace TalroVia.Application.Catalog;

using TalroVia.Application.Inventory;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;

/// <summary>
/// The catalog list as pure computation: the rows, their counts and the page of
/// an order/filter/scope/page. One implementation shape for every screen that
/// asks for a product list.
/// </summary>
public static class ProductListComputation
{
    /// <summary>
    /// The stock list's answer: the page, computed from one captured snapshot,
    /// with the request's matching UIDs carried in the same answer.
    /// </summary>
    public static ProductListPage Page(
        ProductListSnapshot facts,
        IReadOnlyDictionary<Guid, StockListRow> stockRows,
        ProductListRequest request)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(stockRows);
        ArgumentNullException.ThrowIfNull(request);
        // Any basis carried on the request is cleared, so the page is cut from the rows just
        // prepared from these facts, and that fresh basis travels back on the page.
        return PageOf(Prepare(facts, stockRows), request with { Basis = null });
    }
    /// <summary>
    /// The basis's expensive work, once: the rows in store order, including their
    /// option rows, and the counts. <see cref="Page(ProductListBasis, ProductListRequest)"/>
    /// against the result asks it for a page.
    /// </summary>
    public static ProductListBasis Prepare(
        ProductListSnapshot facts,
        IReadOnlyDictionary<Guid, StockListRow> stockRows)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(stockRows);
        // The counts are taken over every row before any filter, so each page cut from this basis
        // carries the same worklist counts whatever its filters.
        var rows = Rows(facts, stockRows);
        return new ProductListBasis(facts, rows, Count(rows, facts));
    }

    /// <summary>
    /// A page of a prepared basis: no store access, no row rebuild — none at all
    /// between two pages of it. Each page carries the basis it was computed
    /// against, so a caller clicks the next page against the rows behind its
    /// banner.
    /// </summary>
    public static ProductListPage Page(ProductListBasis basis, ProductListRequest request)
        => PageOf(basis, request);

    private static ProductListPage PageOf(ProductListBasis basis, ProductListRequest request)
    {
        ArgumentNullException.ThrowIfNull(basis);
        ArgumentNullException.ThrowIfNull(request);
        var facts = basis.Facts;
        // A null Matching means no search. A search that matched nothing still gives an empty rank
        // map, which lists nothing rather than everything.
        var rank = Ranks(request.Matching);
        // Best match without a search has nothing to rank by, so it falls back to newest first:
        // Created order with descending forced on, whatever the request's Descending says.
        var sort = request.Sort == ProductListSort.BestMatch && rank is null ? ProductListSort.Created : request.Sort;
        var descending = request.Sort == ProductListSort.BestMatch && rank is null || request.Descending;
        // The category filter takes the chosen category and its direct children only, so a
        // grandchild category's products do not pass, and neither does a product with no category
        // UID.
        var subtree = request.CategoryUid is { } root
            ? new HashSet<Guid> { root }.Union(facts.Categories.Where(category => category.ParentUid == root).Select(category => category.Uid)).ToHashSet()
            : null;
        // Under a search only matched UIDs are candidates, in match order; a UID with no row in
        // the basis is dropped.
        IEnumerable<ProductListRow> candidates = rank is { }
            ? rank.Keys.Select(uid => basis.RowByUid.GetValueOrDefault(uid)).OfType<ProductListRow>()
            : basis.Rows;

        // Every filter must pass. Category and brand are tested against the product's facts, since
        // the row holds only their names.
        bool IsListed(ProductListRow row)
            => IsIn(row, request.Worklist, facts)
                && (subtree is null || basis.FactsByUid[row.ProductUid].CategoryUid is { } category && subtree.Contains(category))
                && (request.BrandUid is not { } brand || basis.FactsByUid[row.ProductUid].BrandUid == brand)
                && (request.AddedByImport is null || request.AddedByImport.Contains(row.ProductUid))
                && InStock(row, request.Stock);

        // A zero or negative page size still yields one-row pages.
        var pageSize = Math.Clamp(request.PageSize, 1, 200);
        // AllRows lists every passing row flat; any other Show builds families, and only Grouped
        // lets a family unfold its options.
        return request.Show == ProductListShow.AllRows
            ? PageOfRows(basis, request, candidates.Where(IsListed), rank, sort, descending, pageSize)
            : PageOfFamilies(basis, request, candidates, IsListed, rank, sort, descending, pageSize);
    }

    /// <summary>
    /// Ranks are positions in the match list, lowest best, and a repeated UID keeps its first
    /// position. Example: [A, B, A] gives A=0 and B=1; TryAdd ignores the second A while the
    /// counter still advances.
    /// </summary>
    private static Dictionary<Guid, int>? Ranks(IReadOnlyCollection<Guid>? matching)
    {
        if (matching is null)
        {
            return null;
        }
        var ranks = new Dictionary<Guid, int>(matching.Count);
        var rank = 0;
        foreach (var uid in matching)
        {
            ranks.TryAdd(uid, rank++);
        }
        return ranks;
    }

    private static ProductListPage PageOfRows(
        ProductListBasis basis, ProductListRequest request, IEnumerable<ProductListRow> passing,
        Dictionary<Guid, int>? rank, ProductListSort sort, bool descending, int pageSize)
    {
        // Order still groups an option under its parent when that parent also passed; an option
        // whose parent was filtered out sorts as its own family.
        var matched = Order([.. passing], sort, descending, rank);
        // page is the last page index, so a request past the end lands on the last page. Example:
        // 45 rows at 20 per page give (45-1)/20 = 2, and PageIndex 7 clamps to 2; no rows give
        // index 0.
        var page = matched.Count == 0 ? 0 : (matched.Count - 1) / pageSize;
        var pageIndex = Math.Clamp(request.PageIndex, 0, page);
        // The matching UIDs leave out parent rows; the last argument is the matched row count.
        return new ProductListPage(
            [.. matched.Skip(pageIndex * pageSize).Take(pageSize)],
            matched.Count, pageIndex, pageSize, basis.Counts, basis.Facts.Products.Count,
            basis.Facts.Categories, basis.Facts.Brands,
            request.IncludeMatchingUids
                ? [.. matched.Where(row => !row.IsParent).Select(row => row.ProductUid)]
                : null, basis, matched.Count);
    }

    private static ProductListPage PageOfFamilies(
        ProductListBasis basis, ProductListRequest request, IEnumerable<ProductListRow> candidates,
        Func<ProductListRow, bool> passes, Dictionary<Guid, int>? rank, ProductListSort sort, bool descending, int pageSize)
    {
            // Passing rows gather under their parent's UID when that parent has a row in the
            // basis, else under their own UID. The parent need not pass itself, so a family can
            // appear because only its options matched.
            var families = new Dictionary<Guid, FamilyPlan>();
            foreach (var row in candidates)
            {
                if (!passes(row))
                {
                    continue;
                }
                var headUid = row.ParentUid is { } parent && basis.RowByUid.ContainsKey(parent) ? parent : row.ProductUid;
                if (!families.TryGetValue(headUid, out var family))
                {
                    // A family whose head did not pass is headed by the parent's basis row, with
                    // HeadMatched left false.
                    family = new FamilyPlan(headUid == row.ProductUid ? row : basis.RowByUid[headUid]);
                    families[headUid] = family;
                }
                if (headUid == row.ProductUid)
                {
                    family.HeadMatched = true;
                }
                else
                {
                    family.Matched.Add(row);
                }
                // A family ranks by its best-ranked passing member, so a parent whose option
                // matched first sorts as high as that option.
                if (rank is not null && rank.TryGetValue(row.ProductUid, out var bestRank) && bestRank < family.Rank)
                {
                    family.Rank = bestRank;
                }
            }
            var families_ = families.Values.ToList();
            // Families sort by their head rows, or by best rank under best match; the options
            // inside a family are ordered separately by OrderOptions.
            SortHeads(families_, family => family.Head, family => family.Rank, sort, descending);

            // Each family renders as its head line, its unfolded option lines and,
            // when only some options matched, a link line; the page's length is
            // the sum of the families' lines.
            var unfold = new Unfolding[families_.Count];
            long all = 0;
            for (var f = 0; f < families_.Count; f++)
            {
                unfold[f] = Unfold(families_[f], basis, request, passes, rank, sort);
                // Example: a head with two unfolded options and a link counts 4 lines; a collapsed
                // family counts 1.
                all += 1 + unfold[f].Options.Count + (unfold[f].Link ? 1 : 0);
            }
            var total = (int)all;
            // Pages are counted in rendered lines, not families, so one family can straddle two
            // pages.
            var pageCount = total == 0 ? 0 : (total - 1) / pageSize;
            var pageIndex = Math.Clamp(request.PageIndex, 0, pageCount);
            // high is the exclusive end of the page's line window, which starts at pageIndex *
            // pageSize; long arithmetic keeps the product out of int overflow.
            var high = (long)(pageIndex + 1) * pageSize;
            var rendered = new List<ProductListRow>(pageSize);
            {
                long begin = 0;
                for (var f = 0; f < families_.Count && begin < high; f++)
                {
                    var (state, options, link, matched) = unfold[f];
                    var size = 1 + options.Count + (link ? 1 : 0);
                    if (begin + size <= (long)pageIndex * pageSize)
                    {
                        begin += size;
                        continue;
                    }
                    var head = families_[f].Head;
                    for (var i = 0; i < size; i++)
                    {
                        var line = begin + i;
                        if (line < (long)pageIndex * pageSize || line >= high)
                        {
                            continue;
                        }
                        rendered.Add(i == 0
                            ? head with { Family = state, MatchedOptions = matched }
                            : i <= options.Count
                                ? options[i - 1]
                                : head with { Kind = ProductListRowKind.ShowAllOptions, Family = ProductListFamily.None });
                    }
                    begin += size;
                }
            }
        // Matching UIDs follow family order: a leaf head that passed itself, then its passing
        // options in option order. They cover every passing option, unfolded or not; parent heads
        // are left out.
        List<Guid>? matching = null;
        if (request.IncludeMatchingUids)
        {
            matching = [];
            foreach (var family in families_)
            {
                if (!family.Head.IsParent && family.HeadMatched)
                {
                    matching.Add(family.Head.ProductUid);
                }
                matching.AddRange(OrderOptions(family.Matched, sort, rank).Select(option => option.ProductUid));
            }
        }
            // The last argument is the family count rather than the rendered line count.
            return new ProductListPage(
                rendered, total, pageIndex, pageSize, basis.Counts, basis.Facts.Products.Count,
                basis.Facts.Categories, basis.Facts.Brands, matching, basis, families_.Count);
    }
    /// <summary>
    /// One family's render: expanded with its passing options when the request
    /// expands it, collapsed when the request collapses it or nothing was
    /// searched, and — when a search matched only some options — expanded with
    /// those options plus a link to show them all.
    /// </summary>
    private static Unfolding Unfold(
        FamilyPlan family, ProductListBasis basis, ProductListRequest request,
        Func<ProductListRow, bool> passes, Dictionary<Guid, int>? rank, ProductListSort sort)
    {
        var head = family.Head;
        // Only a parent head under Grouped can unfold; every other family renders as one line with
        // no family state.
        if (request.Show != ProductListShow.Grouped || !head.IsParent)
        {
            return new Unfolding(ProductListFamily.None, [], false);
        }
        // An explicitly expanded family shows each of its listed options that passes the filters,
        // not only search matches; when none pass it renders as a plain line.
        if (request.ExpandedFamilies?.Contains(head.ProductUid) == true)
        {
            var shown = head.Options.Select(uid => basis.RowByUid.GetValueOrDefault(uid)).OfType<ProductListRow>()
                .Where(passes).ToList();
            return shown.Count == 0
                ? new Unfolding(ProductListFamily.None, [], false)
                : new Unfolding(ProductListFamily.Expanded, OrderOptions(shown, sort, rank), false);
        }
        // The family stays collapsed when the request collapses it, when there was no search, or
        // when no option matched; it is marked Collapsed only if the head lists options.
        if (request.CollapsedFamilies?.Contains(head.ProductUid) == true || rank is null || family.Matched.Count == 0)
        {
            return new Unfolding(head.Options.Count > 0 ? ProductListFamily.Collapsed : ProductListFamily.None, [], false);
        }
        // A search that matched some options unfolds just those with a link to the rest. Example:
        // options A, B and C with A and C matched give A, C, a link and Matched 2; matching all
        // three leaves the family collapsed.
        var matched = family.Matched.Select(option => option.ProductUid).ToHashSet();
        return !head.Options.All(matched.Contains)
            ? new Unfolding(ProductListFamily.Expanded, OrderOptions(family.Matched, sort, rank), true, family.Matched.Count)
            : new Unfolding(ProductListFamily.Collapsed, [], false);
    }

    /// <summary>
    /// Options sort by name then UID, except under best match with a search, where rank comes first
    /// and unranked options follow ranked ones. Price, stock and date orders and the descending
    /// flag do not apply to options.
    /// </summary>
    private static List<ProductListRow> OrderOptions(
        List<ProductListRow> options, ProductListSort sort, IReadOnlyDictionary<Guid, int>? rank)
        => sort == ProductListSort.BestMatch && rank is not null
            ? [.. options.OrderBy(option => rank.GetValueOrDefault(option.ProductUid, int.MaxValue))
                .ThenBy(option => option.Name, StringComparer.OrdinalIgnoreCase).ThenBy(option => option.ProductUid)]
            : [.. options.OrderBy(option => option.Name, StringComparer.OrdinalIgnoreCase).ThenBy(option => option.ProductUid)];

    /// <summary>
    /// Accumulates one family while passing rows are gathered: Rank starts at int.MaxValue so any
    /// ranked member lowers it, and Matched holds only passing members other than the head.
    /// </summary>
    private sealed class FamilyPlan(ProductListRow head)
    {
        public ProductListRow Head { get; } = head;
        public bool HeadMatched { get; set; }
        public List<ProductListRow> Matched { get; } = [];
        public int Rank { get; set; } = int.MaxValue;
    }

    /// <summary>
    /// Matched is set only for a partial search match and stays zero otherwise.
    /// </summary>
    private readonly record struct Unfolding(
        ProductListFamily State, IReadOnlyList<ProductListRow> Options, bool Link, int Matched = 0);

    private static void SortHeads<T>(
        List<T> families, Func<T, ProductListRow> head, Func<T, int> bestRank,
        ProductListSort sort, bool descending)
    {
        // Best match orders by ascending rank, then name, then UID, and ignores descending.
        if (sort == ProductListSort.BestMatch)
        {
            families.Sort((left, right) =>
            {
                var value = bestRank(left).CompareTo(bestRank(right));
                if (value == 0)
                {
                    value = StringComparer.OrdinalIgnoreCase.Compare(head(left).Name, head(right).Name);
                }
                return value == 0 ? head(left).ProductUid.CompareTo(head(right).ProductUid) : value;
            });
            return;
        }
        // Descending negates the whole comparison, name and UID ties included. Nulls is told the
        // direction so a missing price or on-hand compares after a value ascending (1) and,
        // negated from -1, after it descending too, so missing values stay last both ways.
        families.Sort((left, right) => CompareKeys(head(left), head(right), sort, descending) * (descending ? -1 : 1));
    }

    private static int CompareKeys(ProductListRow left, ProductListRow right, ProductListSort sort, bool descending)
    {
        // Name contributes 0 so the name tie-break decides. SortHeads handles BestMatch before
        // calling here, so any sort reaching the default arm throws.
        var value = sort switch
        {
            ProductListSort.Name => 0,
            ProductListSort.Created => left.CreatedAtUtc.CompareTo(right.CreatedAtUtc),
            ProductListSort.Price => Nulls(left.Price?.ScaledUnits, right.Price?.ScaledUnits, descending),
            ProductListSort.OnHand => Nulls(left.OnHand?.ScaledUnits, right.OnHand?.ScaledUnits, descending),
            _ => throw new ArgumentOutOfRangeException(nameof(sort), sort, "Not a declared product-list order.")
        };
        if (value == 0)
        {
            value = StringComparer.OrdinalIgnoreCase.Compare(left.Name, right.Name);
        }
        return value == 0 ? left.ProductUid.CompareTo(right.ProductUid) : value;
    }

    /// <summary>
    /// A listing's rows: the catalog's rows in store order, the category names
    /// and groups flattened and the ranges summarised, with the on-hand the
    /// caller computed from the stock flows alongside. Nothing is sorted,
    /// filtered or paged here — <see cref="Order(IReadOnlyList{ProductListRow}, ProductListSort, bool)"/>
    /// and <see cref="Count"/> do that, each against the rows, and every caller
    /// asks them rather than restating the rule.
    /// </summary>
    public static IReadOnlyList<ProductListRow> Rows(
        ProductListSnapshot facts, IReadOnlyDictionary<Guid, StockListRow> stockRows)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(stockRows);
        // ToDictionary throws if the snapshot repeats a category or brand UID.
        var categories = facts.Categories.ToDictionary(category => category.Uid);
        var brands = facts.Brands.ToDictionary(brand => brand.Uid, brand => brand.Name);
        // A product with no options gets an empty list from the lookup and becomes a leaf row.
        var options = facts.Products.Where(product => product.ParentUid is not null).ToLookup(product => product.ParentUid!.Value);
        var rows = new List<ProductListRow>(facts.Products.Count);
        // Every product gets a row, options included, in the snapshot's order.
        foreach (var product in facts.Products)
        {
            rows.Add(Row(product, [.. options[product.Uid]], categories, brands, stockRows));
        }
        return rows;
    }

    /// <summary>
    /// Whether the screens' worklist <paramref name="worklist"/> includes the
    /// row — over the row's state and its leaf/parent kind, and, for the three
    /// that need more than the row holds, over the explicit sets the snapshot
    /// carries. The screens never restate these rules.
    /// </summary>
    public static bool IsIn(ProductListRow row, ProductWorklist worklist, ProductListSnapshot facts)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(facts);
        var leaf = !row.IsParent;
        var active = row.State == ProductState.Active;
        // Every worklist but Archived needs an active row. The barcode, not-sold and never-stocked
        // lists also skip parent rows and test the snapshot's sets. NoCategory tests the resolved
        // name, so a category UID missing from the snapshot counts as no category.
        return worklist switch
        {
            ProductWorklist.All => active,
            ProductWorklist.Incomplete => active && row.IsIncomplete,
            ProductWorklist.NoBarcode => active && leaf && !facts.WithBarcode.Contains(row.ProductUid),
            ProductWorklist.NoCategory => active && row.CategoryName.Length == 0,
            ProductWorklist.NotSold => active && leaf && !facts.SoldSince.Contains(row.ProductUid),
            ProductWorklist.Archived => row.State == ProductState.Archived,
            ProductWorklist.NeverStocked => active && leaf && facts.NeverStocked.Contains(row.ProductUid),
            _ => throw new ArgumentOutOfRangeException(nameof(worklist), worklist, "Not a declared worklist.")
        };
    }

    /// <summary>
    /// The seven worklist counts over the listing's rows. Never-stocked is zero
    /// when the snapshot holds no never-stocked products.
    /// </summary>
    public static ProductWorklistCounts Count(IReadOnlyList<ProductListRow> rows, ProductListSnapshot facts)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(facts);
        // The never-stocked count short-circuits to zero on an empty set, which matches counting,
        // since membership in an empty set cannot pass.
        return new ProductWorklistCounts(
            rows.Count(row => IsIn(row, ProductWorklist.All, facts)),
            rows.Count(row => IsIn(row, ProductWorklist.Incomplete, facts)),
            rows.Count(row => IsIn(row, ProductWorklist.NoBarcode, facts)),
            rows.Count(row => IsIn(row, ProductWorklist.NoCategory, facts)),
            rows.Count(row => IsIn(row, ProductWorklist.NotSold, facts)),
            rows.Count(row => IsIn(row, ProductWorklist.Archived, facts)),
            facts.NeverStocked.Count == 0 ? 0 : rows.Count(row => IsIn(row, ProductWorklist.NeverStocked, facts)));
    }

    /// <summary>
    /// The rows in sorted order (ties by name then UID) — the one ordering rule
    /// every listing shares.
    /// </summary>
    public static IReadOnlyList<ProductListRow> Order(
        IReadOnlyList<ProductListRow> rows, ProductListSort sort, bool descending)
        => Order(rows, sort, descending, null);
    public static IReadOnlyList<ProductListRow> Order(
        IReadOnlyList<ProductListRow> rows, ProductListSort sort, bool descending, IReadOnlyDictionary<Guid, int>? rank)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Same fallback as paging: best match without ranks becomes Created, newest first.
        if (sort == ProductListSort.BestMatch && rank is null)
        {
            sort = ProductListSort.Created;
            descending = true;
        }
        var present = rows.Select(row => row.ProductUid).ToHashSet();
        // ToDictionary throws if two rows share a product UID.
        var byUid = rows.ToDictionary(row => row.ProductUid);
        // Options are grouped under their parent when it is present, so a family
        // is ordered by its head and its options follow it.
        int RankOf(Guid uid) => rank is not null && rank.TryGetValue(uid, out var value) ? value : int.MaxValue;
        // An option joins its parent's group only when the parent is among these rows; otherwise
        // it heads its own group. A group ranks by its best member.
        var families = rows.GroupBy(row => row.ParentUid is { } parent && present.Contains(parent) ? parent : row.ProductUid).ToList();
        SortHeads(families, family => byUid[family.Key], family => family.Min(row => RankOf(row.ProductUid)), sort, descending);
        var ordered = new List<ProductListRow>(rows.Count);
        foreach (var family in families)
        {
            // The group's key row comes first, so a group always starts with its parent or with
            // its lone row.
            ordered.Add(byUid[family.Key]);
            ordered.AddRange(OrderOptions([.. family.Where(row => row.ProductUid != family.Key)], sort, rank));
        }
        return ordered;
    }

    private static int Nulls(long? left, long? right, bool descending) => (left, right) switch
    {
        (null, null) => 0,
        (null, _) => descending ? -1 : 1,
        (_, null) => descending ? 1 : -1,
        _ => left.Value.CompareTo(right.Value)
    };

    /// <summary>
    /// InStock tests on-hand, which a parent carries as its options' sum; Low and Out test the
    /// stock status, which only leaf rows take from their own stock row, so a parent row never
    /// passes Low or Out.
    /// </summary>
    private static bool InStock(ProductListRow row, ProductStockFilter filter) => filter switch
    {
        ProductStockFilter.Any => true,
        ProductStockFilter.InStock => row.OnHand is { ScaledUnits: > 0 },
        ProductStockFilter.Low => row.Stock == StockStatus.Low,
        ProductStockFilter.Out => row.Stock is StockStatus.Out or StockStatus.BelowZero,
        _ => throw new ArgumentOutOfRangeException(nameof(filter), filter, "Not a declared stock filter.")
    };

    private static ProductListRow Row(
        ProductListFacts product,
        List<ProductListFacts> options,
        Dictionary<Guid, ProductListCategory> categories,
        Dictionary<Guid, string> brands,
        IReadOnlyDictionary<Guid, StockListRow> stockRows)
    {
        // A category resolves only when its UID is in the snapshot; the group is that category's
        // direct parent, one level up.
        var category = product.CategoryUid is { } uid && categories.TryGetValue(uid, out var found) ? found : null;
        var group = category?.ParentUid is { } parent && categories.TryGetValue(parent, out var parentCategory) ? parentCategory : null;
        Money? price = product.Price;
        Money? priceTo = null;
        Quantity? onHand = null;
        StockStatus? stock = null;
        // A parent takes price and on-hand from its options and keeps a null stock status; a leaf
        // takes on-hand and status from its own stock row.
        if (options.Count > 0)
        {
            // A parent's selling price is the range over its active options
            // (over all of them when the parent itself is archived).
            var prices = options.Where(option => option.State == ProductState.Active || product.State == ProductState.Archived).Select(option => option.Price!.Value).ToList();
            // When no option qualifies, the parent keeps its own price. Example: option prices 5,
            // 8 and 8 give price 5 and priceTo 8; all at 5 give price 5 and no priceTo.
            if (prices.Count > 0)
            {
                price = prices.Min();
                var high = prices.Max();
                priceTo = high == price ? null : high;
            }
            // A parent's on-hand is the sum over every option's stock row,
            // archived options included.
            foreach (var option in options)
            {
                if (stockRows.TryGetValue(option.Uid, out var optionStock))
                {
                    // The sum starts at zero in the first found option's unit; a parent with no
                    // option stock rows keeps a null on-hand.
                    onHand = (onHand ?? Quantity.Zero(optionStock.OnHand.Unit)) + optionStock.OnHand;
                }
            }
        }
        else if (stockRows.TryGetValue(product.Uid, out var own))
        {
            onHand = own.OnHand;
            stock = own.Status;
        }
        // The option UID list uses the same active-or-archived-parent rule as the price range. The
        // family state starts as None with no matched options and is stamped per page, and a brand
        // UID absent from the snapshot gives an empty brand name.
        return new ProductListRow(
            product.Uid,
            product.Name,
            product.Sku,
            product.ParentUid,
            product.VariantKey,
            options.Count,
            category?.Name ?? string.Empty,
            group?.Name ?? string.Empty,
            product.UnitCode,
            price,
            priceTo,
            onHand,
            stock,
            product.Type,
            product.State,
            product.IsIncomplete,
            product.TileColour,
            product.HasPicture,
            product.Tracking,
            product.CreatedAtUtc,
            product.OptionWords,
            options.Count == 0 ? null : [.. options.Where(option =>
                option.State == ProductState.Active || product.State == ProductState.Archived).Select(option => option.Uid)],
            default,
            ProductListFamily.None,
            0,
            brands.GetValueOrDefault(product.BrandUid ?? Guid.Empty, string.Empty),
            product.GenericName,
            product.SaltComposition,
            product.Tags);
    }
}
