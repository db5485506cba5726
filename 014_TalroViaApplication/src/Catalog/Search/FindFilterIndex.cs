using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TalroVia.Application.Catalog.Search;

/// <summary>
/// The Lens filter index held as parallel arrays: one cell per entry rather than one object per entry. Categories and
/// brands are interned into small tables, and an option value is found through a dictionary keyed by its attribute and
/// value. Immutable, so every thread may share it.
/// </summary>
public sealed partial class FindFilterIndex
{
    /// <summary>The separator between an option's attribute and its value in a value key.</summary>
    private const char Join = '\u001F';

    /// <summary>The empty index; every pass over it answers nothing, so a caller need not hold a null.</summary>
    public static FindFilterIndex Empty { get; } = new();

    /// <summary>The finite values the filters present.</summary>
    public FindFilterValues Values { get; }

    /// <summary>
    /// Builds the index. Input without products yields the empty index.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="input"/> is null.</exception>
    public static FindFilterIndex Build(FindFilterInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // An empty product list shares the one empty instance, so callers never see two distinct
        // empty indexes.
        return input.Products.Count == 0 ? Empty : new FindFilterIndex(input);
    }

    /// <summary>
    /// Answers one look at the filter index: the top <paramref name="limit"/> entry uids in the index's own order, and how
    /// many entries matched in all. The order is held by the index, so a page is the same however many entries are asked for.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="query"/> is null.</exception>
    public FindFilterMatch Match(FindFilterQuery query, int limit)
    {
        ArgumentNullException.ThrowIfNull(query);

        // A zero or negative limit answers nothing at all, not even a total, so a caller cannot
        // use limit 0 just to count.
        if (uids.Length == 0 || limit <= 0)
        {
            return new FindFilterMatch(Array.Empty<Guid>(), 0);
        }

        var wantedCategory = -1;
        var wantedBrand = -1;
        // A category or brand name the index does not know matches nothing; -1 stays only when no
        // name was given, and Admits reads -1 as no filter.
        if ((query.Category is not null && !categoryByName.TryGetValue(query.Category, out wantedCategory))
            || (query.Brand is not null && !brandByName.TryGetValue(query.Brand, out wantedBrand)))
        {
            return new FindFilterMatch(Array.Empty<Guid>(), 0);
        }

        // The chosen values grouped by their attribute: across attributes the filter admits a product carrying all of them,
        // while within one attribute any is enough. A pick naming no known value matches nothing rather than everything,
        // since a dropped condition would widen a page the operator only asked to narrow.
        var chosen = new Dictionary<int, HashSet<int>>();
        foreach (var pick in query.Options)
        {
            // The key joins attribute and value with a unit separator, so "ab"+"c" and "a"+"bc"
            // cannot collide; a duplicate pick lands in the same set and changes nothing.
            if (!valueByKey.TryGetValue(string.Concat(pick.Attribute, Join, pick.Value), out var value))
            {
                return new FindFilterMatch(Array.Empty<Guid>(), 0);
            }

            var attribute = valueAttribute[value];
            if (!chosen.TryGetValue(attribute, out var group))
            {
                group = new HashSet<int>();
                chosen[attribute] = group;
            }

            group.Add(value);
        }

        var kept = new bool[uids.Length];
        var hasKept = false;
        for (var entry = 0; entry < uids.Length; entry++)
        {
            var owner = parent[entry];
            if (owner == TrashedEntry)
            {
                continue;
            }

            // A variant that passes marks its owning product, so several passing variants still
            // count that product once.
            if (owner >= 0)
            {
                if (Admits(owner, wantedCategory, wantedBrand)
                    && InPrice(entry, query)
                    && CarriesChosen(entry, chosen))
                {
                    kept[owner] = true;
                    hasKept = true;
                }

                continue;
            }

            // An entry without a parent is admitted on its own only when it is no heading and no option value is chosen.
            if (!isHeading[entry] && chosen.Count == 0 && Admits(entry, wantedCategory, wantedBrand) && InPrice(entry, query))
            {
                kept[entry] = true;
                hasKept = true;
            }
        }

        if (!hasKept)
        {
            return new FindFilterMatch(Array.Empty<Guid>(), 0);
        }

        var keptUids = new List<Guid>();
        var total = 0;

        // Walking the prebuilt order rather than the entries keeps the page stable: the first
        // limit products are the same whatever limit is asked, and total still counts every kept
        // product.
        foreach (var owner in order)
        {
            if (!kept[owner])
            {
                continue;
            }

            total++;
            if (keptUids.Count < limit)
            {
                keptUids.Add(uids[owner]);
            }
        }

        return new FindFilterMatch(keptUids, total);
    }

    /// <summary>The name of an entry.</summary>
    private string NameAt(int entry)
    {
        return names[entry];
    }

    /// <summary>The uid of an entry.</summary>
    private Guid UidAt(int entry)
    {
        return uids[entry];
    }

    /// <summary>The parent code of an entry no product owns, because the product was removed; never admitted.</summary>
    private const int TrashedEntry = -2;

    /// <summary>The catalogue, one cell per entry.</summary>
    private readonly Guid[] uids;
    private readonly string[] names;
    private readonly int[] parent;
    private readonly bool[] isHeading;
    private readonly int[] category;
    private readonly int[] brand;
    private readonly decimal[] price;
    private readonly bool[] hasPrice;
    // The option values each entry carries.
    private readonly int[][] optionValues;
    private readonly int[] order;
    private readonly Dictionary<string, int> categoryByName;
    private readonly Dictionary<string, int> brandByName;
    private readonly Dictionary<string, int> valueByKey;
    private readonly int[] valueAttribute;

    private FindFilterIndex()
    {
        uids = [];
        names = [];
        parent = [];
        isHeading = [];
        category = [];
        brand = [];
        price = [];
        hasPrice = [];
        optionValues = [];
        order = [];
        categoryByName = new(StringComparer.OrdinalIgnoreCase);
        brandByName = new(StringComparer.OrdinalIgnoreCase);
        valueByKey = new(StringComparer.Ordinal);
        valueAttribute = [];
        Values = FindFilterValues.Empty;
    }

    /// <summary>
    /// Lays the input out as the index's cells: one entry per product, a variant pointing at its parent's entry, the
    /// categories, brands and option values interned, and the products without a parent ordered by their names.
    /// </summary>
    private FindFilterIndex(FindFilterInput input)
    {
        var products = input.Products;
        var count = products.Count;
        uids = new Guid[count];
        names = new string[count];
        parent = new int[count];
        isHeading = new bool[count];
        category = new int[count];
        brand = new int[count];
        price = new decimal[count];
        hasPrice = new bool[count];
        optionValues = new int[count][];
        categoryByName = new(StringComparer.OrdinalIgnoreCase);
        brandByName = new(StringComparer.OrdinalIgnoreCase);
        valueByKey = new(StringComparer.Ordinal);

        var entryOf = new Dictionary<Guid, int>(count);
        for (var entry = 0; entry < count; entry++)
        {
            entryOf[products[entry].Uid] = entry;
        }

        // A name repeated under two ids shares one cell, so a pick by name admits both.
        var categoryNames = new List<string>();
        var brandNames = new List<string>();
        for (var entry = 0; entry < count; entry++)
        {
            var product = products[entry];
            uids[entry] = product.Uid;
            names[entry] = product.Name ?? string.Empty;
            hasPrice[entry] = product.Price is not null;
            price[entry] = product.Price ?? 0m;
            category[entry] = Intern(product.CategoryUid, input.Categories, categoryByName, categoryNames);
            brand[entry] = Intern(product.BrandUid, input.Brands, brandByName, brandNames);

            // A variant whose parent is no longer in the catalogue is never admitted.
            if (product.ParentUid is not { } parentUid)
            {
                parent[entry] = -1;
            }
            else if (entryOf.TryGetValue(parentUid, out var owner))
            {
                parent[entry] = owner;
                isHeading[owner] = true;
            }
            else
            {
                parent[entry] = TrashedEntry;
            }
        }

        var attributeOf = new Dictionary<Guid, int>();
        var attributeNames = new List<string>();
        foreach (var attribute in input.Attributes)
        {
            if (attributeOf.TryAdd(attribute.Uid, attributeNames.Count))
            {
                attributeNames.Add(attribute.Name);
            }
        }

        var valueOf = new Dictionary<Guid, int>();
        var attributeOfValue = new List<int>();
        var valueNames = new List<string>();
        foreach (var value in input.Values)
        {
            if (!attributeOf.TryGetValue(value.AttributeUid, out var attribute) || valueOf.ContainsKey(value.Uid))
            {
                continue;
            }

            var index = attributeOfValue.Count;
            valueOf[value.Uid] = index;
            attributeOfValue.Add(attribute);
            valueNames.Add(value.Name);
            valueByKey.TryAdd(string.Concat(attributeNames[attribute], Join, value.Name), index);
        }

        valueAttribute = [.. attributeOfValue];

        var carried = new List<int>[count];
        foreach (var option in input.Options)
        {
            if (entryOf.TryGetValue(option.ProductUid, out var entry) && valueOf.TryGetValue(option.ValueUid, out var value))
            {
                (carried[entry] ??= []).Add(value);
            }
        }

        for (var entry = 0; entry < count; entry++)
        {
            optionValues[entry] = carried[entry] is { } values ? [.. values.Distinct()] : [];
        }

        order = [.. Enumerable.Range(0, count)
            .Where(entry => parent[entry] == -1)
            .OrderBy(entry => names[entry], Comparer<string>.Create(NaturalCompare))
            .ThenBy(entry => uids[entry])];

        // The choices offered are the ones some entry carries, each group in natural order.
        var usedValues = new HashSet<int>(optionValues.SelectMany(values => values));
        Values = new FindFilterValues(
            [.. categoryNames.OrderBy(name => name, Comparer<string>.Create(NaturalCompare))],
            [.. brandNames.OrderBy(name => name, Comparer<string>.Create(NaturalCompare))],
            [.. attributeNames
                .Select((name, attribute) => new FindFilterAttributeChoices(
                    name,
                    [.. usedValues.Where(value => valueAttribute[value] == attribute)
                        .Select(value => valueNames[value])
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(value => value, Comparer<string>.Create(NaturalCompare))]))
                .Where(choices => choices.Values.Count > 0)]);
    }

    /// <summary>The interned cell of a category or brand, or -1 when the entry names none the catalogue knows.</summary>
    private static int Intern(Guid? uid, IReadOnlyDictionary<Guid, string> known, Dictionary<string, int> byName, List<string> interned)
    {
        if (uid is not { } id || !known.TryGetValue(id, out var name) || string.IsNullOrEmpty(name))
        {
            return -1;
        }

        if (!byName.TryGetValue(name, out var cell))
        {
            cell = interned.Count;
            byName[name] = cell;
            interned.Add(name);
        }

        return cell;
    }

    /// <summary>The natural order of two names: a differing leading number is settled numerically, then the words.</summary>
    private static int NaturalCompare(string? left, string? right)
    {
        left ??= string.Empty;
        right ??= string.Empty;

        // Only a leading number on both sides decides; "2 kg" sorts before "10 kg", while "2 kg"
        // against "bag" falls to the ordinal, case-blind text order.
        var leftNumber = LeadingNumber(left);
        var rightNumber = LeadingNumber(right);
        if (leftNumber is not null && rightNumber is not null && leftNumber != rightNumber)
        {
            return leftNumber.Value.CompareTo(rightNumber.Value);
        }

        return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
    }

    private static decimal? LeadingNumber(string text)
    {
        var end = 0;
        // A dot counts only after the first digit, so ".5" yields no leading number; "1.5l" reads
        // as 1.5. A text like "1.2.3" fails to parse and yields null.
        while (end < text.Length && (char.IsAsciiDigit(text[end]) || (text[end] == '.' && end > 0)))
        {
            end++;
        }

        return end > 0 && decimal.TryParse(text.AsSpan(0, end), NumberStyles.Number, CultureInfo.InvariantCulture, out var number)
            ? number
            : null;
    }

    /// <summary>Whether the entry's category and brand are the ones picked; no pick admits anything.</summary>
    private bool Admits(int entry, int wantedCategory, int wantedBrand)
    {
        return (wantedCategory < 0 || category[entry] == wantedCategory) && (wantedBrand < 0 || brand[entry] == wantedBrand);
    }

    /// <summary>
    /// Whether the entry's price falls inside the requested range, inclusive at both ends. With a bound set, an entry the
    /// index holds no price for is dropped rather than guessed.
    /// </summary>
    private bool InPrice(int entry, FindFilterQuery query)
    {
        if (query.PriceFrom is null && query.PriceTo is null)
        {
            return true;
        }

        if (!hasPrice[entry])
        {
            return false;
        }

        var value = price[entry];
        // Both bounds are inclusive; with from 10 and to 20, prices 10 and 20 are kept and 20.01
        // is dropped.
        return (query.PriceFrom is not { } from || value >= from)
            && (query.PriceTo is not { } to || value <= to);
    }

    /// <summary>
    /// Whether the entry carries a chosen value for every chosen attribute - none chosen admits every entry, so the filter
    /// is off.
    /// </summary>
    private bool CarriesChosen(int entry, Dictionary<int, HashSet<int>> groups)
    {
        if (groups.Count == 0)
        {
            return true;
        }

        var entryValues = optionValues[entry];
        foreach (var (attribute, chosen) in groups)
        {
            var carried = false;
            for (var index = 0; index < entryValues.Length; index++)
            {
                // Any chosen value of this attribute is enough (OR within an attribute); every
                // attribute must be met (AND across attributes).
                if (valueAttribute[entryValues[index]] == attribute && chosen.Contains(entryValues[index]))
                {
                    carried = true;
                    break;
                }
            }

            if (!carried)
            {
                return false;
            }
        }

        return true;
    }
}
