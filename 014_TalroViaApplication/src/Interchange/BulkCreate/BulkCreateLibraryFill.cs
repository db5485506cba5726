using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Interchange.Products;
using TalroVia.Domain.Catalog;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>
/// Library-import-only: copies the selected item's product row into the editor's first row, for
/// the shown columns.
/// </summary>
[EditionFeature(Feature.LibraryImport)]
public static class BulkCreateLibraryFill
{
    /// <summary>
    /// Flag columns take these words; an empty string leaves the flag cell blank.
    /// </summary>
    private const string Yes = "yes";
    private const string No = "no";

    /// <summary>Columns a library import never copies; they stay on-screen with nothing in them.</summary>
    private static readonly HashSet<string> Withheld = new(StringComparer.Ordinal)
    {
        "price", "cost", "profit",
        "price_tax_inclusive", "tax_group",
        "min_selling_price", "opening_qty",
        "reorder_minimum", "reorder_point",
        "reorder_quantity", "type",
    };

    /// <summary>Whether a column is left empty by a library import: the withheld columns and
    /// every price or stock pack column.</summary>
    public static bool IsWithheld(string columnId) =>
        Withheld.Contains(columnId)
        || BulkCreateColumns.Find(columnId) is { Part: BulkCreatePackPart.Price or BulkCreatePackPart.Stock };

    /// <summary>Column id to value text. Values are the product file's own text; the library
    /// item's fields fill what the file leaves blank.</summary>
    public static IReadOnlyDictionary<string, string> Build(
        LibraryItem item, LibraryItemRows? rows, IReadOnlySet<string> shown, ImportEditionView view)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(shown);

        // Without any rows there is no header to map, so every lookup falls back to the library
        // item's fields.
        var map = rows is { Rows.Count: > 0 }
            ? ProductImportMapping.Map(rows.Header, view)
            : null;
        var product = rows is { Rows.Count: > 0 } ? rows.Rows[0] : Array.Empty<string>();

        string Value(string importColumn)
        {
            // A null map gives index -1, so Value returns empty text.
            var index = map?.IndexOf(importColumn) ?? -1;
            return index >= 0 && index < product.Count ? (product[index] ?? string.Empty).Trim() : string.Empty;
        }

        string Either(string importColumn, string fromItem)
        {
            var value = Value(importColumn);
            return value.Length > 0 ? value : (fromItem ?? string.Empty).Trim();
        }

        var fill = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var column in BulkCreateColumns.All)
        {
            // The name and the serial pair are not copied here; the serial pair is filled below.
            if (!column.IsSent || Withheld.Contains(column.Id)
                || column.Id is "name" or "serial_capture" or "device_type"
                || !shown.Contains(column.Id))
            {
                continue;
            }

            var value = column.Id switch
            {
                "category" => Either(column.ImportColumn, item.Category),
                "brand" => Either(column.ImportColumn, item.Brand),
                "unit" => Either(column.ImportColumn, item.UnitCode),
                "sku" => Either(column.ImportColumn, item.Sku),
                "barcode" => Either(column.ImportColumn, item.Barcode),
                "generic_name" => Either(column.ImportColumn, item.GenericName),
                "salt_composition" => Either(column.ImportColumn, item.SaltComposition),
                "strength" => Either(column.ImportColumn, item.Strength),
                "dosage_form" => Either(column.ImportColumn, item.DosageForm),
                "storage_conditions" => Either(column.ImportColumn, item.StorageConditions),
                "medicine" => Value(column.ImportColumn) is { Length: > 0 } file
                    ? file
                    : (Either("generic_name", item.GenericName).Length > 0
                       || Either("salt_composition", item.SaltComposition).Length > 0
                       || Either("strength", item.Strength).Length > 0
                       || Either("dosage_form", item.DosageForm).Length > 0
                       || Either("storage_conditions", item.StorageConditions).Length > 0 ? Yes : No),
                "mrp" => Either(column.ImportColumn,
                    item.MrpHint is > 0 ? item.MrpHint.Value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) : string.Empty),
                "batch_tracked" => item.BatchTracked ? Yes : string.Empty,
                "expiry_tracked" => item.ExpiryTracked ? Yes : string.Empty,
                _ => Value(column.ImportColumn),
            };

            // Empty values are left out, so the screen shows a blank cell instead of a stored
            // empty string.
            if (value.Length > 0)
            {
                fill[column.Id] = value;
            }
        }

        // Serial tracking comes from the library item, the device type from the file's row.
        if (view.Serials && shown.Contains("serial_capture")
            && shown.Contains("device_type"))
        {
            fill["serial_capture"] = item.SerialTracked ? Yes : No;
            // The device type is kept only for serial-tracked items; an unknown word gives an
            // empty value.
            fill["device_type"] = item.SerialTracked
                ? BulkCreateDeviceTypes.WordFor(Value("device_type")) ?? string.Empty
                : string.Empty;
        }

        // Packs come only from a mapped file that has rows.
        if (map is not null && rows is not null)
        {
            FillPacks(fill, rows, map, shown);
        }

        return fill;
    }

    /// <summary>
    /// The packs the picked row's file named, in shown columns. A strip size is written as its
    /// factor; a box size as its factor, or as a count of strips when the strip column is shown;
    /// a carton size as a count of boxes when no strip size was written. A pack barcode is
    /// written only beside a size that was written.
    /// </summary>
    private static void FillPacks(
        Dictionary<string, string> fill, LibraryItemRows rows, ProductImportMap map, IReadOnlySet<string> shown)
    {
        var unitIndex = map.IndexOf("pack_unit");
        var factorIndex = map.IndexOf("pack_factor");
        var barcodeIndex = map.IndexOf("pack_barcode");

        // Without both a unit column and a factor column, no pack can be read.
        if (unitIndex < 0 || factorIndex < 0)
        {
            return;
        }

        // The file's valid packs by unit word; the first valid row for each word counts.
        var enabled = new Dictionary<string, (long Factor, string Barcode)>(StringComparer.OrdinalIgnoreCase);
        // Row 0 is the product itself; pack rows follow it.
        foreach (var row in rows.Rows.Skip(1))
        {
            var unit = Read(row, unitIndex).ToLowerInvariant();
            // Only strip, box and carton are read; a second row for the same unit, a signed or
            // non-numeric factor, or a factor PackLevel rejects is skipped.
            if (unit is "strip" or "box" or "carton"
                && !enabled.ContainsKey(unit)
                && long.TryParse(Read(row, factorIndex), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var factor)
                && PackLevel.IsValidFactor(factor))
            {
                enabled[unit] = (factor, barcodeIndex >= 0 ? Read(row, barcodeIndex) : string.Empty);
            }
        }

        var strip = shown.Contains("strip_size");
        var box = shown.Contains("box_size");
        var carton = shown.Contains("carton_size");

        var stripCount = false;
        (long Factor, string Barcode) stripPack = default;
        // stripPack stays default when the strip column is hidden or no strip pack exists;
        // stripCount guards its later use.
        if (strip && enabled.TryGetValue("strip", out stripPack))
        {
            fill["strip_size"] = stripPack.Factor.ToString(System.Globalization.CultureInfo.InvariantCulture);
            PutBarcode("strip_barcode", stripPack.Barcode);
            stripCount = true;
        }

        var boxCount = 0L;
        if (box && enabled.TryGetValue("box", out var boxPack))
        {
            // With no strip column the box size is its raw factor, e.g. a box of 100 units shows
            // 100.
            if (!strip)
            {
                fill["box_size"] = boxPack.Factor.ToString(System.Globalization.CultureInfo.InvariantCulture);
                PutBarcode("box_barcode", boxPack.Barcode);
                boxCount = boxPack.Factor;
            }
            else if (stripCount && TryCount(boxPack.Factor, stripPack.Factor, out var count))
            {
                fill["box_size"] = count.ToString(System.Globalization.CultureInfo.InvariantCulture);
                PutBarcode("box_barcode", boxPack.Barcode);
                // boxCount keeps the factor in base units, so the carton count divides by units
                // and not strips.
                boxCount = boxPack.Factor;
            }
        }

        // The carton is written only when no strip size was written and the box was; a carton of
        // 1200 with boxes of 100 shows 12.
        if (!stripCount && boxCount > 0 && carton && enabled.TryGetValue("carton", out var cartonPack)
            && TryCount(cartonPack.Factor, boxCount, out var cartonCount))
        {
            fill["carton_size"] = cartonCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
            PutBarcode("carton_barcode", cartonPack.Barcode);
        }

        void PutBarcode(string columnId, string barcode)
        {
            if (barcode.Length > 0 && shown.Contains(columnId))
            {
                fill[columnId] = barcode;
            }
        }
    }

    /// <summary>
    /// How many smaller packs fit in the larger one, when the larger factor divides evenly and the
    /// pack ladder composes the count and the smaller factor back to exactly the larger one.
    /// </summary>
    private static bool TryCount(long larger, long smaller, out long count)
    {
        count = 0;
        // A zero or negative smaller factor, or an uneven division, gives no count, so there is
        // never a divide by zero.
        if (smaller <= 0 || larger % smaller != 0)
        {
            return false;
        }

        count = larger / smaller;
        // The count is accepted only if the ladder rebuilds exactly the larger factor from it.
        return count >= 1 && PackLadder.TryComposeFactor(count, smaller, out var composed) && composed == larger;
    }

    private static string Read(IReadOnlyList<string> row, int index) =>
        index < 0 || index >= row.Count ? string.Empty : (row[index] ?? string.Empty).Trim();
}
