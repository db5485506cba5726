using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Editions;
using TalroVia.Core.Search;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
///  <para>THE SEARCH SERVICE OF THE DOWNLOADED CATALOGUE</para>
///  <para>
///   It searches the catalogue's PARENTS — family heads and standalone products —
///   and only the PARENTS: a family's packings are searched under their head's
///   names, so each family answers once. The result is the parent, its count of
///   packings as a figure, and whether the shop already carries it. A query that
///   is a barcode or a SKU finds its packing's family first.
///  </para>
///  <para>
///   A result is PAGED: the whole narrowed list is ordered first — ranked,
///   filtered, not-yet-in-shop parents ahead of the in-shop ones — and the page
///   is cut from that order.
///  </para>
///  <para>
///   A query that is not words but a barcode, a GTIN form or a SKU also finds its
///   packing by walking the item's packs in the pack store.
///  </para>
/// </summary>
[EditionFeature(Feature.ProductCatalogue)]
public sealed class LibrarySearch
{
    // The same columns, the same weights as the catalogue search — the library
    // and the catalogue are ranked on ONE scale.
    private static readonly SearchWeightMask Fields = SearchWeightMask.All;

    private readonly ILibraryStore store;
    private readonly Func<ShopCodes> shopCodes;
    private readonly object gate = new();

    private Snapshot? snapshot;
    private ShopCodes? codes;

    /// <summary>A library-search service reading its downloads from <paramref name="store" />, and the shop's codes from <paramref name="shopCodes" />.</summary>
    public LibrarySearch(ILibraryStore store, Func<ShopCodes> shopCodes)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(shopCodes);
        this.store = store;
        this.shopCodes = shopCodes;
    }

    /// <summary>Forget the snapshot and the shop's codes — the next search reads them again.</summary>
    public void Refresh()
    {
        lock (gate)
        {
            snapshot = null;
            codes = null;
        }
    }

    /// <summary>The whole downloaded catalogue, PARENTS and packings.</summary>
    public IReadOnlyList<LibraryItem> AllItems() => Current().Items;

    /// <summary>The item with that UID, or <c>null</c> when it is not among the downloads.</summary>
    public LibraryItem? Find(Guid uid) =>
        Current().ByUid.TryGetValue(uid, out LibraryItem? item) ? item : null;

    /// <summary>The packings OF a family, by the parent's UID — empty for a standalone product or an unknown UID.</summary>
    public IReadOnlyList<LibraryItem> OptionsOf(Guid parentUid) =>
        Current().Options.TryGetValue(parentUid, out List<LibraryItem>? options)
            ? options
            : [];

    /// <summary>
    ///  <para>The downloaded item registered under <paramref name="code" />, or <c>null</c>.</para>
    ///  <para>EXACT codes first — the literal BARCODE, then the SKU case-insensitively — and when the barcode is registered on several items the first one in the catalogue's order is the answer.</para>
    ///  <para>THEN the code's GTIN FORM — the same code under its other width. The literal code always wins; the form is only asked once it found nothing, and it is only taken when exactly one item owns it.</para>
    /// </summary>
    public LibraryItem? FindByCode(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        string c = code.Trim();
        if (c.Length == 0)
            return null;

        Snapshot current = Current();
        // The first item in catalogue order wins when a barcode is shared, because the index lists
        // are filled in the order of the store's items.
        if (current.ByBarcode.TryGetValue(c, out List<LibraryItem>? byBarcode))
            return byBarcode[0];

        // SKUs are stored upper-cased, and only the first item with a given SKU is kept because of
        // TryAdd, so a duplicate SKU resolves to its earliest item.
        if (current.BySku.TryGetValue(c.ToUpperInvariant(), out LibraryItem? bySku))
            return bySku;

        IReadOnlyList<LibraryItem> byForm = ItemsByGtinForm(current, c);
        // An ambiguous GTIN form answers null rather than guessing: two items under other widths
        // of the same code give no result.
        return byForm.Count == 1 ? byForm[0] : null;
    }

    /// <summary>The downloaded items whose barcode shares the code's GTIN FORM, the items registered under the literal code excluded; empty when the code has no form.</summary>
    private static IReadOnlyList<LibraryItem> ItemsByGtinForm(Snapshot current, string code)
    {
        string? canonical = GtinForms.Canonical(code);
        if (canonical == null
            || !current.ByGtin.TryGetValue(canonical, out List<LibraryItem>? items))
        {
            return Array.Empty<LibraryItem>();
        }

        var found = new List<LibraryItem>();
        // Items registered under the literal code are left out, so only the other widths answer;
        // FindByCode reaches here only when the literal lookup already found nothing.
        found.AddRange(items.Where(item =>
            !string.Equals(item.Barcode, code, StringComparison.Ordinal)));
        return found;
    }

    /// <summary>
    ///  <para>EVERY downloaded item the code resolves to, in catalogue order.</para>
    ///  <para>
    ///   The literal barcode or SKU answers first, then the PACK barcodes in the pack store that
    ///   name a packing — resolved to their item, with the pack's unit saying which box the code
    ///   names. When nothing answered and the code is a GTIN, the items registered under its other
    ///   form and the pack barcodes under each of its other forms answer instead. A pack hit
    ///   replaces a registered hit of the same item, so each item answers once.
    ///  </para>
    /// </summary>
    public IReadOnlyList<LibraryCodeHit> FindAllByCode(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        string c = code.Trim();
        if (c.Length == 0)
            return Array.Empty<LibraryCodeHit>();

        Snapshot current = Current();
        var hits = new List<LibraryCodeHit>();
        if (current.ByBarcode.TryGetValue(c, out List<LibraryItem>? byBarcode))
        {
            hits.AddRange(byBarcode.Select(item => new LibraryCodeHit(item, string.Empty)));
        }
        else if (current.BySku.TryGetValue(c.ToUpperInvariant(), out LibraryItem? bySku))
        {
            hits.Add(new LibraryCodeHit(bySku, string.Empty));
        }

        // SHORT codes are never PACK codes: a code under four characters, or one
        // without a digit, is not looked up among the pack barcodes.
        if (c.Length >= 4 && c.Any(char.IsDigit))
            AddPackHits(hits, PackHits(current, c));

        // A GTIN nothing registered literally is asked under its other forms: the
        // items registered under another width of it, then the pack barcodes.
        if (hits.Count == 0 && GtinForms.IsGtin(c))
        {
            hits.AddRange(ItemsByGtinForm(current, c).Select(item => new LibraryCodeHit(item, string.Empty)));
            foreach (string form in GtinForms.OtherForms(c))
                AddPackHits(hits, PackHits(current, form));
        }

        return hits;
    }

    /// <summary>Adds the packs' hits — a pack hit replaces an earlier hit of the same item, or is added after them.</summary>
    private static void AddPackHits(List<LibraryCodeHit> hits, List<LibraryCodeHit> packs)
    {
        foreach (LibraryCodeHit pack in packs)
        {
            // A code a registration named and one a pack explains can be the SAME item — the
            // EXPLAINED pick wins: a REPLACEMENT, so the item answers once, not once from each reading.
            int seen = hits.FindIndex(hit => hit.Item.Uid == pack.Item.Uid);
            // The replacement keeps the earlier hit's position, so catalogue order holds while the
            // pack's unit is taken in place of the empty one.
            if (seen >= 0)
                hits[seen] = pack;
            else
                hits.Add(pack);
        }
    }

    /// <summary>Every item whose pack rows in the pack store carry the code as a pack barcode — resolved to its item, with the unit of the first pack that carries it.</summary>
    private List<LibraryCodeHit> PackHits(Snapshot current, string code)
    {
        IReadOnlyList<Guid> candidates = store.PackBarcodeCandidates(code);
        if (candidates.Count == 0)
            return new List<LibraryCodeHit>();

        var hits = new List<LibraryCodeHit>();
        foreach (Guid itemUid in candidates)
        {
            // Candidates from the pack store that are not in the current snapshot are skipped, so
            // a store that is ahead of the index returns no hits for the items it does not yet
            // hold.
            if (!current.ByUid.TryGetValue(itemUid, out LibraryItem? item)
                || !store.Rows(new[] { itemUid }).TryGetValue(itemUid, out LibraryItemRows? rows))
                continue;

            int unitColumn = ColumnOf(rows.Header, "pack_unit");
            int barcodeColumn = ColumnOf(rows.Header, "pack_barcode");
            // An item whose rows lack either pack column cannot name a box and is skipped.
            if (unitColumn < 0 || barcodeColumn < 0)
                continue;

            // The pack's OWN barcode names its box, and the unit is read PER PACK:
            // the first row with a unit whose barcode is the code is the answer.
            foreach (IReadOnlyList<string> row in rows.Rows)
            {
                // Short rows and null cells read as empty, so a row without a unit is never a hit.
                // Pack barcodes are compared case-insensitively, unlike the ordinal index of
                // registered barcodes.
                string rowUnit = unitColumn < row.Count ? (row[unitColumn] ?? string.Empty).Trim() : string.Empty;
                string rowBarcode = barcodeColumn < row.Count ? (row[barcodeColumn] ?? string.Empty).Trim() : string.Empty;
                if (rowUnit.Length > 0
                    && string.Equals(rowBarcode, code, StringComparison.OrdinalIgnoreCase))
                {
                    hits.Add(new LibraryCodeHit(item, rowUnit));
                    break;
                }
            }
        }

        return hits;
    }

    private static int ColumnOf(IReadOnlyList<string> header, string name)
    {
        // Header names are normalised with the same rule the product import uses, so spacing and
        // case differences in the header still find the column.
        for (int i = 0; i < header.Count; i++)
            if (string.Equals(
                    Products.ProductImportMapping.NormaliseHeader(header[i] ?? string.Empty),
                    name,
                    StringComparison.Ordinal))
                return i;
        return -1;
    }

    /// <summary>The shop's REGISTERED product behind a parent — barcode first, then SKU; <c>null</c> when the parent is not in the shop's register.</summary>
    public Guid? FindShopProductOf(LibraryItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        ShopCodes shop = ShopCodesNow();
        // A barcode match is preferred over a SKU match when both exist in the shop but name
        // different products.
        if (item.Barcode.Length > 0 && shop.FindBarcode(item.Barcode) is { } byBarcode)
            return byBarcode;

        if (item.Sku.Length > 0 && shop.Skus.TryGetValue(item.Sku.ToUpperInvariant(), out Guid bySku))
            return bySku;

        return null;
    }

    /// <summary>True when the parent is in the shop — linked already, or registered by barcode or by SKU. A FAMILY in the shop counts its options: it reads as in the shop only while none of its live options is missing from it.</summary>
    public bool IsInShop(LibraryItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return InShopRow(Current(), item, ShopCodesNow());
    }

    /// <summary>The product a family head in the shop is linked to — <c>null</c> for any other parent.</summary>
    public static Guid? HeadProductOf(LibraryItem head)
    {
        ArgumentNullException.ThrowIfNull(head);
        // A linked head yields its product only while its state is InShop; a standalone parent
        // never does, even when it is linked.
        return head is { IsFamily: true, State: LibraryItemState.InShop, ProductUid: { } product }
            ? product
            : null;
    }

    /// <summary>The ranked result of <paramref name="request" /> — raw, UNSCOPED.</summary>
    public LibrarySearchResult Search(LibrarySearchRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        Narrowed narrowed = Narrow(request);

        // The page is cut from the whole ordered list: at most 200 rows at a time.
        int take = Math.Clamp(request.Take, 1, 200);
        int skip = Math.Max(0, request.Skip);
        LibrarySearchRow[] rows = narrowed.All
            .Skip(skip)
            .Take(take)
            .Select(item =>
            {
                // A standalone product has no entry in Options, which gives a count of zero.
                _ = narrowed.Current.Options.TryGetValue(item.Uid, out List<LibraryItem>? options);
                return new LibrarySearchRow(item, InShopRow(narrowed.Current, item, narrowed.Shop), options?.Count ?? 0, true);
            })
            .ToArray();

        return new LibrarySearchResult(
            rows,
            narrowed.All.Count,
            narrowed.Categories,
            narrowed.Brands,
            narrowed.InShopTotal,
            narrowed.Selectable);
    }

    /// <summary>
    ///  <para>THE WHOLE NARROWED RESULT, UNPAGED, in the order the search ranked it — for the list the user reviews before an import.</para>
    ///  <para>
    ///   Only the parents the shop does not carry yet are listed, narrowed exactly as the search
    ///   narrows them, in the ranking's own order.
    ///  </para>
    /// </summary>
    public IReadOnlyList<LibraryItem> AllMatching(LibrarySearchRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The in-shop filter is forced to NotInShop whatever the request asked, so this list never
        // holds a parent the shop already carries.
        return Narrow(request with { InShop = LibraryInShopFilter.NotInShop }).All;
    }

    /// <summary>
    ///  <para>The parents narrowed by every criterion of the request — ranked when the request names text, in name order with it empty — and the distinct categories and brands over THAT result.</para>
    ///  <para>
    ///   THE QUERY FIRST, the choices after it. A code's family leads the ranked result. The
    ///   categories and brands on offer are read before the category and brand choices narrow it.
    ///   PARENTS IN THE SHOP LAST: a parent the shop already carries goes behind every one it does
    ///   not — each group in the search's own order.
    ///  </para>
    /// </summary>
    private Narrowed Narrow(LibrarySearchRequest request)
    {
        Snapshot current = Current();
        ShopCodes shop = ShopCodesNow();
        string query = (request.Query ?? string.Empty).Trim();

        IEnumerable<LibraryItem> scoped;
        if (query.Length == 0)
        {
            // No words given: EVERY parent, in the catalogue's name order.
            scoped = current.Heads;
        }
        else
        {
            // NO SCORE FLOOR: the narrowing takes every parent that matches at all.
            // THE CODE FIRST: a barcode or a SKU names ONE packing, and its family
            // leads the narrowing, ahead of anything the words pulled.
            var matches = new List<LibraryItem>();
            var seen = new HashSet<Guid>();
            // FindByCode takes the whole query, so a query of words that happens to equal a SKU
            // case-insensitively also puts that SKU's family first.
            LibraryItem? byCode = FindByCode(query);
            // With no item under the literal code, the items under its GTIN form
            // answer instead; each is anchored to its family head.
            IReadOnlyList<LibraryItem> items = byCode != null
                ? new[] { byCode }
                : ItemsByGtinForm(current, query);
            foreach (LibraryItem fromCode in items)
            {
                // A packing found by its code is replaced by its family head, since only heads are
                // listed. An orphan whose parent UID is not among the downloads stands for itself.
                LibraryItem anchor = fromCode.ParentUid is { } parentUid && current.ByUid.TryGetValue(parentUid, out LibraryItem? owner)
                    ? owner
                    : fromCode;
                // The seen set keeps each head once even when the code's hit and the word matches
                // name the same family; the code's hit keeps its lead.
                if (seen.Add(anchor.Uid))
                    matches.Add(anchor);
            }

            // The limit is the count of heads, with a minimum of one, so an empty catalogue still
            // passes a positive limit; every matching head can be returned and none is cut by a
            // cap.
            foreach (CatalogueMatch hit in current.Catalogue
                         .Match(query, Fields, true, Math.Max(1, current.Heads.Count))
                         .Matches)
            {
                if (current.ByUid.TryGetValue(hit.ProductUid, out LibraryItem? parent) && seen.Add(parent.Uid))
                    matches.Add(parent);
            }

            scoped = matches;
        }

        string[] categoryFilters = FoldedChoices(request.Category, request.Categories);
        string[] brandFilters = FoldedChoices(request.Brand, request.Brands);

        var afterDiscontinued = scoped
            .Where(item => (request.SourceUid is not { } source || item.SourceUid == source)
                           && (request.IncludeDiscontinued || !item.Discontinued))
            .ToList();

        // The distinct choices, over the result BEFORE the category and brand choices
        // narrow it — case-insensitively distinct, in case-insensitive order.
        string[] categories = [..afterDiscontinued
            .Select(item => item.Category)
            .Where(each => each.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)];
        string[] brands = [..afterDiscontinued
            .Select(item => item.Brand)
            .Where(each => each.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)];

        // Each parent's row state computed ONCE: the count of parents the shop already
        // carries, then the choices — categories, brands, the user's own in-shop filter —
        // and THEN the order: parents not in the shop ahead of those in it, each group in
        // the search's own order.
        var inShopOf = new Dictionary<Guid, bool>(afterDiscontinued.Count);
        // The total counts every parent after the source and discontinued filters but before the
        // category, brand and in-shop choices, so it stays the same while the user changes those
        // choices.
        int inShopTotal = 0;
        foreach (LibraryItem item in afterDiscontinued)
        {
            bool inShop = InShopRow(current, item, shop);
            inShopOf[item.Uid] = inShop;
            if (inShop)
                inShopTotal++;
        }

        // The in-shop filter reads the map built above, so every parent's state is computed once
        // per narrowing even though it is asked three times.
        IEnumerable<LibraryItem> chosen = afterDiscontinued.Where(item =>
            (categoryFilters.Length == 0 || InAnyCategory(item, categoryFilters))
            && (brandFilters.Length == 0 || InAnyBrand(item, brandFilters))
            && request.InShop switch
            {
                LibraryInShopFilter.NotInShop => !inShopOf[item.Uid],
                LibraryInShopFilter.InShop => inShopOf[item.Uid],
                _ => true
            });
        var buyableFirst = new List<LibraryItem>();
        // The chosen sequence is lazy and is walked twice, once per group, so the filters run
        // twice per parent; the in-shop map keeps each parent's state the same across both walks.
        buyableFirst.AddRange(chosen.Where(item => !inShopOf[item.Uid]));
        buyableFirst.AddRange(chosen.Where(item => inShopOf[item.Uid]));

        // The SELECTABLE count: the parents not in the shop yet. A list of the
        // parents in the shop selects none of them.
        int selectable = request.InShop == LibraryInShopFilter.InShop
            ? 0
            : buyableFirst.Count(item => !inShopOf[item.Uid]);

        return new Narrowed(current, shop, buyableFirst, categories, brands, inShopTotal, selectable);
    }

    /// <summary>
    /// The single choice and the list are merged, and blank or duplicate choices after folding are
    /// dropped. With nothing left, the filter allows everything.
    /// </summary>
    private static string[] FoldedChoices(string? single, IReadOnlyList<string>? several) =>
        [..new[] { single ?? string.Empty }.Concat(several ?? [])
            .Select(ImportText.Fold)
            .Where(each => each.Length > 0)
            .Distinct(StringComparer.Ordinal)];

    private static bool InAnyCategory(LibraryItem item, string[] categories)
    {
        string folded = ImportText.Fold(item.Category);
        // The category choice matches by folded prefix, so choosing a parent category also takes
        // its subcategories. Brands, by contrast, must match exactly.
        return categories.Any(category => folded.StartsWith(category, StringComparison.Ordinal));
    }

    private static bool InAnyBrand(LibraryItem item, string[] brands)
    {
        string folded = ImportText.Fold(item.Brand);
        return brands.Any(brand => string.Equals(folded, brand, StringComparison.Ordinal));
    }

    private static bool InShopRow(Snapshot current, LibraryItem item, ShopCodes shop)
    {
        bool inShop = InShop(item, shop);
        // Only a family head linked to the shop is checked against its options. A parent found in
        // the shop by barcode or SKU alone is in the shop whatever its options are.
        if (!inShop || item is not { IsFamily: true, State: LibraryItemState.InShop })
            return inShop;

        // The family counts its options: a family linked to the shop still buys while
        // one of its live options is missing from the shop.
        return !current.Options.TryGetValue(item.Uid, out List<LibraryItem>? options)
               || !options.Any(option => !option.Discontinued && !InShop(option, shop));
    }

    private static bool InShop(LibraryItem item, ShopCodes shop) =>
        item.State == LibraryItemState.InShop
        || item.Barcode.Length > 0 && shop.FindBarcode(item.Barcode) != null
        || item.Sku.Length > 0 && shop.Skus.ContainsKey(item.Sku.ToUpperInvariant());

    private ShopCodes ShopCodesNow()
    {
        lock (gate)
        {
            // The shop's codes are read once and kept until Refresh, unlike the snapshot, which
            // follows the store's revision; a shop-side change is not seen until Refresh is
            // called.
            codes ??= shopCodes();
            return codes;
        }
    }

    /// <summary>The immutable index over the store's current revision — rebuilt only when the revision has moved.</summary>
    private Snapshot Current()
    {
        // The revision is read before the items, so a store that moves during the build leaves a
        // snapshot tagged with the older revision, and the next call rebuilds it.
        long revision = store.Revision;
        lock (gate)
        {
            Snapshot? current = snapshot;
            if (current is not null && current.Revision == revision)
                return current;
        }

        // The index is built outside the lock so a slow build does not block other readers; two
        // threads that both see a stale revision may each build one, and the last to finish is
        // kept. Both were built from the same store read, so either serves.
        Snapshot fresh = Build(store.Items(), revision);
        lock (gate)
        {
            snapshot = fresh;
            return fresh;
        }
    }

    private static Snapshot Build(IReadOnlyList<LibraryItem> items, long revision)
    {
        var byUid = new Dictionary<Guid, LibraryItem>(items.Count);
        var options = new Dictionary<Guid, List<LibraryItem>>();
        var byBarcode = new Dictionary<string, List<LibraryItem>>(StringComparer.Ordinal);
        var byGtin = new Dictionary<string, List<LibraryItem>>(StringComparer.Ordinal);
        var bySku = new Dictionary<string, LibraryItem>(StringComparer.Ordinal);

        foreach (LibraryItem item in items)
        {
            byUid[item.Uid] = item;
            if (item.ParentUid is { } owner)
            {
                if (!options.TryGetValue(owner, out List<LibraryItem>? members))
                {
                    members = new List<LibraryItem>();
                    options[owner] = members;
                }

                members.Add(item);
            }

            if (item.Barcode.Length > 0)
            {
                if (!byBarcode.TryGetValue(item.Barcode, out List<LibraryItem>? list))
                {
                    list = new List<LibraryItem>();
                    byBarcode[item.Barcode] = list;
                }

                list.Add(item);
                // Also under its GTIN FORM, when the code HAS one: a scan of either
                // width of the code finds the item. FindByCode still answers the
                // LITERAL code first.
                if (GtinForms.Canonical(item.Barcode) is { } gtinForm)
                {
                    if (!byGtin.TryGetValue(gtinForm, out List<LibraryItem>? forms))
                    {
                        forms = new List<LibraryItem>();
                        byGtin[gtinForm] = forms;
                    }

                    forms.Add(item);
                }
            }

            // The SKU key is upper-cased with the invariant culture, and lookups upper-case the
            // same way, so the match ignores case without depending on the current culture.
            if (item.Sku.Length > 0)
                bySku.TryAdd(item.Sku.ToUpperInvariant(), item);
        }

        // Heads are ordered by name case-insensitively; an empty query lists them in this order.
        var heads = items
            .Where(item => !item.ParentUid.HasValue)
            .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // THE PRODUCT-SEARCH CATALOGUE over the parents: one product per head, its
        // terms gathered from the head's columns and its options' names.
        var rows = new List<SearchTermRow>(heads.Length * 6);
        var states = new List<ProductSearchState>(heads.Length);
        foreach (LibraryItem head in heads)
        {
            // The strongest weight per distinct token: a term must not collide
            // inside its own product.
            var strongest = new Dictionary<string, SearchTermWeight>(StringComparer.Ordinal);
            AddWords(strongest, head.Name, SearchTermWeight.Strong);
            AddWords(strongest, head.Category, SearchTermWeight.Medium);
            AddWords(strongest, head.Brand, SearchTermWeight.Medium);
            AddWords(strongest, head.GenericName, SearchTermWeight.Medium);
            AddWords(strongest, head.SaltComposition, SearchTermWeight.Medium);
            AddWords(strongest, head.Strength, SearchTermWeight.Weak);
            AddWords(strongest, head.DosageForm, SearchTermWeight.Weak);
            foreach (string tag in head.Tags.Split('|', StringSplitOptions.RemoveEmptyEntries))
                AddWords(strongest, tag, SearchTermWeight.Weak);

            // The pack words are indexed at weight zero: they let a query find the
            // product without adding to its rank.
            AddWords(strongest, head.PackNames, SearchTermWeight.None);

            // A family's options are the product under another spelling: their
            // names are searched under the head, as strongly as its own name.
            if (options.TryGetValue(head.Uid, out List<LibraryItem>? children))
                foreach (LibraryItem child in children)
                    AddWords(strongest, child.Name, SearchTermWeight.Strong);

            foreach (KeyValuePair<string, SearchTermWeight> pair in strongest)
                rows.Add(new SearchTermRow(head.Uid, pair.Key, pair.Value));
            states.Add(new ProductSearchState(head.Uid, head.Discontinued));
        }

        // No sales counts here: the library has no sales in this shop.
        ProductSearchCatalogue catalogue = ProductSearchCatalogue.Build(
            new SearchCatalogueInput(rows, states, new Dictionary<Guid, int>()));

        return new Snapshot(revision, items, heads, byUid, options, byBarcode, bySku, catalogue, byGtin);
    }

    private static void AddWords(Dictionary<string, SearchTermWeight> strongest, string? text, SearchTermWeight weight)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        // ONE word reader for every column and every surface.
        foreach (string token in SearchNormaliser.Tokenise(text))
        {
            // The comparison relies on the enum order, with None below Weak below Medium below
            // Strong, so a later weaker column never lowers a token.
            if (!strongest.TryGetValue(token, out SearchTermWeight existing) || weight > existing)
                strongest[token] = weight;
        }
    }

    private sealed record Snapshot(
        long Revision,
        IReadOnlyList<LibraryItem> Items,
        IReadOnlyList<LibraryItem> Heads,
        Dictionary<Guid, LibraryItem> ByUid,
        Dictionary<Guid, List<LibraryItem>> Options,
        Dictionary<string, List<LibraryItem>> ByBarcode,
        Dictionary<string, LibraryItem> BySku,
        ProductSearchCatalogue Catalogue,
        // The catalogue's barcodes under THEIR GTIN FORM: a scan of either
        // width of a code finds it.
        Dictionary<string, List<LibraryItem>> ByGtin);

    private sealed record Narrowed(
        Snapshot Current,
        ShopCodes Shop,
        List<LibraryItem> All,
        string[] Categories,
        string[] Brands,
        int InShopTotal,
        int Selectable);
}
