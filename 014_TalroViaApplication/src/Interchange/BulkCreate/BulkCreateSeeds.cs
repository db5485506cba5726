using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>One variant choice read from an option file item, with the item's codes and MRP.</summary>
[EditionFeature(Feature.LibraryImport)]
public sealed record BulkCreateSuggestedOption(
    // The option file item the values came from.
    Guid LibraryItemId,
    // The option's choices as (attribute name, choice name) pairs.
    IReadOnlyList<BulkCreateCoordinate> Coordinates,
    // The option's own codes, from the row or else the item.
    string Sku,
    string Barcode,
    // The option MRP, from the row or else the item's MRP hint.
    string Mrp);

/// <summary>The suggested options plus how many named options fell away.</summary>
[EditionFeature(Feature.LibraryImport)]
public sealed record BulkCreateLoadedOptions(
    IReadOnlyList<BulkCreateSuggestedOption> Options,
    int Excluded);

/// <summary>
/// Reads the chosen option file's rows into suggested combinations.
/// </summary>
[EditionFeature(Feature.LibraryImport)]
public static class BulkCreateLibraryOptions
{
    /// <summary>
    /// Joins folded attribute names into one set key; a control character is unlikely to appear
    /// inside a name, so joined sets of different names do not collide.
    /// </summary>
    private const char AttributeJoin = '\u001E';

    /// <summary>Builds the suggested options from the chosen option file.</summary>
    public static BulkCreateLoadedOptions Build(
        IReadOnlyList<LibraryItem> options, IReadOnlyDictionary<Guid, LibraryItemRows> cells, ImportEditionView view)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(cells);

        // Each option keeps its parsed pairs so the set and duplicate checks below need not parse
        // the variant key again.
        var named = new List<(List<ImportVariantPair> Pairs, BulkCreateSuggestedOption Option)>();
        var excluded = 0;

        foreach (var item in options)
        {
            // An item with no loaded rows has no product row to read, so it counts as excluded
            // rather than failing.
            if (!cells.TryGetValue(item.Uid, out var loaded) || loaded.Rows.Count == 0)
            {
                excluded++;
                continue;
            }

            // A header the mapping rejects gives no usable columns, so the item is excluded.
            var map = ProductImportMapping.Map(loaded.Header, view);
            if (map is null)
            {
                excluded++;
                continue;
            }

            // Only the first row is the product row; any later rows are ignored here.
            var product = loaded.Rows[0];

            string Cell(string importColumn)
            {
                var index = map.IndexOf(importColumn);
                // A short row or an unmapped column gives empty text, never an out-of-range read.
                return index >= 0 && index < product.Count ? (product[index] ?? string.Empty).Trim() : string.Empty;
            }

            string Either(string importColumn, string fromItem)
            {
                var cell = Cell(importColumn);
                return cell.Length > 0 ? cell : (fromItem ?? string.Empty).Trim();
            }

            // A missing or unparsable variant key makes the item unusable as a combination, so it
            // is excluded.
            if (!CellParser.TryVariantKey(Cell("variant_key"), out var pairs))
            {
                excluded++;
                continue;
            }

            // The hint is used only when positive; "0.####" drops trailing zeros, so 12.50 becomes
            // "12.5".
            var mrp = Either("mrp",
                item.MrpHint is > 0 ? item.MrpHint.Value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) : string.Empty);

            named.Add((pairs, new BulkCreateSuggestedOption(
                item.Uid,
                [..pairs.Select(pair => new BulkCreateCoordinate(pair.Attribute, pair.Value))],
                Either("sku", item.Sku),
                Either("barcode", item.Barcode),
                mrp)));
        }

        // With nothing named, no attribute set can be chosen, so only the excluded count is
        // returned.
        if (named.Count == 0)
        {
            return new BulkCreateLoadedOptions(Array.Empty<BulkCreateSuggestedOption>(), excluded);
        }

        // The most common attribute set decides the table; other sets and repeated combinations go.
        var setKey = named
            .GroupBy(each => SetOf(each.Pairs))
            .MaxBy(group => group.Count())!.Key;

        // Canonical keys are compared exactly, so two items naming the same choices in any order
        // count once and the first one kept wins.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var suggested = new List<BulkCreateSuggestedOption>();

        foreach (var (pairs, option) in named)
        {
            // Options whose attribute set differs from the winning one, or that repeat an earlier
            // combination, add to the excluded count.
            if (!string.Equals(SetOf(pairs), setKey, StringComparison.Ordinal)
                || !seen.Add(ImportVariantKeys.Canonical(pairs)))
            {
                excluded++;
                continue;
            }

            suggested.Add(option);
        }

        return new BulkCreateLoadedOptions(suggested, excluded);
    }

    /// <summary>Compares two amounts by value when both parse as numbers, so ".00" and "0.00"
    /// count as the same; otherwise the exact text decides.</summary>
    public static bool SameAmount(string left, string right)
    {
        if (!decimal.TryParse(left, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var l)
            || !decimal.TryParse(right, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var r))
        {
            // If either side is not a number, for example an empty string, the texts must match
            // exactly.
            return string.Equals(left, right, StringComparison.Ordinal);
        }

        return l == r;
    }

    /// <summary>
    /// Attribute names are folded and sorted, so ("Size","Colour") and ("colour","size") give the
    /// same key.
    /// </summary>
    private static string SetOf(List<ImportVariantPair> pairs) =>
        string.Join(AttributeJoin, pairs.Select(pair => ImportText.Fold(pair.Attribute)).Order(StringComparer.Ordinal));
}
