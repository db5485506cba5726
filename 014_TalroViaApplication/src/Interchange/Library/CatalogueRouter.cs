using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// The catalogue's decision, made once over the whole file: which lines go through the page path, and
/// which are settled here as products of their own, families included, where the file is still whole.
/// </summary>
/// <remarks>
/// A line whose parent is <i>in the file</i> is settled now, before a page is drawn.
/// </remarks>
[EditionFeature(Feature.ImportData)]
public static class CatalogueRouter
{
    /// <summary>Sorts the file's purchasable lines into what is saved, what is one product, and what goes through the page path.</summary>
    /// <param name="sheetRows">The first sheet of the chosen file.</param>
    /// <param name="view">The columns the file was read under.</param>
    /// <param name="excludedLines">Per-line skips already decided.</param>
    public static CatalogueRouting Route(
        IReadOnlyList<IReadOnlyList<string>> sheetRows, ImportEditionView view, IReadOnlySet<int> excludedLines)
    {
        ArgumentNullException.ThrowIfNull(sheetRows);

        // An empty file has no header row, so nothing is routed.
        if (sheetRows.Count == 0) return CatalogueRouting.None;

        // Row 0 is the header; a null header row is read as no columns, which leaves the map
        // unusable.
        var map = ProductImportMapping.Map(sheetRows[0] ?? Array.Empty<string>(), view);
        if (!map.IsUsable) return CatalogueRouting.None;

        var choice = new ImportLineChoice(excludedLines);
        var units = new List<Unit>();
        Unit? current = null;

        for (var index = 1; index < sheetRows.Count; index++)
        {
            var cells = sheetRows[index] ?? Array.Empty<string>();
            if (ImportBlank.IsBlank(cells)) continue;

            // Numbers are one-based and count the header, so the sheet row at index 1 is line 2.
            var number = index + 1;
            var row = CellParser.Parse(map, cells, number, view).Row;
            if (choice.Skips(row)) continue;

            // A continuation joins the unit above it. Continuations before any unit have nothing
            // to join and are dropped.
            if (row.IsContinuation)
            {
                current?.Lines.Add(row.Line);
                current?.Rows.Add(cells);
                current?.Continuations.Add(row);
            }
            else
            {
                current = new Unit(row, cells);
                units.Add(current);
            }
        }

        return Decide(units);
    }

    /// <summary>Works out, from the units of the whole file alone, what each unit is and where it goes.</summary>
    private static CatalogueRouting Decide(List<Unit> units)
    {
        // Every unit by its own code, so a child finds the family it was written against no matter how far
        // above it the family is.
        var bySku = new Dictionary<string, Unit>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first unit for a repeated code, so later duplicates never become a
        // family head.
        foreach (var unit in units) if (unit.Row.Sku.Length > 0) bySku.TryAdd(unit.Row.Sku, unit);

        var familyOf = new Dictionary<Unit, Unit>();
        foreach (var unit in units)
            if (unit.Row.ParentSku.Length > 0 && bySku.TryGetValue(unit.Row.ParentSku, out var parent) && parent != unit)
            {
                familyOf[unit] = parent;
                parent.IsFamily = true;
            }

        // A family in which any line opens with stock stays on the page path as a whole.
        var withOwnOpening = new HashSet<Unit>();
        foreach (var unit in units)
            if (unit.Row.OpeningQuantity is > 0) withOwnOpening.Add(unit.Head(familyOf));

        var excluded = new HashSet<int>();
        var drafts = new List<LibraryDraft>();
        var siblingOf = new Dictionary<Unit, string>();
        var usedKeys = new HashSet<string>(StringComparer.Ordinal);
        var newLines = 0;
        var newWithOpening = 0;

        foreach (var unit in units)
        {
            // A child whose family is not in the file, or a family that opens with stock, goes through the pages.
            if ((unit.Row.ParentSku.Length > 0 && !familyOf.ContainsKey(unit)) || withOwnOpening.Contains(unit.Head(familyOf)))
            {
                newLines++;
                if (unit.Row.OpeningQuantity is > 0) newWithOpening++;
                continue;
            }

            // Every line a settled unit covers, continuations included, is kept out of the page
            // path.
            foreach (var line in unit.Lines) excluded.Add(line);
            // Keys are handed out in file order, so a repeated key becomes "s:ABC", then
            // "s:ABC#2", then "s:ABC#3".
            siblingOf[unit] = UniqueKey(KeyOf(unit.Row), usedKeys);
        }

        // This second pass runs after every key is assigned, so a child can find its parent's key
        // wherever the parent sits in the file.
        foreach (var unit in units)
            if (siblingOf.TryGetValue(unit, out var key))
            {
                // A parent that went to the page path has no key here, so its child is saved with
                // an empty parent key.
                var parentKey = familyOf.TryGetValue(unit, out var parent) && siblingOf.TryGetValue(parent, out var parentKeyValue)
                    ? parentKeyValue : string.Empty;

                drafts.Add(DraftOf(unit, key, parentKey));
            }

        return new CatalogueRouting(excluded, drafts, newLines, newWithOpening);
    }

    /// <summary>The code a line is known by within the file: its own code first, then its barcode, then its name.</summary>
    public static string KeyOf(ProductImportRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // The code is trimmed and upper-cased, so " abc " and "ABC" give the same key "s:ABC". The
        // barcode keeps its case.
        return row.Sku.Length > 0 ? "s:" + row.Sku.Trim().ToUpperInvariant()
            : row.Barcode.Length > 0 ? "b:" + row.Barcode.Trim()
            : "n:" + ImportText.Fold(row.Name);
    }

    private static string UniqueKey(string key, HashSet<string> used)
    {
        var candidate = key;
        var ordinal = 2;
        while (!used.Add(candidate)) candidate = key + "#" + ordinal++.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return candidate;
    }

    /// <summary>Folds a unit's lines into one product: its cells, and the pack units the rest came in.</summary>
    private static LibraryDraft DraftOf(Unit unit, string key, string parentKey)
    {
        var row = unit.Row;

        var packs = unit.Continuations.Select(each => each.PackUnit).Where(each => each.Length > 0);
        // The opening line's pack unit comes first, followed by the pack units of its
        // continuations in file order.
        if (row.PackUnit.Length > 0) packs = packs.Prepend(row.PackUnit);

        return new LibraryDraft(
            key, parentKey, unit.IsFamily, row.Line, row.Name, row.Category, row.Brand, row.GenericName, row.SaltComposition,
            row.Strength, row.DosageForm, row.StorageConditions, row.UnitCode, row.Sku, row.Barcode, string.Join('|', row.Tags),
            row.Picture, string.Join(' ', packs), row.Price,
            row.Mrp, row.BatchTracked is true, row.ExpiryTracked is true, row.SerialCapture is not (null or TalroVia.Domain.Catalog.SerialCaptureMode.Off), unit.Rows);
    }

    /// <summary>One product as the file has it: the line where it begins, every line that names it again, and every cell that came off those lines.</summary>
    private sealed class Unit
    {
        internal Unit(ProductImportRow row, IReadOnlyList<string> cells) { Row = row; Lines = [row.Line]; Rows = [cells]; }
        internal ProductImportRow Row { get; }
        internal List<int> Lines { get; }
        internal List<ProductImportRow> Continuations { get; } = new();
        internal List<IReadOnlyList<string>> Rows { get; }
        internal bool IsFamily { get; set; }

        /// <summary>
        /// Parents are followed up to the top of the family, so a grandchild's head is the family head.
        /// </summary>
        internal Unit Head(Dictionary<Unit, Unit> familyOf)
        {
            var head = this;
            var seen = new HashSet<Unit> { this };
            while (familyOf.TryGetValue(head, out var parent) && seen.Add(parent)) head = parent;
            return head;
        }
    }
}
