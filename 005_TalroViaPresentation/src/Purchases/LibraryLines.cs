using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Purchases;

/// <summary>Turns raw library picks into draft receipt lines.</summary>
public static class LibraryLines
{
    /// <summary>
    /// The pick as the line reads it before it is made: the library's own names and coded kind, with what the
    /// browse could not carry, a pack set or an unknown price, left out.
    /// </summary>
    /// <param name="item">The line to read.</param>
    /// <returns>The line's facts.</returns>
    public static ReceiptProductFacts FactsOf(LibraryPick item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return new ReceiptProductFacts(
            item.ItemUid,
            item.Name,
            item.Sku,
            item.BaseUnit,
            true,
            item.TracksExpiry,
            item.TracksLot,
            item.IsSerialTracked,
            null,
            item.OwnUnit,
            PacksOf(item),
            item.BaseUnitShort.Length > 0 ? item.BaseUnitShort : null,
            item.DeviceType,
            false,
            null,
            null,
            false,
            System.Array.Empty<TaxRate>());
    }

    /// <summary>The read side's unit names an open pack keeps, in the field's own names.</summary>
    /// <param name="item">The line to read.</param>
    /// <returns>The packs a line keeps, or none.</returns>
    public static ReceiptPackSet? PacksOf(LibraryPick item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Packs.Count == 0)
        {
            return null;
        }

        // Levels are ordered by factor, smallest first, and their index becomes the level order;
        // the listed order of the pick's packs plays no part.
        var levels = item.Packs
            .OrderBy(pack => pack.Factor)
            .Select((pack, index) => new ReceiptPackLevel(
                new PackLevel(System.Guid.Empty, item.ItemUid, pack.UnitCode, pack.Factor, null, null, true, true, false, pack.IsDefaultBuy, false, index),
                pack.Abbreviation,
                pack.Name))
            .ToArray();
        // The short base name falls back to the unit code, and the long names fall back to that
        // short name.
        var baseUnit = item.BaseUnitShort.Length > 0 ? item.BaseUnitShort : item.BaseUnit.Code;
        return new ReceiptPackSet(
            levels,
            new PackUnitNames(baseUnit, item.BaseUnitName.Length > 0 ? item.BaseUnitName : baseUnit, true),
            new PackUnitNames(item.OwnUnit?.Code ?? baseUnit, item.OwnUnitName.Length > 0 ? item.OwnUnitName : baseUnit, true),
            null);
    }

    /// <summary>
    /// Whether two sets of pack sizes, however the words around them differ, give the same sum of thing.
    /// </summary>
    /// <param name="first">One set.</param>
    /// <param name="second">The other set.</param>
    /// <returns>True if every unit holds the same amount in both.</returns>
    /// <summary>The pick with each pack named in <paramref name="sizes"/> at that size in the product's own unit.</summary>
    public static LibraryPick WithSizes(LibraryPick item, IReadOnlyDictionary<string, long> sizes)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(sizes);
        var byCode = new Dictionary<string, long>(sizes, StringComparer.OrdinalIgnoreCase);
        return item with
        {
            Packs = [.. item.Packs.Select(pack => byCode.TryGetValue(pack.UnitCode, out var factor) ? pack with { Factor = factor } : pack)],
        };
    }

    public static bool SameSizes(IReadOnlyDictionary<string, long> first, IReadOnlyDictionary<string, long> second)
    {
        // Null and empty count as equal: two nulls, or a null and an empty set, both give true.
        if ((first?.Count ?? 0) != (second?.Count ?? 0))
        {
            return false;
        }

        // Compares by key and size only, so the same sizes under a different key order still
        // match.
        return first?.All(each => second is not null && second.TryGetValue(each.Key, out var size) && size == each.Value) ?? true;
    }

    /// <summary>
    /// The pick's packs with their sizes as the file holds them now, for the draw's page-by-page read.
    /// </summary>
    /// <param name="item">The line to read.</param>
    /// <returns>The packs and the base unit's names, or none when the line keeps none.</returns>
    public static PackStockView? StockPacksOf(LibraryPick item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Packs.Count == 0)
        {
            return null;
        }

        var baseCode = item.BaseUnit.Code;
        var baseShort = item.BaseUnitShort.Length > 0 ? item.BaseUnitShort : baseCode;
        var units = new List<UnitDefinition>
        {
            new(System.Guid.Empty, baseCode, item.BaseUnitName.Length > 0 ? item.BaseUnitName : baseShort, string.Empty, baseShort, 0, false, baseCode, 1, UnitClass.Countable, false),
        };
        var levels = item.Packs
            .OrderBy(pack => pack.Factor)
            .Select((pack, index) => new PackLevel(System.Guid.Empty, item.ItemUid, pack.UnitCode, pack.Factor, null, null, true, true, false, false, false, index))
            .ToArray();
        // Units are added in the pick's own order, while levels above are sorted by factor;
        // lookups must go by unit code, not position.
        foreach (var pack in item.Packs)
        {
            units.Add(new UnitDefinition(System.Guid.Empty, pack.UnitCode, pack.Name, string.Empty, pack.Abbreviation, 0, false, pack.UnitCode, 1, UnitClass.Countable, false));
        }

        Dictionary<System.Guid, PackProductLevels> products = new()
        {
            [item.ItemUid] = new PackProductLevels(item.OwnUnit ?? item.BaseUnit, levels),
        };
        return new PackStockView(products, units);
    }

    /// <summary>
    /// A pick's first level to lift in: the default buy pack when one is named, else the first listed.
    /// </summary>
    /// <param name="choices">The pack choices, whole unit first.</param>
    /// <returns>The choice to start on, or none when there is none.</returns>
    public static PackChoice? StartingPack(IReadOnlyList<PackChoice> choices)
    {
        ArgumentNullException.ThrowIfNull(choices);
        // The own whole unit is never a starting pack; with only that choice the result is null.
        return choices.FirstOrDefault(choice => !choice.IsOwn && choice.IsDefaultBuy)
            ?? choices.FirstOrDefault(choice => !choice.IsOwn);
    }

    /// <summary>
    /// A pick's first level, preferring the pack that was scanned so the draw still works it.
    /// </summary>
    /// <param name="choices">The pack choices, whole unit first.</param>
    /// <param name="item">The line the choices were read for.</param>
    /// <returns>The scanned pack when it kept one, else what <see cref="StartingPack(IReadOnlyList{PackChoice})"/> chooses.</returns>
    public static PackChoice? StartingPack(IReadOnlyList<PackChoice> choices, LibraryPick item)
    {
        ArgumentNullException.ThrowIfNull(choices);
        ArgumentNullException.ThrowIfNull(item);
        if (item.ScannedPackUnit.Length > 0)
        {
            // Unit codes match case-blind here, so a scanned code in other casing still finds its
            // pack.
            var scanned = choices.FirstOrDefault(choice => !choice.IsOwn && string.Equals(choice.UnitCode, item.ScannedPackUnit, System.StringComparison.OrdinalIgnoreCase));
            if (scanned is not null)
            {
                return scanned;
            }
        }

        return StartingPack(choices);
    }

    /// <summary>
    /// Carries the pack set a line was read with onto its facts, so the screen walks what the draw now holds.
    /// </summary>
    /// <param name="facts">The line facts as the browse kept them.</param>
    /// <param name="levels">The set each product was read with, by product.</param>
    /// <returns>The facts, with the packs replaced when the set holds this product's.</returns>
    public static ReceiptProductFacts? WithPacks(
        ReceiptProductFacts? facts,
        IReadOnlyDictionary<System.Guid, ReceiptPackSet> levels)
    {
        ArgumentNullException.ThrowIfNull(levels);
        // Facts with no entry in the map come back unchanged, as does null.
        if (facts is null || !levels.TryGetValue(facts.ProductUid, out var set))
        {
            return facts;
        }

        return facts with { Packs = set };
    }

    /// <summary>
    /// Makes every starting version a receipt borrows from the book, then reports what that means: the
    /// product now standing in the cart for each library line, and a line that could not be made at all
    /// and why, so the caller keeps only what was rebuilt.
    /// </summary>
    /// <param name="library">The stock screen's library source.</param>
    /// <param name="localiser">The localiser for the copy around the library's own refusals.</param>
    /// <param name="lines">The receipt's lines.</param>
    /// <param name="allowNoPrice">Whether a missing price may be left for the sale screen to fill in.</param>
    /// <param name="readMade">Reads what the draw answers with, given a product, after the rebuild.</param>
    /// <param name="cancellationToken">Stops the call early.</param>
    /// <returns>A message to show, or the empty string when every line was rebuilt.</returns>
    public static async Task<string> MakeAsync(ILibraryPicking library, ILocaliser localiser, IReadOnlyList<ReceiptLineViewModel> lines, bool allowNoPrice, System.Func<System.Guid, ReceiptProductFacts?> readMade, System.Threading.CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(readMade);
        // Lines are passed in order with repeats kept, so a product picked twice is asked to be
        // made twice.
        var items = lines.Where(line => line.IsLibrary).Select(line => line.LibraryItem);
        var answers = await library.MakeAsync(items.Select(item => new LibraryMakeLine(item.ItemUid, null, null, null, allowNoPrice, string.Empty, null, null)).ToArray(), cancellationToken).ConfigureAwait(true);
        // Keeps only the first failure per item, so a later failure for the same item never
        // replaces the reason already held.
        var firsts = new Dictionary<System.Guid, LibraryMade>();
        foreach (var answer in answers)
        {
            if (answer.ProductUid is null && !firsts.TryGetValue(answer.ItemUid, out _))
            {
                firsts[answer.ItemUid] = answer;
            }
        }

        // The message starts as the first non-empty failure text across all items, even items
        // whose lines are still rebuilt below.
        var missing = firsts.Values.Select(answer => answer.FailureText).FirstOrDefault(text => text.Length > 0) ?? string.Empty;
        foreach (var line in lines.Where(line => line.IsLibrary).ToArray())
        {
            var item = line.LibraryItem;
            // A failed item drops only lines with an unknown price; a line with its own price
            // still looks for a success below.
            if (line.PriceUnknown && firsts.TryGetValue(item.ItemUid, out var failed))
            {
                if (missing.Length == 0)
                {
                    // The generic not-done text is used only when no failure carried words of its
                    // own.
                    missing = failed.FailureText.Length > 0 ? failed.FailureText : localiser.Text(CatalogueLibraryPageStringKeys.ResultNotDone);
                }

                continue;
            }

            // The last success for the item wins when it was made more than once.
            var answer = answers.LastOrDefault(candidate => candidate.ProductUid is not null && candidate.ItemUid == item.ItemUid);
            if (answer is null)
            {
                continue;
            }

            // Assumes a successful answer always carries a product id.
            var uid = answer.ProductUid!.Value;
            // The refresh runs off the UI thread and ignores the token, so once a product is made
            // the cart reads fresh data even if the call is being cancelled; it runs once per
            // rebuilt line.
            await Task.Run(() => library.Refresh(), System.Threading.CancellationToken.None).ConfigureAwait(true);
            // The read is passed as a delegate so the line reads the product after the refresh,
            // not before.
            line.Rebuild(() => readMade(uid));
        }

        return missing;
    }

    /// <summary>
    /// Makes the starting version a stock line borrows from the book and reads back the product it holds now.
    /// </summary>
    /// <param name="library">The stock screen's library source.</param>
    /// <param name="localiser">The localiser for the copy around the library's own refusals.</param>
    /// <param name="item">The line to make.</param>
    /// <param name="cancellationToken">Stops the call early.</param>
    /// <returns>The product the line now holds, with the library's refusal when there is none.</returns>
    public static async Task<LibraryMadeAtPick> MakeAtPickAsync(ILibraryPicking library, ILocaliser localiser, LibraryPick item, System.Threading.CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(item);
        // A family is made through all its options; the family item itself is not sent.
        var picks = item.IsFamily ? item.Options.ToArray() : [item];
        var lines = new List<LibraryMakeLine>();
        lines.AddRange(picks.Select(each => new LibraryMakeLine(each.ItemUid, null, null, null, true, string.Empty, null, null)));
        var made = await library.MakeAsync(lines, cancellationToken).ConfigureAwait(true);
        // The first non-empty failure is reported even when a product was still made.
        var failure = made.Select(answer => answer.FailureText).FirstOrDefault(text => text.Length > 0) ?? string.Empty;
        // For a family, the product is the first parent id any answer gives; otherwise it is the
        // answer for this exact item.
        var product = (item.IsFamily ? made.Select(answer => answer.ParentProductUid).FirstOrDefault(uid => uid.HasValue) : made.FirstOrDefault(answer => answer.ItemUid == item.ItemUid)?.ProductUid);
        // Guarantees a null product always comes with some failure text.
        if (product is null && failure.Length == 0)
        {
            failure = localiser.Text(CatalogueLibraryPageStringKeys.ResultNotDone);
        }

        if (product is not null)
        {
            // Refreshes only when something was made, so a full failure leaves the library as it
            // was.
            await Task.Run(() => library.Refresh(), System.Threading.CancellationToken.None).ConfigureAwait(true);
        }

        return new LibraryMadeAtPick(product, failure);
    }

    /// <summary>How many distinct books the receipt's library lines carry.</summary>
    /// <param name="lines">The receipt's lines.</param>
    /// <returns>The product count.</returns>
    public static int ProductsToMake(IEnumerable<ReceiptLineViewModel> lines) =>
        lines.Where(line => line.IsLibrary).Select(line => line.LibraryItem.ItemUid).Distinct().Count();

    /// <summary>How many library lines still have no price to read.</summary>
    /// <param name="lines">The receipt's lines.</param>
    /// <returns>The count.</returns>
    public static int NeedingPrice(IEnumerable<ReceiptLineViewModel> lines) =>
        lines.Count(line => line.LibraryLacksPrice);

    /// <summary>The note about how many products a receipt will borrow from the book.</summary>
    /// <param name="localiser">The localiser; the catalogue is taken on trust.</param>
    /// <param name="formatter">The counts' face.</param>
    /// <param name="count">The products to make.</param>
    /// <returns>The note, or the empty string when there is nothing to make.</returns>
    public static string MakesText(ILocaliser localiser, IValueFormatter formatter, int count) =>
        count == 0 ? string.Empty : localiser.Plural(CatalogueLibraryBuyingStringKeys.FootMakes, count, new Dictionary<string, string>(System.StringComparer.Ordinal) { ["count"] = formatter.Count(count) });

    /// <summary>The warning about library lines a sale cannot yet price.</summary>
    /// <param name="localiser">The localiser; the catalogue is taken on trust.</param>
    /// <param name="formatter">The counts' face.</param>
    /// <param name="count">The lines with no price to read.</param>
    /// <returns>The warning, or the empty string when every line has a buying price.</returns>
    public static string NeedsPriceText(ILocaliser localiser, IValueFormatter formatter, int count) =>
        count == 0 ? string.Empty : localiser.Plural(CatalogueLibraryBuyingStringKeys.FootNeedsPrice, count, new Dictionary<string, string>(System.StringComparer.Ordinal) { ["count"] = formatter.Count(count) });
}
