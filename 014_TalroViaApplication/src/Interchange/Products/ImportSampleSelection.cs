using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// A sample, reduced to what an edition can offer.
///
/// <c>LeftOutForUnits</c> is counted, not carried: it is the number of product rows left out
/// because the shop lacks their units or their quantities do not fit them.
/// </summary>
[EditionFeature(Feature.Catalog)]
internal sealed record SampleSheet(
    IReadOnlyList<IReadOnlyDictionary<string, string>> Rows,
    int LeftOutForUnits);

[EditionFeature(Feature.Catalog)]
internal static class ImportSampleSelection
{
    /// <summary>
    /// The quantity columns whose values must fit the decimal places of the row's unit.
    /// </summary>
    private static readonly string[] QuantityColumns =
    [
        "opening_qty",
        "reorder_minimum",
        "reorder_point",
        "reorder_quantity",
    ];

    internal static SampleSheet Select(string sector, ImportEditionView view, ImportSnapshot snapshot)
    {
        HashSet<string> conceptual = new(
            ProductImportColumns.For(view).Select(column => column.Name), StringComparer.Ordinal);

        // The pack columns this edition offers.
        string[] skipped = ProductImportColumns.For(view)
            .Where(column => column.Group == ProductImportColumnGroup.Packs)
            .Select(column => column.Name)
            .ToArray();

        List<Dictionary<string, string>> projected = new();
        foreach (IReadOnlyDictionary<string, string> row in ImportSamples.Load(sector))
        {
            Dictionary<string, string> keep = new(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> cell in row)
            {
                (string column, string text) = cell;
                // Columns the edition lacks and empty cells are dropped here. From now on a
                // present key always has non-empty text, and MeansSomething and the unit checks
                // rely on that.
                if (!conceptual.Contains(column) || text.Length == 0)
                {
                    continue;
                }

                // Unit columns are rewritten to the shop's abbreviation when it has the unit and
                // the abbreviation is non-empty. Otherwise the sample's text stays, and
                // HasItsUnits then judges that text.
                keep[column] = column is "unit" or "pack_unit"
                    ? snapshot.FindUnit(text) is { Abbreviation: { Length: > 0 } abbreviation }
                        ? abbreviation
                        : text
                    : text;
            }

            // Rows that mean nothing to this edition are dropped before counting, so they never
            // add to LeftOutForUnits.
            if (MeansSomething(keep, view, skipped))
            {
                projected.Add(keep);
            }
        }

        // Computed in one pass, before anything is removed — a unit judged mid-way through a
        // group that links on it would split the group in half.
        bool[] keepRow = new bool[projected.Count];
        for (int index = 0; index < projected.Count; index++)
        {
            keepRow[index] = HasItsUnits(projected[index], snapshot);
        }

        DropDependents(projected, keepRow);

        // Continuation rows that are left out are not counted; their product already is.
        List<IReadOnlyDictionary<string, string>> carried = new(projected.Count);
        int leftOut = 0;
        for (int index = 0; index < projected.Count; index++)
        {
            if (keepRow[index])
            {
                carried.Add(projected[index]);
            }
            else if (!IsContinuation(projected[index]))
            {
                leftOut++;
            }
        }

        return new SampleSheet(carried, leftOut);
    }

    /// <summary>
    /// A row is kept when it names a product, a variant of one where the edition has variants,
    /// or a pack where the edition has packs.
    /// </summary>
    private static bool MeansSomething(
        Dictionary<string, string> row,
        ImportEditionView view,
        string[] packColumns)
    {
        if (row.ContainsKey("name"))
        {
            return true;
        }

        // A child row names its product by parent sku and carries its variant key.
        if (view.Variants && row.ContainsKey("parent_sku") && row.ContainsKey("variant_key"))
        {
            return true;
        }

        return view.Packs && packColumns.Any(row.ContainsKey);
    }

    /// <summary>
    /// A row that names neither a product nor a parent: a further line of the product above it.
    /// </summary>
    private static bool IsContinuation(Dictionary<string, string> row)
    {
        return !row.ContainsKey("name") && !row.ContainsKey("parent_sku");
    }

    /// <summary>
    /// Whether the row's units exist in the shop and its quantities fit them. Judged on the
    /// abbreviation <see cref="Select"/> rewrote the unit columns to, not on the sample's text.
    /// </summary>
    private static bool HasItsUnits(Dictionary<string, string> row, ImportSnapshot snapshot)
    {
        // The pack unit is checked before the continuation test, so even a continuation line is
        // left out when its pack unit is missing.
        if (row.TryGetValue("pack_unit", out string? pack)
            && snapshot.FindUnit(pack) is null)
        {
            return false;
        }

        if (IsContinuation(row))
        {
            return true;
        }

        // A unit the shop does not have leaves the row out.
        string unitCode = row.GetValueOrDefault("unit") ?? "piece";
        if (snapshot.FindUnit(unitCode) is not ImportUnit unit)
        {
            return false;
        }

        // So does a quantity finer than the unit allows.
        foreach (string column in QuantityColumns)
        {
            // Text that does not parse, such as a negative sign or a thousands separator, passes
            // this check. For example, with a unit of 0 decimal places, "2.5" rounds to 2 and the
            // row is left out.
            if (row.TryGetValue(column, out string? text)
                && decimal.TryParse(text, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out decimal quantity)
                && decimal.Round(quantity, unit.DecimalPlaces) != quantity)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Removes, to a fixed point, every row that joins to a product the selection removed —
    /// either by naming it as its parent sku or by continuing it under its sku.
    /// </summary>
    private static void DropDependents(List<Dictionary<string, string>> rows, bool[] keep)
    {
        // Each pass only turns entries from true to false, so the loop stops after at most one
        // pass per row plus one. Several passes let a removal spread down a chain of rows that
        // link on sku.
        bool changed = true;
        while (changed)
        {
            changed = false;

            // The skus of the products left out.
            HashSet<string> keepers = new(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < rows.Count; index++)
            {
                // Only rows that carry a name count as products here. The skus are matched without
                // regard to case.
                if (!keep[index]
                    && rows[index].TryGetValue("name", out _)
                    && rows[index].TryGetValue("sku", out string? sku))
                {
                    keepers.Add(sku);
                }
            }

            for (int index = 0; index < rows.Count; index++)
            {
                if (!keep[index])
                {
                    continue;
                }

                Dictionary<string, string> row = rows[index];
                // A variant goes with its parent. A continuation line goes with the product whose
                // sku it repeats.
                bool gone = (row.TryGetValue("parent_sku", out string? parent) && keepers.Contains(parent))
                    || (IsContinuation(row) && row.TryGetValue("sku", out string? own) && keepers.Contains(own));
                if (!gone)
                {
                    continue;
                }

                keep[index] = false;
                changed = true;
            }
        }
    }
}
