namespace TalroVia.Presentation.ViewModels;

using System.Collections.ObjectModel;
using System.Globalization;

using TalroVia.Application.Catalog;
using TalroVia.Application.Catalog.Search;
using TalroVia.Core.Formatting;
using TalroVia.Core.Search;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;

/// <summary>
/// One product-search result list, shared by Manage Inventory's picker, the
/// counter's Find Product popup, and the Buy/Sell "Item not scanned?" picker.
/// Holds the result rows and the keyboard-highlight position; it
/// performs no search of its own and no I/O.
///
/// Two list modes. The capped mode (the default) shows at most `MaxVisibleResults` products with their
/// packs run on after them, and says how many more it found. The counter's mode
/// (`counterList: true`) groups the hits under their families, whose options open on
/// request, highlighted against `queryText`, the words the cashier typed for this search.
/// </summary>
public sealed class ProductPickerViewModel : LocalisedViewModel
    {
    /// <summary>
    /// The most products the capped list draws at once. A broader search says how many more it found rather
    /// than drawing an unbounded, scrolling list.
    /// </summary>
    public const int MaxVisibleResults = 5;

    /// <summary>
    /// How many families draw their heading and lead option at once before the cashier opens them.
    /// </summary>
    public const int CounterVisibleRows = 8;

    /// <summary>
    /// How many families or more and the counted list offers an "Only in stock" switch.
    /// </summary>
    public const int FilterOfferThreshold = 20;

    private readonly PackText? packWords;
    private readonly bool counterList;
    private readonly bool inWindow;
    private readonly List<ProductHit> visibleHits = [];

    // Cashier intents outlive a reflow: the one used stays used and the one that was shut stays shut.
    private readonly FamilyState state = new();

    /// <summary>
    /// The rendered result rows, family names, lead options, packs, divider and action rows, in the order
    /// the list draws them.
    /// </summary>
    public ObservableCollection<SearchResultViewModel> Results { get; } = [];

    /// <summary>
    /// An empty starting plan means that reflowing or toggling before any search still has lists to
    /// read.
    /// </summary>
    private PickerPlan current = new([], [], null, [], null, string.Empty, 0);
    private int selectedIndex;
    private int beyondShown;
    private bool seeAllEnabled;
    private string findProductKey = string.Empty;

    /// <summary>
    /// Builds a picker over a localiser, the value formatter for the counts its lines name, and, where the
    /// list can draw them, the pack words. The counter's list passes no pack words.
    /// </summary>
    /// <param name="localiser">Turns the "+ N more …" line's keys into text.</param>
    /// <param name="formatter">Formats the counts the "+ N more …" and "See All" lines name.</param>
    /// <param name="packWords">The "pill" word for a pack's unit; null for the counter's list.</param>
    /// <param name="counterList">Whether this list groups its results under their families.</param>
    /// <param name="inWindow">Whether the results are on the window itself: families open in place.</param>
    public ProductPickerViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        PackText? packWords = null,
        bool counterList = false,
        bool inWindow = false)
        {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        Localiser = localiser;
        Formatter = formatter;
        this.packWords = packWords;
        this.counterList = counterList;
        this.inWindow = inWindow;
        MoreMatchesText = string.Empty;
        PackHintText = string.Empty;
        SeeAllText = string.Empty;
        SeeAllKey = string.Empty;
        EnterKey = string.Empty;
        HintSelectText = string.Empty;
        HintAddText = string.Empty;
        Resolve();
        }

    /// <summary>True for the counter's Find Product list; false elsewhere.</summary>
    public bool IsCounterList => counterList;

    /// <summary>
    /// Whether the open caller has nothing for this kind of list to show with no search run: the counter asks
    /// whether it was opened on an empty sale, and the rule is that an empty list
    /// refuses. Asked again on every rebuild rather than once, because emptying the sale while the list is
    /// still drawn must close it the same way.
    /// </summary>
    public Func<bool>? RefusesWhenEmpty { get; set; }

    /// <summary>Turns the picker's own fixed text and its "+ N more …" line into the current language.</summary>
    public ILocaliser Localiser { get; }

    /// <summary>Formats the counts the "+ N more …" and "See All" lines name.</summary>
    public IValueFormatter Formatter { get; }

    /// <summary>True when at least one result is drawn.</summary>
    public bool HasResults => Results.Count > 0;

    /// <summary>
    /// The row the highlight sits on; setting it clamps into range, never leaves a divider, and redraws the
    /// arrow.
    /// </summary>
    public int SelectedIndex
        {
        get => selectedIndex;
        set
            {
            // Nothing happens when the value is unchanged or the list is empty. Any other value is
            // clamped, so -3 lands on row 0 and 99 on the last row.
            if (selectedIndex == value || Results.Count == 0) return;
            var clamped = Math.Clamp(value, 0, Results.Count - 1);
            if (!Results[clamped].IsSelectable)
                {
                // A divider is skipped in the direction of travel: forward when the value grew,
                // back when it shrank. If no selectable row lies that way, the result is -1 and
                // the highlight stays where it was.
                clamped = NearestSelectable(clamped, value >= selectedIndex ? 1 : -1);
                }
            // Leaving early here also skips the redraw when skipping the divider led back to the
            // current row.
            if (clamped < 0 || clamped == selectedIndex) return;
            selectedIndex = clamped;
            Highlight();
            }
        }

    /// <summary>The highlighted row's product, or null when nothing selectable is highlighted.</summary>
    public Guid? SelectedUid =>
        selectedIndex >= 0 && selectedIndex < Results.Count &&
        Results[selectedIndex].IsSelectable
            ? Results[selectedIndex].Uid
            : null;

    /// <summary>The highlighted row's own key; equals `SelectedUid` except on a pack row.</summary>
    public Guid? SelectedRowKey =>
        selectedIndex >= 0 && selectedIndex < Results.Count &&
        Results[selectedIndex].IsSelectable
            ? Results[selectedIndex].RowKey
            : null;

    /// <summary>The highlighted row's kind, so the caller opens a family rather than adding it.</summary>
    public SearchRowKind? SelectedKind =>
        selectedIndex >= 0 && selectedIndex < Results.Count &&
        Results[selectedIndex].IsSelectable
            ? Results[selectedIndex].Kind
            : null;

    /// <summary>The listed product whose row has this key: a pack row keys on its level, any other on its product.</summary>
    public ProductHit? Find(Guid rowKey)
        {
        foreach (var hit in visibleHits)
            {
            if ((hit.Pack?.LevelUid ?? hit.Uid) == rowKey) return hit;
            }
        return null;
        }

    /// <summary>The hint showing how to type a pack, built from the first listed product with packs; empty
    /// when none is listed.</summary>
    public string PackHintText { get; private set; }

    /// <summary>True when there is a hint to draw.</summary>
    public bool HasPackHint => PackHintText.Length > 0 && !counterList;

    /// <summary>The "+ N more …" sentence; empty when all are shown or on the counter's list.</summary>
    public string MoreMatchesText { get; private set; }

    /// <summary>True when the list names matches beyond those shown.</summary>
    public bool HasMoreMatches => MoreMatchesText.Length > 0;

    /// <summary>
    /// Whether the last search found more than it shows, so the caller can reveal the rest if the cashier
    /// asks. The caller runs the search, so it holds the answer.
    /// </summary>
    internal bool SeeAllEnabled
        {
        get => seeAllEnabled;
        set
            {
            if (seeAllEnabled == value) return;
            seeAllEnabled = value;
            // An empty property name tells the view that every property may have changed, so all
            // the See All bindings refresh together.
            Notify(string.Empty);
            }
        }

    /// <summary>The "See All (N records)" sentence, or its wording when the count is not known.</summary>
    public string SeeAllText { get; private set; }

    /// <summary>True on the counter's list when See All is enabled and results are drawn.</summary>
    public bool HasSeeAll => counterList && seeAllEnabled && HasResults;

    /// <summary>Which search the See All button reruns; empty until the caller sets one.</summary>
    public string SeeAllKey { get; private set; }

    /// <summary>True when the See All button has somewhere to go.</summary>
    public bool HasSeeAllKey => SeeAllKey.Length > 0;

    /// <summary>True on the counter's popup list once it has results; the list drawn
    /// on the window shows no legend.</summary>
    public bool HasLegend => counterList && HasResults && !inWindow;

    /// <summary>
    /// Whether activating a family row opens it in place: only the window's list does.
    /// </summary>
    private bool InWindowFamilies => inWindow;

    /// <summary>Whether the counter's popup list folds a family's matched options and packs under its heading
    /// rather than opening the family in place.</summary>
    private bool CollapsesOptions => counterList && !inWindow;

    /// <summary>The Enter key's legend text.</summary>
    public string EnterKey { get; private set; }

    /// <summary>The legend text for moving the highlight.</summary>
    public string HintSelectText { get; private set; }

    /// <summary>The legend text for adding the highlighted row.</summary>
    public string HintAddText { get; private set; }

    /// <summary>How many products the last search found in all, where known.</summary>
    public int? TotalMatches => current.TotalMatches;

    /// <summary>
    /// Which search the See All button reruns, so a search the cashier has since changed does not fetch a
    /// list that no longer matches it. The caller sets it when it shows the sentence and advances it when it
    /// re-searches.
    /// </summary>
    public void SetFindProductKey(string key)
        {
        // A null key is stored as empty, which leaves `HasSeeAllKey` false.
        findProductKey = key ?? string.Empty;
        SeeAllKey = findProductKey;
        Notify(string.Empty);
        }

    /// <summary>
    /// Plans the rows for a search's hits without drawing them, so the caller can build the plan off the
    /// display. With `keepState` the cashier's opened and closed families carry over.
    /// </summary>
    public PickerPlan Prepare(
        IReadOnlyList<ProductHit> hits,
        IReadOnlyList<FamilySummary>? families,
        int? totalMatches,
        string queryText,
        int beyond = 0,
        bool keepState = false)
        {
        ArgumentNullException.ThrowIfNull(hits);
        // With keepState the plan is built from a copy, so planning off the display never changes
        // the live opened and closed sets before `Show` applies the plan.
        var familyState = keepState ? state.Copy() : new FamilyState();
        if (!counterList) return PlanCapped(hits, beyond, totalMatches, queryText ?? string.Empty);
        return PlanCounter(hits, families, totalMatches, queryText ?? string.Empty, beyond, familyState);
        }

    /// <summary>Plans and draws a search's hits.</summary>
    public void Show(
        IReadOnlyList<ProductHit> hits,
        int beyond = 0,
        bool keepSelection = false,
        IReadOnlyList<FamilySummary>? families = null,
        int? totalMatches = null,
        string queryText = "")
        {
        ArgumentNullException.ThrowIfNull(hits);
        Show(Prepare(hits, families, totalMatches, queryText, beyond, keepSelection), keepSelection);
        }

    /// <summary>Draws a planned list; with `keepSelection` the highlight stays on the same row where it still exists.</summary>
    public void Show(PickerPlan plan, bool keepSelection = false)
        {
        ArgumentNullException.ThrowIfNull(plan);
        // The key is read before `Apply`, because `Apply` resets the highlight to the first
        // selectable row.
        var kept = keepSelection ? SelectedRowKey : null;
        // A fresh search forgets which families the cashier opened or shut. Keeping the selection
        // means keeping those choices as well.
        if (!keepSelection) state.Clear();
        Apply(plan, true);
        // When the kept row is gone, `Select` returns false and the highlight stays on the first
        // selectable row.
        if (kept is { } key) Select(key);
        }

    /// <summary>Empties the list and forgets the cashier's opened families.</summary>
    public void Close()
        {
        state.Clear();
        Apply(new PickerPlan([], [], null, [], null, string.Empty, 0), true);
        }

    /// <summary>Moves the highlight by `delta` selectable rows, stopping at either end.</summary>
    public void Move(int delta)
        {
        if (!HasResults) return;
        var step = delta >= 0 ? 1 : -1;
        var target = selectedIndex;
        // Each step jumps to the next selectable row, so a divider costs no step. The loop stops
        // at the first end it reaches rather than wrapping.
        for (var i = 0; i < Math.Abs(delta); i++)
            {
            var next = NearestSelectable(target + step, step);
            if (next < 0) break;
            target = next;
            }
        if (target != selectedIndex) SelectedIndex = target;
        }

    /// <summary>Highlights the selectable row with this key; false when there is none.</summary>
    public bool Select(Guid uid)
        {
        for (var i = 0; i < Results.Count; i++)
            {
            if (Results[i].IsSelectable && Results[i].RowKey == uid)
                {
                SelectedIndex = i;
                return true;
                }
            }
        return false;
        }

    /// <summary>
    /// The words the cashier typed that name a folded family's options rather than the family, so opening it
    /// can carry them over; empty when there are none or no single option holds them all.
    /// </summary>
    public string TypedOptionWords(Guid rowKey)
        {
        // Only the popup list folds options, so anywhere else there are no option words to carry
        // over.
        if (!CollapsesOptions || current.Families is not { Count: > 0 } families) return string.Empty;

        Guid? familyUid = null;
        foreach (var row in Results)
            {
            if (row.IsFamilyRow && row.RowKey == rowKey)
                {
                familyUid = row.FamilyUid;
                break;
                }
            }
        var family = familyUid is { } uid ? families.FirstOrDefault(each => each.Uid == uid) : null;
        if (family is null) return string.Empty;

        var named = new List<string>();
        foreach (var word in current.QueryText.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
            // Single-letter words are ignored. So are words that appear in the family's own name,
            // which count as naming the family rather than an option.
            if (word.Length >= 2
                && !family.Name.Contains(word, StringComparison.CurrentCultureIgnoreCase)
                && family.Options.Any(option => option.OptionWords.Any(value => value.Contains(word, StringComparison.CurrentCultureIgnoreCase))))
                {
                named.Add(word);
                }
            }
        if (named.Count == 0) return string.Empty;

        // The words count only when one option carries them all.
        if (!family.Options.Any(option =>
            {
            var joined = string.Join(' ', option.OptionWords);
            return named.All(word => joined.Contains(word, StringComparison.CurrentCultureIgnoreCase));
            }))
            {
            return string.Empty;
            }
        return string.Join(' ', named);
        }

    /// <summary>
    /// Acts on a family or "Show all" row: opens the family (on the window's list) or lists all its options.
    /// False for any other row, which the caller adds instead.
    /// </summary>
    public bool Activate(Guid rowKey)
        {
        for (var i = 0; i < Results.Count; i++)
            {
            var row = Results[i];
            if (!row.IsSelectable || row.RowKey != rowKey) continue;
            if (row.Kind == SearchRowKind.Family) return InWindowFamilies && OpenFamilyAt(i, false);
            return row.Kind == SearchRowKind.ShowAll && WidenFamilyAt(i);
            }
        return false;
        }

    /// <summary>Acts on the highlighted row, as `Activate` does.</summary>
    public bool ActivateSelected() => SelectedRowKey is { } key && Activate(key);

    /// <summary>Opens the highlighted family on the window's list.</summary>
    public bool OpenSelectedFamily() =>
        InWindowFamilies &&
        selectedIndex >= 0 && selectedIndex < Results.Count &&
        Results[selectedIndex].Kind == SearchRowKind.Family &&
        OpenFamilyAt(selectedIndex, false);

    /// <summary>Closes the open family the highlight is in, keeping it shut across reflows.</summary>
    public bool CloseSelectedFamily()
        {
        if (selectedIndex < 0 || selectedIndex >= Results.Count) return false;
        var row = Results[selectedIndex];
        if (row.Kind is not (SearchRowKind.Family or SearchRowKind.Option or SearchRowKind.ShowAll) ||
            row.FamilyUid is not { } family)
            {
            return false;
            }
        // A closed family heading has nothing to close. An option row or a "Show all" row inside
        // an open family closes it.
        if (row.Kind == SearchRowKind.Family && !row.IsExpanded) return false;
        // The family is marked closed as well as removed from the open set, because a narrowed
        // family would otherwise reopen on the next reflow.
        state.Opened.Remove(family);
        state.Widened.Remove(family);
        state.Closed.Add(family);
        Reflow(family, false);
        return true;
        }

    /// <summary>Redraws the current rows, keeping the highlight where it can.</summary>
    public void ToggleInStockOnly()
        {
        Apply(current, false);
        }

    /// <summary>Rebuilds the picker's text in the current language.</summary>
    protected override void Resolve()
        {
        // The line appears only on the capped list, and only when some hits were left out.
        MoreMatchesText = beyondShown > 0 && !counterList
            ? Localiser.Text(PickerStringKeys.MoreMatches, new Dictionary<string, string>
                {
                ["count"] = Formatter.Count(beyondShown),
                })
            : string.Empty;

        PackHintText = PackHint();
        // Without a known total, the See All line uses its count-free wording.
        SeeAllText = TotalMatches is { } found
            ? Localiser.Plural(FindProductStringKeys.SeeAll, found, new Dictionary<string, string>(StringComparer.Ordinal)
                { ["count"] = Formatter.Count(found) })
            : Localiser.Text(FindProductStringKeys.SeeAllUnknown);

        SeeAllKey = findProductKey;
        EnterKey = Localiser.Text(FindProductStringKeys.KeyEnter);
        HintSelectText = Localiser.Text(FindProductStringKeys.HintSelect);
        HintAddText = Localiser.Text(FindProductStringKeys.HintAdd);
        for (var i = 0; i < Results.Count; i++) Results[i].Highlight(i == selectedIndex);
        }

    private string PackHint()
        {
        if (packWords is null) return string.Empty;

        // The first listed product with a pack, and the last of its packs.
        ProductHit? first = null;
        ProductHit? pack = null;
        foreach (var hit in visibleHits)
            {
            // Base-unit pack rows do not count. `pack` ends on the last non-base pack of the first
            // product that has one.
            if (hit.Pack is null || hit.Pack.IsBase) continue;
            first ??= hit;
            if (hit.Uid == first.Value.Uid) pack = hit;
            }
        if (first is not { } product || pack is not { } packed) return string.Empty;

        // A variant is named by its parent, and only its first word is used. For example, a parent
        // name of "Paracetamol 500" with a unit whose pill word is "strip" gives "paracetamol
        // strip".
        var name = string.IsNullOrEmpty(product.ParentName) ? product.Name : product.ParentName;
        var word = name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? name;
        return Localiser.Text(SalesEntryStringKeys.PacksRowHint, new Dictionary<string, string>(StringComparer.Ordinal)
            {
            ["example"] = word.ToLower(CultureInfo.CurrentCulture) + " " +
                packWords.PillName(packed.Pack!.UnitCode).ToLower(CultureInfo.CurrentCulture),
            });
        }

    private static PickerPlan PlanCapped(IReadOnlyList<ProductHit> hits, int beyond, int? totalMatches, string queryText)
        {
        // A product's packs follow it and are never cut off from it by the cap.
        var visible = new List<ProductHit>();
        var start = 0;
        var shown = 0;
        while (start < hits.Count && shown < MaxVisibleResults)
            {
            var end = start + 1;
            while (end < hits.Count && hits[end].Pack is not null && hits[end].Uid == hits[start].Uid) end++;
            for (var i = start; i < end; i++) visible.Add(hits[i]);
            shown++;
            start = end;
            }
        var left = 0;
        for (var i = start; i < hits.Count; i++)
            {
            if (i == start || hits[i].Pack is null || hits[i].Uid != hits[i - 1].Uid) left++;
            }

        IReadOnlyList<PlannedRow> rows =
            [.. visible.Select(hit => new PlannedRow(SearchRowKind.Product, hit, null, null, 0, 0, false, false, "", false))];
        // The hidden count adds the caller's `beyond` to the products the cap left out. For example, 3
        // products left out and beyond 2 gives 5.
        return new PickerPlan(rows, visible, totalMatches, hits, null, queryText, beyond + left);
        }

    private PickerPlan PlanCounter(
        IReadOnlyList<ProductHit> hits,
        IReadOnlyList<FamilySummary>? families,
        int? totalMatches,
        string queryText,
        int beyond,
        FamilyState familyState)
        {
        var query = HighlightQuery.Parse(queryText);
        var byUid = new Dictionary<Guid, FamilySummary>();
        if (families is not null)
            {
            foreach (var family in families) byUid[family.Uid] = family;
            }

        // Which of each family's options the search itself found.
        var matched = new Dictionary<Guid, HashSet<Guid>>();
        var collapses = CollapsesOptions;
        foreach (var hit in hits)
            {
            // On the window's list, pack hits do not count as found options. The family heading's
            // own hit, where key equals Uid, is not an option either.
            if ((hit.Pack is not null && !collapses) || FamilyKeyOf(hit) is not { } key) continue;
            if (byUid.ContainsKey(key) && key != hit.Uid)
                {
                if (!matched.TryGetValue(key, out var options)) matched[key] = options = [];
                options.Add(hit.Uid);
                }
            }

        var rows = new List<PlannedRow>();
        var addable = new List<ProductHit>();
        var placed = new HashSet<Guid>();
        foreach (var hit in hits)
            {
            if ((hit.Pack is null || collapses) &&
                FamilyKeyOf(hit) is { } key &&
                byUid.TryGetValue(key, out var family))
                {
                // A family is drawn once, where its first hit appears. Its later hits are absorbed
                // into it rather than drawn as products.
                if (placed.Add(key))
                    {
                    // Options open in place only when the list does not fold them under the
                    // heading.
                    AddFamily(rows, addable, family, matched.GetValueOrDefault(key) ?? new HashSet<Guid>(), familyState, query, !collapses);
                    }
                continue;
                }
            rows.Add(new PlannedRow(SearchRowKind.Product, hit, null, Compute(query, hit), 0, 0, false, false, "", false));
            addable.Add(hit);
            }

        InsertDivider(rows);
        return new PickerPlan(rows, addable, totalMatches, hits, families, queryText, beyond);
        }

    private static Guid? FamilyKeyOf(ProductHit hit) => hit.HasVariants ? hit.Uid : hit.ParentUid;

    private static void AddFamily(
        List<PlannedRow> rows,
        List<ProductHit> addable,
        FamilySummary family,
        HashSet<Guid> matched,
        FamilyState familyState,
        HighlightQuery query,
        bool opensInPlace)
        {
        var total = family.Options.Count;
        var found = family.Options.Count(option => matched.Contains(option.Uid));
        // Narrowed means some of the options were found but not all. For example, 2 of 5 is
        // narrowed, while 0 of 5 and 5 of 5 are not.
        var narrowed = found > 0 && found < total;
        // A family the cashier shut stays shut even when the search narrowed it. Otherwise it
        // opens when asked to or when narrowed, and only where options open in place.
        var expanded = opensInPlace &&
            !familyState.Closed.Contains(family.Uid) &&
            (familyState.Opened.Contains(family.Uid) || narrowed);
        var widened = familyState.Widened.Contains(family.Uid);

        var heading = new ProductHit(
            family.Uid, family.Name, family.Sku, string.Empty, family.LowestPrice, ProductState.Active, false,
            family.Stock, family.Condition)
            {
            HasVariants = true,
            FamilyHoldsStock = family.HoldsStock,
            Brand = family.Brand,
            Category = family.Category,
            GenericName = family.GenericName,
            SaltComposition = family.SaltComposition,
            };

        // The heading is highlighted against the found options' words as well, so a search that
        // names an option still marks the family that holds it.
        IReadOnlyList<string> optionWords =
            [.. family.Options
                .Where(option => matched.Contains(option.Uid))
                .SelectMany(option => option.OptionWords)
                .Distinct(StringComparer.Ordinal)];
        var highlight = SearchHighlight.Compute(query, new ProductFields(
            family.Name, optionWords, family.Category, family.Brand, family.GenericName, family.SaltComposition,
            null, family.Sku, null, null));
        rows.Add(new PlannedRow(SearchRowKind.Family, heading, family, highlight, found, total, expanded, narrowed, "", false));
        if (!expanded) return;

        // A search that found some of the options lists only those until the cashier asks for all.
        var onlyMatched = narrowed && !widened;
        foreach (var option in family.Options)
            {
            var isMatched = matched.Contains(option.Uid);
            if (onlyMatched && !isMatched) continue;
            var optionHighlight = SearchHighlight.Compute(query, new ProductFields(
                family.Name, option.OptionWords, null, null, null, null, null, null, null, null));
            rows.Add(new PlannedRow(SearchRowKind.Option, option, family, optionHighlight, 0, 0, false, false, "", isMatched));
            // Only drawn options become addable, so a hidden option cannot be found through
            // `Find`.
            addable.Add(option);
            }
        if (onlyMatched)
            {
            rows.Add(new PlannedRow(SearchRowKind.ShowAll, heading, family, null, found, total, false, false, "", false));
            }
        }

    private ProductHighlight? Compute(HighlightQuery query, ProductHit hit)
        {
        // An empty query gives no highlight, so no row on the counter's list is treated as found
        // elsewhere.
        if (query.IsEmpty) return null;
        var name = SearchResultViewModel.DisplayName(Localiser, hit);

        // A single matched term is shown where the SKU does not already show it.
        IReadOnlyList<string>? matchedTerms = null;
        // A term with a space is never shown as the matched term. A term that already appears in
        // the normalised SKU is not shown either.
        if (hit.MatchTier is SearchMatchTier.Prefix or SearchMatchTier.Contains or SearchMatchTier.Fuzzy &&
            hit.MatchedTerm.Length > 0 &&
            hit.MatchedTerm.IndexOf(' ', StringComparison.Ordinal) < 0 &&
            !SearchNormaliser.Normalise(hit.Sku).Contains(hit.MatchedTerm, StringComparison.Ordinal))
            {
            matchedTerms = [hit.MatchedTerm];
            }
        IReadOnlyList<string>? deviceCodes = hit.DeviceCode.Length > 0 ? [hit.DeviceCode] : null;
        return SearchHighlight.Compute(query, new ProductFields(
            name, null, hit.Category, hit.Brand, hit.GenericName, hit.SaltComposition, hit.TagWords, hit.Sku,
            matchedTerms, deviceCodes));
        }

    private void InsertDivider(List<PlannedRow> rows)
        {
        // The divider goes before the first row found elsewhere, once a row not found elsewhere is above it.
        var seenDirect = false;
        for (var i = 0; i < rows.Count; i++)
            {
            var row = rows[i];
            if (row.Kind is not (SearchRowKind.Product or SearchRowKind.Family)) continue;
            if (row.Highlight is not { FoundElsewhere: true })
                {
                seenDirect = true;
                continue;
                }
            // When the first rows are all found elsewhere, no divider goes above them.
            if (!seenDirect) continue;

            var fields = new List<HighlightField>();
            foreach (var below in rows.Skip(i))
                {
                if (below.Kind is SearchRowKind.Product or SearchRowKind.Family &&
                    below.Highlight is { FoundElsewhere: true, Lead: { } lead } &&
                    !fields.Contains(lead.Field))
                    {
                    fields.Add(lead.Field);
                    }
                }
            rows.Insert(i, new PlannedRow(SearchRowKind.Divider, row.Hit, null, null, 0, 0, false, false, DividerSentence(fields), false));
            return;
            }
        }

    private string DividerSentence(List<HighlightField> fields)
        {
        var names = fields.Select(FoundByName).ToArray();
        // Three fields read as "brand" + separator + "category" + last-joiner + "tag", using the
        // localised separator and last joiner.
        var joined = names.Length switch
            {
            0 => string.Empty,
            1 => names[0],
            _ => string.Join(Localiser.Text(FindProductStringKeys.ListSeparator), names[..^1]) +
                Localiser.Text(FindProductStringKeys.ListLast) + names[^1],
            };
        return Localiser.Text(FindProductStringKeys.Divider, new Dictionary<string, string>(StringComparer.Ordinal)
            { ["fields"] = joined });
        }

    private string FoundByName(HighlightField field) => Localiser.Text(field switch
        {
        HighlightField.Brand => FindProductStringKeys.FoundByBrand,
        HighlightField.Category => FindProductStringKeys.FoundByCategory,
        HighlightField.GenericName => FindProductStringKeys.FoundByGenericName,
        HighlightField.SaltComposition => FindProductStringKeys.FoundBySalt,
        HighlightField.Tag => FindProductStringKeys.FoundByTag,
        HighlightField.Barcode => FindProductStringKeys.FoundByBarcode,
        HighlightField.DeviceCode => FindProductStringKeys.FoundByDeviceCode,
        _ => FindProductStringKeys.FoundByCloseMatch,
        });

    private bool OpenFamilyAt(int index, bool toggle)
        {
        var row = Results[index];
        if (row.FamilyUid is not { } family) return false;
        var expanded = row.IsExpanded;
        // With toggle set, an open family is shut and kept shut. Without toggle, opening an
        // already open family only moves the highlight into it.
        if (expanded && toggle)
            {
            state.Opened.Remove(family);
            state.Widened.Remove(family);
            state.Closed.Add(family);
            Reflow(family, false);
            return true;
            }
        if (!expanded)
            {
            state.Closed.Remove(family);
            state.Opened.Add(family);
            }
        Reflow(family, true);
        return true;
        }

    private bool WidenFamilyAt(int index)
        {
        if (Results[index].FamilyUid is not { } family) return false;
        // Widening also opens the family and lifts any close, so the full list is drawn even if
        // the family was shut.
        state.Widened.Add(family);
        state.Opened.Add(family);
        state.Closed.Remove(family);
        Reflow(family, true);
        return true;
        }

    private void Reflow(Guid family, bool selectFirstOption = false)
        {
        // The capped list has no families, so its plan is redrawn unchanged. The counter's list is
        // replanned against the live state.
        var plan = counterList
            ? PlanCounter(current.Source, current.Families, current.TotalMatches, current.QueryText, current.Beyond, state)
            : current;
        Apply(plan, true);
        // After the redraw, the highlight goes to the family's first row. When opening, it goes to
        // the first matched option, falling back to the first option.
        for (var i = 0; i < Results.Count; i++)
            {
            var row = Results[i];
            if (row.FamilyUid != family) continue;
            if (selectFirstOption)
                {
                // The first matched option, else the first option.
                SearchResultViewModel? option = null;
                for (var j = i + 1; j < Results.Count && Results[j].FamilyUid == family; j++)
                    {
                    if (Results[j].Kind != SearchRowKind.Option) continue;
                    option ??= Results[j];
                    if (Results[j].IsMatchedOption)
                        {
                        option = Results[j];
                        break;
                        }
                    }
                if (option is not null)
                    {
                    Select(option.RowKey);
                    return;
                    }
                }
            Select(row.RowKey);
            return;
            }
        }

    private void Apply(PickerPlan plan, bool resetHighlight)
        {
        current = plan;
        beyondShown = plan.Beyond;
        visibleHits.Clear();
        visibleHits.AddRange(plan.Hits);
        while (Results.Count > plan.Rows.Count) Results.RemoveAt(Results.Count - 1);

        var first = FirstSelectable(plan.Rows);
        // A reset or an empty plan puts the highlight on the first non-divider row, or on 0 when
        // there is none. Otherwise the old index is clamped into the new length.
        selectedIndex = resetHighlight || plan.Rows.Count == 0
            ? Math.Max(first, 0)
            : Math.Clamp(selectedIndex, 0, plan.Rows.Count - 1);
        for (var i = 0; i < plan.Rows.Count; i++)
            {
            if (i < Results.Count)
                {
                Results[i].Bind(plan.Rows[i], i == selectedIndex);
                }
            else
                {
                Results.Add(new SearchResultViewModel(
                    Localiser, Formatter, plan.Rows[i], i == selectedIndex, packWords,
                    () => RefusesWhenEmpty?.Invoke() ?? false));
                }
            }
        Refresh();
        Notify(nameof(SelectedIndex));
        }

    /// <summary>
    /// In a plan, only a divider counts as unselectable.
    /// </summary>
    private static int FirstSelectable(IReadOnlyList<PlannedRow> rows)
        {
        for (var i = 0; i < rows.Count; i++)
            {
            if (rows[i].Kind != SearchRowKind.Divider) return i;
            }
        return -1;
        }

    private int NearestSelectable(int from, int step)
        {
        for (var i = from; i >= 0 && i < Results.Count; i += step)
            {
            if (Results[i].IsSelectable) return i;
            }
        return -1;
        }

    private void Highlight()
        {
        for (var i = 0; i < Results.Count; i++) Results[i].Highlight(i == selectedIndex);
        Notify(nameof(SelectedIndex));
        Notify(nameof(SelectedUid));
        Notify(nameof(SelectedRowKey));
        }
    }
