/*
 * Filters one search answer on the client from Find's filter choices, and turns picked options
 * into the query sent to the library. Apply routes each hit either to its variant family or to the
 * ordinary-row test, narrows each family once and caches the result, and filters tracked device
 * units on separate rules. It then optionally re-sorts the rows in family blocks. Option picks
 * travel as flat group-plus-word keys built by OptionKey and split again by ToQuery and
 * PassesOption, so all three must use the same separator.
 */
using TalroVia.Application.Catalog;
using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Sales;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The names Find's filters carry, shared by the Find panel and the ViewModel that
/// filters the tracked and ordinary rows it composes. The picker reports an option as a (heading,
/// word) pair, which travels as one flat key that joins the two with a separator held by no
/// readable word or number.</summary>
internal static partial class FindFilters
{
    /// <summary>
    /// PassesUnit maps a unit's condition or PTA approval to these exact words and looks them up in
    /// the state's Conditions and Ptas sets.
    /// </summary>
    internal const string ConditionNew = "new";
    internal const string ConditionUsed = "used";
    internal const string PtaYes = "pta-yes";
    internal const string PtaNo = "pta-no";

    /// <summary>Separates a filter's group from one of its words in a flat key.</summary>
    private const char Join = '\u001F';

    /// <summary>
    /// Keys are split at the first separator, so OptionKey("Colour", "Red") comes back as group
    /// Colour and word Red.
    /// </summary>
    internal static string OptionKey(string attribute, string value) =>
        attribute + Join + value;

    /// <summary>What the answer's tracked rows are: whether any of them carries a condition, and
    /// whether any carries a PTA approval.</summary>
    internal static FindDeviceFacts DeviceFacts(FindProductAnswer answer) =>
        new(answer.Units.Any(unit => unit.Condition is not null),
            answer.Units.Any(unit => unit.PtaApproved is not null));

    /// <summary>
    /// Each picked key becomes one group-and-word pick; category, brand and price bounds pass
    /// through unchanged.
    /// </summary>
    internal static FindFilterQuery ToQuery(FindFilterState state)
    {
        var options = new List<FindOptionPick>();
        options.AddRange(state.Options.Select(key =>
        {
            var sep = key.IndexOf(Join, StringComparison.Ordinal);
            return new FindOptionPick(key[..sep], key[(sep + 1)..]);
        }));
        return new FindFilterQuery(state.Category, state.Brand, state.PriceFrom, state.PriceTo, [.. options]);
    }

    internal static FindView Apply(
        FindProductAnswer answer, FindFilterState state)
    {
        var families = answer.Search.Families ?? Array.Empty<FamilySummary>();
        var byHeading = families.ToDictionary(family => family.Uid);
        // narrowed caches each family's filtered form, null when dropped, so each family is
        // narrowed once; permitted holds the Uids of the options that survive.
        var narrowed = new Dictionary<Guid, FamilySummary?>();
        var permitted = new Dictionary<Guid, HashSet<Guid>>();
        var hits = new List<ProductHit>();
        foreach (var hit in answer.Search.Hits)
        {
            // A hit with no pack, no variants and no parent has no heading; a hit with variants
            // heads its own family; any other row uses its parent's Uid.
            var heading = hit.Pack is null && !hit.HasVariants && hit.ParentUid is null
                ? null
                : hit.HasVariants ? hit.Uid : hit.ParentUid;
            // Rows with no heading, or whose family is missing from the answer, are judged as
            // ordinary rows.
            if (heading is { } head && byHeading.TryGetValue(head, out var byFacts))
            {
                if (!narrowed.TryGetValue(head, out var family))
                {
                    family = Narrow(byFacts, state);
                    narrowed[head] = family;
                    permitted[head] = family?.Options.Select(option => option.Uid).ToHashSet() ?? [];
                }

                // A family's heading row stays whenever the family survives; a variant row also
                // needs its own Uid among the surviving options.
                if (family is null || !hit.HasVariants && !permitted[head].Contains(hit.Uid))
                {
                    continue;
                }

                hits.Add(hit);
            }
            else if (PassesOrdinary(hit, state))
            {
                hits.Add(hit);
            }
        }

        // Families with no row among the hits are still narrowed, so the returned list holds every
        // family in the answer that survives the filters.
        foreach (var family in families)
        {
            if (!narrowed.ContainsKey(family.Uid))
            {
                narrowed[family.Uid] = Narrow(family, state);
            }
        }

        var kept = narrowed.Values.OfType<FamilySummary>().ToList();
        var tracked = new Dictionary<Guid, DeviceTailMatch>();
        var counted = new List<ProductHit>();
        // Units are filtered without InStockOnly or option picks, and each passing unit also
        // becomes a row.
        foreach (var unit in answer.Units)
        {
            if (PassesUnit(unit, state))
            {
                tracked[unit.UnitUid] = unit;
                counted.Add(UnitHit(unit));
            }
        }

        if (state.Sort != FindSort.BestMatch)
        {
            hits = Sorted(hits, kept, state.Sort);
        }

        // Heading rows are left out of the count: a heading, its variants A and B, an ordinary row
        // C and two units give 3 + 2 = 5.
        var count = hits.Where(hit => !hit.HasVariants).Select(hit => hit.Uid).Distinct().Count()
            + tracked.Count;
        // Unit rows come first, then product rows; an empty family list is returned as null.
        return new FindView([.. counted, .. hits], kept.Count == 0 ? null : kept, tracked, count);
    }

    /// <summary>
    /// Tracked rows are always Active and InStock. The held count is given in a base unit named by
    /// the unit code, or "piece" when that code is empty.
    /// </summary>
    private static ProductHit UnitHit(DeviceTailMatch unit) =>
        new(unit.UnitUid, unit.ProductName, unit.Sku, unit.UnitCode, unit.Price, ProductState.Active,
            false, Quantity.FromDecimal(unit.HeldCount,
                Core.Quantities.Unit.CreateBase(unit.UnitCode.Length == 0 ? "piece" : unit.UnitCode, 0)),
            StockCondition.InStock)
        {
            DeviceCode = unit.Code,
            Brand = unit.Brand,
            Category = unit.Category,
        };

    private static bool PassesUnit(DeviceTailMatch unit, FindFilterState state)
    {
        if (state.Category is { } category
            && !string.Equals(unit.Category, category, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (state.Brand is { } brand
            && !string.Equals(unit.Brand, brand, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!InPrice(unit.Price, state))
        {
            return false;
        }

        // Once any condition is picked, NewSealed and NewOpenBox count as new, Used and
        // Refurbished count as used, and any other or missing condition fails.
        if (state.Conditions.Count > 0)
        {
            var kept = unit.Condition switch
            {
                DeviceCondition.NewSealed or DeviceCondition.NewOpenBox => ConditionNew,
                DeviceCondition.Used or DeviceCondition.Refurbished => ConditionUsed,
                _ => null,
            };
            if (kept is null || !state.Conditions.Contains(kept))
            {
                return false;
            }
        }

        // When PTA words are picked, a unit whose approval is unknown fails; true maps to PtaYes
        // and false to PtaNo.
        return state.Ptas.Count == 0
            || unit.PtaApproved is { } approved && state.Ptas.Contains(approved ? PtaYes : PtaNo);
    }

    /// <summary>
    /// Ordinary rows carry no variant options, so any picked option hides them all.
    /// </summary>
    /// <summary>
    /// A family as the filters leave it: dropped when its category or brand does not match or none of its
    /// options passes, otherwise carrying only the passing options and their price span.
    /// </summary>
    private static FamilySummary? Narrow(FamilySummary family, FindFilterState state)
    {
        // Category and brand compare without regard to case, and a mismatch drops the whole family
        // before its options are tested.
        if (state.Category is not null && !string.Equals(family.Category, state.Category, StringComparison.OrdinalIgnoreCase))
            return null;
        if (state.Brand is not null && !string.Equals(family.Brand, state.Brand, StringComparison.OrdinalIgnoreCase))
            return null;
        var options = family.Options.Where(option => PassesOption(option, state)).ToList();
        if (options.Count == 0) return null;
        // When every option passes, the same family instance is returned. Otherwise a copy
        // recomputes the price span over the priced survivors: options at 10 and 15 plus one
        // unpriced give 10 to 15, and with no priced survivor both ends are null.
        if (options.Count == family.Options.Count) return family;
        var prices = options.Select(option => option.RetailPrice).OfType<Core.Monetary.Money>().ToList();
        return family with
        {
            Options = options,
            LowestPrice = prices.Count == 0 ? null : prices.Aggregate((low, next) => next < low ? next : low),
            HighestPrice = prices.Count == 0 ? null : prices.Aggregate((high, next) => next > high ? next : high),
        };
    }

    /// <summary>
    /// Ordinary rows pass only while no option is picked, since they have no option words to match.
    /// </summary>
    private static bool PassesOrdinary(ProductHit hit, FindFilterState state) =>
        (state.Category is null
         || string.Equals(hit.Category, state.Category, StringComparison.OrdinalIgnoreCase))
        && (state.Brand is null
            || string.Equals(hit.Brand, state.Brand, StringComparison.OrdinalIgnoreCase))
        && !(state.InStockOnly && !InStock(hit))
        && InPrice(hit.RetailPrice, state)
        && state.Options.Count == 0;

    private static bool PassesOption(ProductHit option, FindFilterState state)
    {
        if (state.InStockOnly && !InStock(option))
        {
            return false;
        }

        if (!InPrice(option.RetailPrice, state))
        {
            return false;
        }

        // Picks are ANDed across groups and ORed within a group. With Colour Red, Colour Blue and
        // Size L picked, an option with Colour Blue and Size M fails because Size is never
        // satisfied.
        if (state.Options.Count > 0)
        {
            var words = option.OptionWords;
            var names = option.OptionAttributeNames;
            var pattern = new Dictionary<string, bool>();
            foreach (var key in state.Options)
            {
                pattern.TryAdd(key[..key.IndexOf(Join, StringComparison.Ordinal)], false);
            }
            // Names and words are paired by index, up to the shorter of the two lists.
            for (var index = 0; index < words.Count && index < names.Count; index++)
            {
                if (pattern.ContainsKey(names[index])
                    && state.Options.Contains(OptionKey(names[index], words[index])))
                {
                    pattern[names[index]] = true;
                }
            }
            if (pattern.Values.Any(ok => !ok))
            {
                return false;
            }
        }
        return true;
    }

    private static bool InStock(ProductHit hit) =>
        hit.AvailableStock is { } on && on.ToDecimal() > 0;

    private static bool InPrice(Core.Monetary.Money? price, FindFilterState state)
    {
        // Without bounds every price passes, even a missing one. With any bound, a missing price
        // fails. Both bounds are inclusive, so 10 and 20 pass a 10-to-20 range.
        if (state.PriceFrom is null && state.PriceTo is null)
        {
            return true;
        }
        if (price is not { } amount)
        {
            return false;
        }
        var value = amount.ToDecimal();
        return (state.PriceFrom is not { } floor || value >= floor)
            && (state.PriceTo is not { } ceiling || value <= ceiling);
    }

    private static List<ProductHit> Sorted(
        List<ProductHit> hits, List<FamilySummary> families, FindSort sort)
    {
        var byHeading = families.ToDictionary(family => family.Uid);
        var blocks = new List<(Guid Block, List<ProductHit> Rows)>();
        var blockOf = new Dictionary<Guid, int>();
        foreach (var hit in hits)
        {
            // A variant whose parent family is kept joins its parent's block. Any other row starts
            // a block under its own Uid, which for a heading is the family's Uid, so a heading
            // moves together with its variants.
            var block = !hit.HasVariants && hit.ParentUid is { } parent
                && byHeading.ContainsKey(parent) ? parent : hit.Uid;
            if (!blockOf.TryGetValue(block, out var stacked))
            {
                blockOf[block] = blocks.Count;
                blocks.Add((block, []));
                stacked = blocks.Count - 1;
            }

            blocks[stacked].Rows.Add(hit);
        }

        // A price sort uses a kept family's lowest price, otherwise the cheapest priced row in the
        // block, and blocks with no price go last. Ties, and every other sort, go by name ignoring
        // case, and rows keep their order within a block.
        var ordered = sort == FindSort.Price
            ? blocks.OrderBy(block => byHeading.TryGetValue(block.Block, out var family)
                    && family.LowestPrice is { } lowest
                ? lowest.ToDecimal()
                : block.Rows.Select(row => row.RetailPrice).Where(price => price is not null)
                    .Select(price => price!.Value.ToDecimal()).DefaultIfEmpty(decimal.MaxValue).Min())
                .ThenBy(block =>
                    byHeading.TryGetValue(block.Block, out var family) ? family.Name : block.Rows[0].Name,
                    StringComparer.OrdinalIgnoreCase)
            : blocks.OrderBy(block =>
                    byHeading.TryGetValue(block.Block, out var family) ? family.Name : block.Rows[0].Name,
                    StringComparer.OrdinalIgnoreCase);
        return ordered.SelectMany(block => block.Rows).ToList();
    }
}
