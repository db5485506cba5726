using System.Collections.ObjectModel;
using TalroVia.Application.Catalog;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// The filter's own pickers and its count: held here because they answer one
/// question — <i>how many would this filter be</i> — and none of them hold
/// any of the other sources' state.
/// </summary>
public sealed partial class BulkEditChooseModel
{
    /// <summary>The category picker.</summary>
    public BulkEditFilterPicker CategoryFilter { get; } = new(BulkEditFacetKind.Category, null);
    public BulkEditFilterPicker BrandFilter { get; } = new(BulkEditFacetKind.Brand, null);
    public BulkEditFilterPicker StockFilter { get; } = new(BulkEditFacetKind.Stock, null);

    /// <summary>Completes when the last recount of the filter has finished.</summary>
    public Task PendingFilter { get; private set; } = Task.CompletedTask;

    private readonly ObservableCollection<BulkEditFilterPicker> attributeFilters = new();

    /// <summary>One picker per attribute the catalogue's entries carry.</summary>
    public ObservableCollection<BulkEditFilterPicker> AttributeFilters => attributeFilters;
    public bool HasAttributeFilters => attributeFilters.Count > 0;

    /// <summary>The facets behind the pickers right now.</summary>
    private BulkEditFilterIndex filterIndex = BulkEditFilterIndex.Empty;

    private int facetGeneration;

    /// <summary>What the chosen filter is worth, read off the facets.</summary>
    public int FilterTotal => filterTotal;
    private int filterTotal;

    public string FilterTotalText => localiser.Plural(
        BulkEditPageStringKeys.ChooseFilterTotal, filterTotal,
        Args(("count", formatter.Count(filterTotal))));

    /// <summary>What adding the others would offer — the products the chosen
    /// filter does not match.</summary>
    public int FilterOtherCount => filterOthers;
    private int filterOthers;

    public string FilterAddText => localiser.Plural(
        filterChosen ? BulkEditPageStringKeys.ChooseFilterAddFiltered : BulkEditPageStringKeys.ChooseDocAdd,
        filterTotal, Args(("count", formatter.Count(filterTotal))));

    public string FilterAddOtherText => localiser.Plural(
        BulkEditPageStringKeys.ChooseFilterAddOther, filterOthers,
        Args(("count", formatter.Count(filterOthers))));

    public bool CanAddFilter => filterTotal > 0 && !isBusy;

    /// <summary>The "other products" choice only exists once a filter is chosen.</summary>
    public bool ShowsAddOther => filterChosen;

    /// <summary>There is nothing to exclude from an empty filter.</summary>
    public bool CanAddOther => filterChosen && filterOthers > 0 && !isBusy;

    private bool filterChosen;

    /// <summary>Adds the chosen filter as a source.</summary>
    public Task AddFilterAsync()
    {
        var filter = CurrentFilter();
        return AddAsync(new BulkEditSource(BulkEditSourceKind.Filter, Selection: filter),
            FilterTitle(exclude: false));
    }

    /// <summary>The products the ticked filters do NOT match — one click, no
    /// opposite-word above it.</summary>
    public Task AddOtherFilterAsync()
    {
        var filter = CurrentFilter() with { Exclude = true };
        return AddAsync(new BulkEditSource(BulkEditSourceKind.Filter, Selection: filter),
            FilterTitle(exclude: true));
    }

    /// <summary>The filter the pickers hold now: the chosen categories, brands, stock states
    /// and option values, and whether archived products count.</summary>
    private BulkEditFilter CurrentFilter() => new()
    {
        CategoryUids = CategoryFilter.ChosenKeys.OfType<Guid>().ToList(),
        BrandUids = BrandFilter.ChosenKeys.OfType<Guid>().ToList(),
        Stocks = StockFilter.ChosenKeys.OfType<ProductStockFilter>().ToList(),
        OptionValues = attributeFilters
            .Where(picker => picker.AttributeUid is not null && picker.ChosenKeys.Count > 0)
            .ToDictionary(picker => picker.AttributeUid!.Value,
                picker => (IReadOnlyList<Guid>)picker.ChosenKeys.OfType<Guid>().ToList()),
        IncludeArchived = filterArchived,
    };

    private void WireFilter()
    {
        CategoryFilter.Changed += OnFilterPickerChanged;
        BrandFilter.Changed += OnFilterPickerChanged;
        StockFilter.Changed += OnFilterPickerChanged;
    }

    private void OnFilterPickerChanged(object? sender, EventArgs e)
        => PendingFilter = RecountFilterAsync();

    /// <summary>Every picker the filter reads — the attribute pickers
    /// behind the named three, in the order the page builds them.</summary>
    private IEnumerable<BulkEditFilterPicker> AllFilterPickers()
    {
        // Order matters: recounts and titles follow the three named pickers, then the attribute
        // pickers in the catalogue's order.
        var everything = new List<BulkEditFilterPicker> { CategoryFilter, BrandFilter, StockFilter };
        everything.AddRange(attributeFilters);
        return everything;
    }

    private void ResolveFilterWords()
    {
        Relabel(CategoryFilter, T(BulkEditPageStringKeys.ChooseFilterCategory),
            T(BulkEditPageStringKeys.ChooseFilterCategorySearch));
        Relabel(BrandFilter, T(BulkEditPageStringKeys.ChooseFilterBrand),
            T(BulkEditPageStringKeys.ChooseFilterBrandSearch));
        Relabel(StockFilter, T(BulkEditPageStringKeys.ChooseFilterStock),
            T(BulkEditPageStringKeys.ChooseFilterStockSearch));
        StockFilter.SetEntries(new[]
        {
            new BulkEditFilterEntry(ProductStockFilter.InStock,
                T(BulkEditPageStringKeys.ChooseFilterInStock)),
            new BulkEditFilterEntry(ProductStockFilter.Low,
                T(BulkEditPageStringKeys.ChooseFilterLow)),
            new BulkEditFilterEntry(ProductStockFilter.Out,
                T(BulkEditPageStringKeys.ChooseFilterOut)),
        });
        foreach (var each in attributeFilters)
            RelabelAttribute(each, each.Name);
    }

    private void Relabel(BulkEditFilterPicker picker, string label, string placeholder)
        => picker.Relabel(label, placeholder,
            T(BulkEditPageStringKeys.ChooseFilterAny),
            T(BulkEditPageStringKeys.ChooseNothingMatches),
            T(BulkEditPageStringKeys.ChooseFilterClear));

    private void RelabelAttribute(BulkEditFilterPicker picker, string name)
        => Relabel(picker, name, localiser.Text(BulkEditPageStringKeys.ChooseFilterAttributeSearch,
            Args(("name", name))));

    /// <summary>Replaces every row under each filter picker with the catalogue's
    /// current choices — on open, and when the store changes underneath a
    /// page that was already showing them.</summary>
    private void ReloadFilter(BulkEditFilterEntries entries)
    {
        CategoryFilter.SetEntries(entries.Categories);
        BrandFilter.SetEntries(entries.Brands);

        // Attribute pickers are kept by their attribute id, so a reload keeps each picker's
        // choices and handlers. Pickers whose attribute has gone are dropped and keep their
        // handler.
        var existing = attributeFilters
            .Where(each => each.AttributeUid.HasValue)
            .ToDictionary(each => each.AttributeUid!.Value);
        var next = new List<BulkEditFilterPicker>();
        foreach (var entry in entries.Attributes)
        {
            if (!existing.TryGetValue(entry.Uid, out var picker))
            {
                picker = new BulkEditFilterPicker(BulkEditFacetKind.OptionValue, entry.Uid);
                picker.Changed += OnFilterPickerChanged;
            }
            RelabelAttribute(picker, entry.Name);
            picker.SetEntries(entry.Values);
            next.Add(picker);
        }
        // The collection is replaced only if the list of pickers changed, so a reload with the
        // same attributes does not rebuild the panel.
        if (!next.SequenceEqual(attributeFilters))
        {
            attributeFilters.Clear();
            foreach (var each in next)
                attributeFilters.Add(each);
            Notify(nameof(HasAttributeFilters));
        }
    }

    /// <summary>
    /// Recounts the chosen filter's total and every picker's remaining
    /// choices.
    /// </summary>
    private async Task RecountFilterAsync()
    {
        // Recounts overlap as pickers change; only the newest one applies its counts and totals.
        var mine = Interlocked.Increment(ref facetGeneration);
        var filter = CurrentFilter();
        var index = filterIndex;
        var format = formatter;
        // Captured with the inputs: the pickers are page state, and the
        // worker must not read them from its own thread.
        var targets = AllFilterPickers().Select(picker => (picker, picker.Entries)).ToArray();
        var (facets, plans) = await Task.Run(() =>
        {
            // Facets and the options of each picker are built on the worker from a copy of the
            // entries, so only Apply touches the pickers.
            var facets = index.Facets(filter);
            var plans = new PickerOption[targets.Length][];
            for (var at = 0; at < targets.Length; at++)
                plans[at] = BulkEditFilterPicker.Build(targets[at].Entries,
                    CounterOf(targets[at].picker.Kind, facets), format);
            return (facets, plans);
        }).ConfigureAwait(true);
        // An older recount returns before it sets the totals, so the add buttons always match the
        // newest filter.
        if (mine != Volatile.Read(ref facetGeneration))
            return;

        for (var at = 0; at < targets.Length; at++)
            targets[at].picker.Apply(targets[at].Entries, plans[at]);
        filterTotal = facets.Total;
        filterOthers = facets.Others;
        filterChosen = !filter.IsEmpty;
        Notify(nameof(FilterTotal));
        Notify(nameof(FilterTotalText));
        Notify(nameof(FilterAddText));
        Notify(nameof(CanAddFilter));
        Notify(nameof(FilterOtherCount));
        Notify(nameof(FilterAddOtherText));
        Notify(nameof(ShowsAddOther));
        Notify(nameof(CanAddOther));
    }

    /// <summary>
    /// The key is cast by facet kind: a Guid for categories, brands and option values, and a stock
    /// filter for stock. A key not in the facets counts zero.
    /// </summary>
    private static Func<object, int> CounterOf(BulkEditFacetKind kind, BulkEditFilterFacets facets) => kind switch
    {
        BulkEditFacetKind.Category => key => facets.Categories.TryGetValue((Guid)key, out var n) ? n : 0,
        BulkEditFacetKind.Brand => key => facets.Brands.TryGetValue((Guid)key, out var n) ? n : 0,
        BulkEditFacetKind.Stock => key => facets.Stocks.TryGetValue((ProductStockFilter)key, out var n) ? n : 0,
        _ => key => facets.OptionValues.TryGetValue((Guid)key, out var n) ? n : 0,
    };

    /// <summary>The chosen filter as a label, directly on the pile.</summary>
    private string FilterTitle(bool exclude)
    {
        var parts = new List<string>();
        AddNames(parts, CategoryFilter);
        AddNames(parts, BrandFilter);
        AddNames(parts, StockFilter);
        foreach (var each in attributeFilters)
        {
            if (each.ChosenKeys.Count > 0)
                parts.Add(localiser.Text(BulkEditPageStringKeys.ChooseFilterAttributePart,
                    Args(("name", each.Name), ("values", NamesOf(each)))));
        }
        if (filterArchived)
            parts.Add(T(BulkEditPageStringKeys.ChooseFilterArchivedPart));
        // With nothing chosen the filter is named by its kind alone, whether it includes or
        // excludes.
        return parts.Count == 0
            ? T(BulkEditPageStringKeys.ChooseSourceFilter)
            : localiser.Text(exclude
                ? BulkEditPageStringKeys.ChooseSourceFilterExcluding
                : BulkEditPageStringKeys.ChooseSourceFilterWith, Args(("choices", string.Join(", ", parts))));
    }

    private void AddNames(List<string> parts, BulkEditFilterPicker picker)
    {
        if (picker.ChosenKeys.Count > 0)
            parts.Add(NamesOf(picker));
    }

    private string NamesOf(BulkEditFilterPicker picker)
    {
        var names = picker.ChosenTitles();
        // At most TitleNames (3) names are spelled out; with 5 chosen, three are named and the
        // text adds that 2 more are chosen.
        if (names.Count > TitleNames)
        {
            return localiser.Text(BulkEditPageStringKeys.ChooseFilterNamesMore, Args(
                ("names", string.Join(", ", names.Take(TitleNames))),
                ("count", formatter.Count(names.Count - TitleNames))));
        }
        return string.Join(", ", names);
    }

    /// <summary>Whether two filters name the same set — the pickers report in
    /// no order, so a comparison that depended on it would never recognise
    /// itself, and ADD of an unchanged set would pile a duplicate chip.</summary>
    private static bool SameFilter(BulkEditFilter? left, BulkEditFilter? right)
    {
        if (left is null || right is null)
            return false;
        if (left.IncludeArchived != right.IncludeArchived
            || left.Exclude != right.Exclude)
        {
            return false;
        }
        // Compared as sets, so the order of choices does not matter. The Any stock entry is
        // ignored, so [Any, Low] matches [Low].
        if (!left.CategoryUids.ToHashSet().SetEquals(right.CategoryUids)
            || !left.BrandUids.ToHashSet().SetEquals(right.BrandUids)
            || !left.Stocks.Where(stock => stock != ProductStockFilter.Any).ToHashSet().SetEquals(
                right.Stocks.Where(stock => stock != ProductStockFilter.Any)))
        {
            return false;
        }
        // Attributes with no chosen values are dropped before the comparison, so an empty entry
        // does not make two equal filters differ.
        var leftChosen = left.OptionValues.Where(pair => pair.Value.Count > 0)
            .ToDictionary(pair => pair.Key, pair => pair.Value);
        var rightChosen = right.OptionValues.Where(pair => pair.Value.Count > 0)
            .ToDictionary(pair => pair.Key, pair => pair.Value);
        return leftChosen.Count == rightChosen.Count && leftChosen.All(pair =>
            rightChosen.TryGetValue(pair.Key, out var other) && pair.Value.ToHashSet().SetEquals(other));
    }
}
