using System.Text;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>Sheet names resolved to shop names before parsing: unit, category,
/// brand, tax group and attribute value spellings only mean something relative to
/// the shop they are imported into, so the operator maps them onto the shop's
/// own — all optional, only the right kind is replaced.</summary>
[EditionFeature(Feature.ProductImport)]
public sealed class ImportNameMap
{
    /// <summary>An empty map: nothing replaced.</summary>
    public static ImportNameMap Empty { get; } = new();

    private readonly Dictionary<string, string> units;

    private readonly Dictionary<string, string> categories;

    private readonly Dictionary<string, string> brands;

    private readonly Dictionary<string, string> taxGroups;

    /// <summary>Attribute values, keyed by the attribute AND the one value.</summary>
    private readonly Dictionary<string, string> attributeValues;

    public ImportNameMap(IReadOnlyDictionary<string, string>? units = null,
        IReadOnlyDictionary<string, string>? categories = null,
        IReadOnlyDictionary<string, string>? brands = null,
        IReadOnlyDictionary<string, string>? taxGroups = null,
        IReadOnlyDictionary<(string Attribute, string Value), string>? attributeValues = null)
    {
        this.units = Folded(units, ImportText.Fold);
        this.brands = Folded(brands, ImportText.Fold);
        this.taxGroups = Folded(taxGroups, ImportText.Fold);
        // A category is matched by its path, so the same path written with
        // different separators finds the same mapping.
        this.categories = Folded(categories, CategoryFolding);
        this.attributeValues = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (KeyValuePair<(string Attribute, string Value), string> pair in attributeValues ?? new Dictionary<(string Attribute, string Value), string>())
        {
            ArgumentNullException.ThrowIfNull(pair.Value);
            // Attribute and value are joined with a control character that ordinary cell text is
            // not expected to contain, so "a"+"bc" and "ab"+"c" stay distinct keys.
            this.attributeValues[ValueKey(pair.Key.Attribute, pair.Key.Value)] = pair.Value;
        }
    }

    private static string ValueKey(string attribute, string value) =>
        ImportText.Fold(CellParser.CollapseSpaces(attribute)) + "\u0001" + ImportText.Fold(CellParser.CollapseSpaces(value));

    private static Dictionary<string, string> Folded(IReadOnlyDictionary<string, string>? source, Func<string, string> key)
    {
        Dictionary<string, string> folded = new(StringComparer.Ordinal);
        foreach (KeyValuePair<string, string> pair in source ?? new Dictionary<string, string>())
        {
            ArgumentNullException.ThrowIfNull(pair.Key);
            ArgumentNullException.ThrowIfNull(pair.Value);
            // Names that clean and fold to empty are dropped rather than mapping every blank cell.
            string name = key(CellParser.Clean(pair.Key, multiline: false));
            // Two source spellings that fold alike, such as differing only in case or spacing,
            // collapse to one key and the later pair overrides the earlier.
            if (name.Length > 0) folded[name] = pair.Value; // last wins: a re-mapped name is the final word
        }

        return folded;
    }

    /// <summary>True when nothing would be replaced — skips a sheet copy.</summary>
    public bool IsEmpty => units.Count == 0 && categories.Count == 0 && brands.Count == 0 && taxGroups.Count == 0 && attributeValues.Count == 0;

    /// <summary>A copy of the sheet with every mapped cell replaced before parsing
    /// — unchanged cells and unmapped names copy through verbatim.</summary>
    public static IReadOnlyList<IReadOnlyList<string>> Apply(IReadOnlyList<IReadOnlyList<string>> sheetRows, ImportNameMap map, ImportEditionView view)
    {
        ArgumentNullException.ThrowIfNull(sheetRows);
        ArgumentNullException.ThrowIfNull(map);
        // Only the columns a mapping can change are looked at: the rest of the sheet
        // is passed through untouched, so an empty map or a sheet with no matching
        // columns costs a header scan at most.
        if (map.IsEmpty || sheetRows.Count < 2) return sheetRows;

        // Only the header row is mapped to find column positions; data rows are read by those
        // indexes.
        ProductImportMap probe = ProductImportMapping.Map(sheetRows[0] ?? [], view);
        // A column is only located when its kind has mappings, so -1 both means "absent" and
        // "nothing to replace".
        int units = map.units.Count > 0 ? probe.IndexOf("unit") : -1;
        // The packaging unit column uses the same unit mapping as the main unit column.
        int packaging = map.units.Count > 0 ? probe.IndexOf("pack_unit") : -1;
        int categories = map.categories.Count > 0 ? probe.IndexOf("category") : -1;
        int brands = map.brands.Count > 0 ? probe.IndexOf("brand") : -1;
        int taxGroups = map.taxGroups.Count > 0 ? probe.IndexOf("tax_group") : -1;
        int variantKey = map.attributeValues.Count > 0 ? probe.IndexOf("variant_key") : -1;
        if (units < 0 && packaging < 0 && categories < 0 && brands < 0 && taxGroups < 0 && variantKey < 0) return sheetRows;

        List<IReadOnlyList<string>>? output = null;
        for (int at = 1; at < sheetRows.Count; at++)
        {
            IReadOnlyList<string> cells = sheetRows[at] ?? [];
            string[]? changed = null;
            Replace(cells, ref changed, units, map.units, Folding);
            Replace(cells, ref changed, packaging, map.units, Folding);
            Replace(cells, ref changed, categories, map.categories, CategoryFolding);
            Replace(cells, ref changed, brands, map.brands, Folding);
            Replace(cells, ref changed, taxGroups, map.taxGroups, Folding);
            // The variant KEY names the attribute values of the row, so a mapped
            // value is rewritten inside the key on the key's own grammar.
            if (variantKey >= 0 && variantKey < cells.Count)
            {
                string key = cells[variantKey];
                if (key?.Length > 0)
                {
                    string? rebuilt = RewriteVariantKey(CellParser.Clean(key, multiline: false), map.attributeValues);
                    if (rebuilt is not null)
                    {
                        // The row is copied lazily on first change, so unchanged rows keep the
                        // original list instance.
                        changed ??= [.. cells];
                        changed[variantKey] = rebuilt;
                    }
                }
            }

            // The outer list is also copied only on the first changed row; with no changes the
            // caller gets sheetRows itself.
            if (changed is not null) (output ??= [.. sheetRows])[at] = changed;
        }

        return output ?? sheetRows;
    }

    /// <summary>The shared folding for unit, brand and tax group names; both sides
    /// of a comparison fold the same way.</summary>
    private static string Folding(string cleaned) => ImportText.Fold(cleaned);

    /// <summary>The category's path folding (<see cref="CategoryPaths.KeyOf"/>).</summary>
    private static string CategoryFolding(string cleaned) => CategoryPaths.KeyOf(CategoryPaths.Split(cleaned));

    /// <summary>Rewrites one KEYED cell, changing only the pairs the operator
    /// replaced — every other pair is the sheet's own text.  Returns null when
    /// nothing changed.</summary>
    private static string? RewriteVariantKey(string cell, Dictionary<string, string> replacements)
    {
        string[] pairs = cell.Split(';');
        bool changedAny = false;
        for (int index = 0; index < pairs.Length; index++)
        {
            string pair = pairs[index];
            int split = pair.IndexOf('=', StringComparison.Ordinal);
            if (split < 0) continue;
            // Only the first '=' splits, so a value may itself contain '='; pairs without '=' are
            // left as written.
            string attribute = pair[..split], value = pair[(split + 1)..];
            if (!replacements.TryGetValue(ValueKey(attribute, value), out string? target)) continue;
            // Only the VALUE's outer whitespace is kept around the replacement.
            int left = 0;
            while (left < value.Length && char.IsWhiteSpace(value[left])) left++;
            int right = value.Length;
            while (right > left && char.IsWhiteSpace(value[right - 1])) right--;
            // Example: value " red " mapped to "Crimson" becomes " Crimson ", keeping the
            // surrounding spaces the sheet had.
            string rebuilt = value[..left] + target + value[right..];
            // A target equal to the existing value leaves the pair and the cell unchanged.
            if (string.Equals(rebuilt, value, StringComparison.Ordinal)) continue;
            // The attribute text is kept verbatim, including its own spacing and case.
            pairs[index] = new StringBuilder(pair.Length + target.Length)
                .Append(attribute).Append('=')
                .Append(rebuilt).ToString();
            changedAny = true;
        }

        // Splitting and rejoining on ';' preserves empty segments, so untouched parts round-trip
        // exactly.
        return changedAny ? string.Join(';', pairs) : null;
    }

    private static void Replace(IReadOnlyList<string> cells, ref string[]? changed, int at, Dictionary<string, string> replacements, Func<string, string> key)
    {
        if (at < 0 || at >= cells.Count || cells[at] is not { Length: > 0 } raw) return;
        string cell = CellParser.Clean(raw, multiline: false);
        // The lookup key is cleaned and folded, but the replacement is written as the operator's
        // target spelling.
        if (cell.Length == 0 || !replacements.TryGetValue(key(cell), out string? target)) return;
        // A cell already spelled as its target needs no copy.
        if (string.Equals(raw, target, StringComparison.Ordinal)) return;
        changed ??= [.. cells];
        changed[at] = target;
    }
}
