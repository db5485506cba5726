/*
 * Holds a fixed, ordered table of 59 product-sheet columns, built once when the class is first
 * used, and the lookups that resolve names and header text against it. Build lists each column
 * through Column, which derives the column's edition feature from its gate via FeatureOf, then
 * stamps each column with its list position as its ordinal. The static initializers take that
 * array and build a case-insensitive name dictionary and a name array from it. Find, FindByHeader
 * and For all read these same shared tables and only read them. Header text that is not a
 * canonical name falls back to a small alias set, and every alias maps to the picture column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// Every column a product sheet may use, in template order, with the lookups the binder and the template share.
/// An ordered list rather than a dictionary, because a column's position is its ordinal; the photo column also
/// answers to a handful of aliases (<c>image</c>, <c>photo_path</c> …), resolved here.
/// </summary>
[EditionFeature(Feature.ProductImportExport)]
public static class ProductImportColumns
{
    /// <summary>Every column, in template order.</summary>
    public static IReadOnlyList<ProductImportColumn> All => AllColumns;

    /// <summary>The names the binder's header match works from.</summary>
    public static IReadOnlyList<string> Names => AllNames;

    /// <summary>
    /// The columns available in a given edition view, in template order — chosen by each column's own
    /// <see cref="ProductImportColumn.IsAvailableIn"/>.
    /// </summary>
    public static IReadOnlyList<ProductImportColumn> For(ImportEditionView view)
    {
        // Every call builds a new list, so each caller gets its own result and nothing is cached
        // per view.
        var kept = new List<ProductImportColumn>();
        // Where keeps the order of AllColumns, so the result stays in template order with gaps
        // where columns are left out. Kept columns are not renumbered: if kitchen_name (ordinal
        // 24) is dropped, reorder_minimum still has ordinal 25, because Ordinal was fixed in
        // Build.
        kept.AddRange(AllColumns.Where(column => column.IsAvailableIn(view)));
        // AsReadOnly wraps the list, so the caller cannot add or remove columns through the
        // returned interface. The result is an empty list when no column is available in the view.
        return kept.AsReadOnly();
    }

    /// <summary>
    /// The column a canonical name names — aliases go through <see cref="FindByHeader"/>.
    /// Case-insensitive and culture-invariant. Null when the name is nobody's.
    /// </summary>
    public static ProductImportColumn Find(string name)
    {
        // A null name throws ArgumentNullException here, before it reaches the dictionary, whose
        // TryGetValue would also throw on a null key.
        ArgumentNullException.ThrowIfNull(name);
        // ByName compares with OrdinalIgnoreCase, so "PRICE" and "Price" both return the price
        // column. Anything that is not a canonical name returns null, aliases such as "image"
        // included.
        return ByName.TryGetValue(name, out var column) ? column : null;
    }

    /// <summary>
    /// Only the AllColumns initializer calls this, once. The order of the list below is the
    /// template order, and it becomes each column's Ordinal.
    /// </summary>
    private static ProductImportColumn[] Build()
    {
        // The capacity of 59 matches the number of entries below, and adding a column past it only
        // makes the list grow. Each entry keeps an empty token, gate None, required false and
        // fixable true unless those are named. Only name and price are marked required and not
        // fixable.
        var created = new List<ProductImportColumn>(59)
        {
            Column("name", ProductImportColumnKind.Text, ProductImportColumnGroup.Core, required: true, fixable: false),
            Column("receipt_name", ProductImportColumnKind.Text, ProductImportColumnGroup.Core),
            Column("description", ProductImportColumnKind.Text, ProductImportColumnGroup.Core),
            Column("unit", ProductImportColumnKind.Unit, ProductImportColumnGroup.Core, token: "piece"),
            Column("price", ProductImportColumnKind.Money, ProductImportColumnGroup.Core, required: true, fixable: false),
            Column("price_tax_inclusive", ProductImportColumnKind.YesNo, ProductImportColumnGroup.Counter, token: "no"),
            Column("cost", ProductImportColumnKind.Money, ProductImportColumnGroup.Counter),
            Column("min_selling_price", ProductImportColumnKind.Money, ProductImportColumnGroup.Counter),
            Column("markup_percent", ProductImportColumnKind.Percent, ProductImportColumnGroup.Counter),
            Column("opening_qty", ProductImportColumnKind.Quantity, ProductImportColumnGroup.Stock),
            Column("sku", ProductImportColumnKind.Sku, ProductImportColumnGroup.Core),
            Column("barcode", ProductImportColumnKind.Barcode, ProductImportColumnGroup.Core),
            Column("barcodes_extra", ProductImportColumnKind.PipeList, ProductImportColumnGroup.Core),
            Column("type", ProductImportColumnKind.Enum, ProductImportColumnGroup.Core, token: "stocked"),
            Column("category", ProductImportColumnKind.Category, ProductImportColumnGroup.Classification),
            Column("brand", ProductImportColumnKind.Brand, ProductImportColumnGroup.Classification),
            Column("tax_group", ProductImportColumnKind.TaxGroup, ProductImportColumnGroup.Classification),
            Column("tags", ProductImportColumnKind.PipeList, ProductImportColumnGroup.Classification),
            Column("is_weighed", ProductImportColumnKind.YesNo, ProductImportColumnGroup.Counter, token: "no"),
            Column("is_loose_sale_allowed", ProductImportColumnKind.YesNo, ProductImportColumnGroup.Counter, token: "no"),
            Column("price_change_allowed", ProductImportColumnKind.YesNo, ProductImportColumnGroup.Counter),
            Column("discount_prohibited", ProductImportColumnKind.YesNo, ProductImportColumnGroup.Counter, token: "no"),
            Column("is_favourite", ProductImportColumnKind.YesNo, ProductImportColumnGroup.Counter, token: "no"),
            Column("tile_colour", ProductImportColumnKind.Colour, ProductImportColumnGroup.Counter),
            Column("kitchen_name", ProductImportColumnKind.Text, ProductImportColumnGroup.Counter,
                gate: ImportColumnGate.Kitchen),
            Column("reorder_minimum", ProductImportColumnKind.Quantity, ProductImportColumnGroup.Stock),
            Column("reorder_point", ProductImportColumnKind.Quantity, ProductImportColumnGroup.Stock),
            Column("reorder_quantity", ProductImportColumnKind.Quantity, ProductImportColumnGroup.Stock),
            Column("returnable_to_supplier", ProductImportColumnKind.YesNo, ProductImportColumnGroup.Stock, token: "no"),
            Column("batch_tracked", ProductImportColumnKind.YesNo, ProductImportColumnGroup.Batches,
                token: "no", gate: ImportColumnGate.Batches),
            Column("expiry_tracked", ProductImportColumnKind.YesNo, ProductImportColumnGroup.Batches,
                token: "no", gate: ImportColumnGate.Batches),
            Column("expiry_return_days", ProductImportColumnKind.WholeNumber, ProductImportColumnGroup.Batches,
                gate: ImportColumnGate.Batches),
            Column("expiry_discount_days", ProductImportColumnKind.WholeNumber, ProductImportColumnGroup.Batches,
                gate: ImportColumnGate.Batches),
            Column("on_expiry", ProductImportColumnKind.Enum, ProductImportColumnGroup.Batches,
                token: "block", gate: ImportColumnGate.Batches),
            Column("serial_capture", ProductImportColumnKind.Enum, ProductImportColumnGroup.Serials,
                token: "off", gate: ImportColumnGate.Serials),
            Column("warranty_months", ProductImportColumnKind.WholeNumber, ProductImportColumnGroup.Serials),
            Column("warranty_terms", ProductImportColumnKind.Text, ProductImportColumnGroup.Serials),
            Column("generic_name", ProductImportColumnKind.Text, ProductImportColumnGroup.Pharmacy),
            Column("salt_composition", ProductImportColumnKind.Text, ProductImportColumnGroup.Pharmacy),
            Column("strength", ProductImportColumnKind.Text, ProductImportColumnGroup.Pharmacy),
            Column("dosage_form", ProductImportColumnKind.Text, ProductImportColumnGroup.Pharmacy),
            Column("shelf_location", ProductImportColumnKind.Text, ProductImportColumnGroup.Stock),
            Column("product_code", ProductImportColumnKind.Text, ProductImportColumnGroup.Core),
            Column("pack_unit", ProductImportColumnKind.Unit, ProductImportColumnGroup.Packs,
                token: "(pack skipped)", gate: ImportColumnGate.Packs),
            Column("pack_factor", ProductImportColumnKind.WholeNumber, ProductImportColumnGroup.Packs,
                token: "(pack skipped)", gate: ImportColumnGate.Packs),
            Column("pack_sell_price", ProductImportColumnKind.Money, ProductImportColumnGroup.Packs,
                token: "(pack skipped)", gate: ImportColumnGate.Packs),
            Column("pack_cost", ProductImportColumnKind.Money, ProductImportColumnGroup.Packs,
                gate: ImportColumnGate.Packs),
            Column("pack_is_sold", ProductImportColumnKind.YesNo, ProductImportColumnGroup.Packs,
                token: "yes", gate: ImportColumnGate.Packs),
            Column("pack_is_bought", ProductImportColumnKind.YesNo, ProductImportColumnGroup.Packs,
                token: "yes", gate: ImportColumnGate.Packs),
            Column("pack_default_sell", ProductImportColumnKind.YesNo, ProductImportColumnGroup.Packs,
                token: "no", gate: ImportColumnGate.Packs),
            Column("pack_default_buy", ProductImportColumnKind.YesNo, ProductImportColumnGroup.Packs,
                token: "no", gate: ImportColumnGate.Packs),
            Column("pack_barcode", ProductImportColumnKind.Barcode, ProductImportColumnGroup.Packs,
                gate: ImportColumnGate.Packs),
            Column("parent_sku", ProductImportColumnKind.Sku, ProductImportColumnGroup.Variants,
                token: "(plain product)", gate: ImportColumnGate.Variants),
            Column("variant_key", ProductImportColumnKind.Text, ProductImportColumnGroup.Variants,
                token: "(plain product)", gate: ImportColumnGate.Variants),
            Column("device_type", ProductImportColumnKind.Enum, ProductImportColumnGroup.Serials,
                gate: ImportColumnGate.Serials),
            Column("storage_conditions", ProductImportColumnKind.Text, ProductImportColumnGroup.Pharmacy),
            Column("mrp", ProductImportColumnKind.Money, ProductImportColumnGroup.Counter),
            // Columns are appended: a column added in the middle would renumber every column after it.
            Column("picture", ProductImportColumnKind.Text, ProductImportColumnGroup.Core),
            Column("medicine", ProductImportColumnKind.YesNo, ProductImportColumnGroup.Pharmacy),
        };
        // Column creates every entry with ordinal 0, so this pass replaces that value with the
        // entry's index in the list.
        var built = new ProductImportColumn[created.Count];
        for (var i = 0; i < created.Count; i++)
        {
            // The with expression copies each record and changes only Ordinal. name gets 0,
            // receipt_name gets 1, and medicine, the last entry, gets 58.
            built[i] = created[i] with { Ordinal = i };
        }
        // The returned array is stored once in AllColumns and shared by every lookup and by All.
        return built;
    }

    /// <summary>
    /// Resolves a header cell's text to a column — the canonical name first, then the well-known aliases
    /// a spreadsheet's author tends to reach for (<c>image</c>, <c>image_path</c> for the photo, say).
    /// An alias resolves to the same column the canonical name does; it is never a second identity.
    /// </summary>
    public static ProductImportColumn FindByHeader(string normalisedHeader)
    {
        // Null throws here. The lookups below do no trimming and compare only without regard to
        // case, so the caller must pass header text that is already normalised.
        ArgumentNullException.ThrowIfNull(normalisedHeader);
        // The canonical name is tried first, so a header that is both a name and an alias resolves
        // as the name. "Picture" is found here directly.
        var direct = Find(normalisedHeader);
        if (direct is not null)
        {
            return direct;
        }
        // Only the picture column has aliases. "photo_path" misses ByName, matches PictureAliases,
        // and returns the same instance that Find("picture") gives for a canonical header.
        // Anything else returns null.
        return PictureAliases.Contains(normalisedHeader) ? Find("picture") : null;
    }

    /// <summary>
    /// Builds one column with ordinal 0, which Build then overwrites. The feature is not a
    /// parameter; it is derived from the gate, so a column's gate and its feature cannot disagree.
    /// </summary>
    private static ProductImportColumn Column(
        string name,
        ProductImportColumnKind kind,
        ProductImportColumnGroup group,
        string token = "",
        ImportColumnGate gate = ImportColumnGate.None,
        bool required = false,
        bool fixable = true) =>
        new(name, 0, kind, required, gate, FeatureOf(gate), group, token, fixable);

    /// <summary>
    /// Maps a gate to the edition feature that guards it. Batches, Serials, Variants and Kitchen
    /// each get a feature; None and every other gate, Packs included, give null.
    /// </summary>
    private static Feature? FeatureOf(ImportColumnGate gate) => gate switch
    {
        ImportColumnGate.Batches => Feature.BatchTracking,
        ImportColumnGate.Serials => Feature.SerialTracking,
        ImportColumnGate.Variants => Feature.ProductVariants,
        ImportColumnGate.Kitchen => Feature.KitchenManagement,
        _ => null,
    };

    // Read-only, built once — every caller resolves names against the same table.
    private static readonly ProductImportColumn[] AllColumns = Build();
    /// <summary>
    /// Static initializers run in declaration order, so AllColumns must stay above these fields, or
    /// ToDictionary would receive null. ToDictionary throws on a duplicate key, and under
    /// OrdinalIgnoreCase two names that differ only in case are duplicates. Such a column would
    /// make the first use of the class fail with a TypeInitializationException.
    /// </summary>
    private static readonly Dictionary<string, ProductImportColumn> ByName = AllColumns.ToDictionary(
        column => column.Name, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names are kept in the same order as AllColumns, so Names[i] is the name of the column whose
    /// Ordinal is i.
    /// </summary>
    private static readonly string[] AllNames = AllColumns.Select(column => column.Name).ToArray();
    /// <summary>
    /// These compare with OrdinalIgnoreCase like ByName, so "IMAGE" resolves the same way as
    /// "image". FindByHeader maps every entry here to the picture column.
    /// </summary>
    private static readonly HashSet<string> PictureAliases = new(StringComparer.OrdinalIgnoreCase)
        { "image", "photo", "image_path", "photo_path", "picture_path", "image_file", "photo_file", "picture_file" };
}
