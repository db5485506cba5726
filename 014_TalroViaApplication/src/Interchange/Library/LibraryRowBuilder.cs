namespace TalroVia.Application.Interchange.Library;

using System.Globalization;
using TalroVia.Core.Editions;
using TalroVia.Application.Interchange.Products;

/// <summary>
/// Lays parsed library products onto the template's header row and saves the sheet into a <see cref="BuiltSheet"/>,
/// returning the line-to-item map the stage needs later. Cells are read and written by header name: a source sheet's columns
/// arrive in whatever order its brochure chose, so the positional reader <see cref="ProductRowReader"/> and the text-format
/// <see cref="ProductImportParser.BuildXlsx(IReadOnlyList{IReadOnlyList{string}})"/> — which fix the order — do not fit here.
/// </summary>
/// <remarks>
/// The sheet uses the same conventions as every other import: the package factor lives on its own package row, so a product priced
/// for both tablet and strip writes two product lines for <c>Product 1 mg</c> and one for <c>Product 1 mg/Strip</c>. The Strip row's
/// selling price carries the <b>sheet's own number</b>, not a derived one, because the sheet keyed it from the brochure and can
/// differ from the unit price × the factor by a rupee or two. One quantity belongs to the item rather than to either pack — the
/// opening stock — so it is written once, on the unit (per-unit) row, and the package rows leave it blank.
/// </remarks>
[EditionFeature(Feature.ImportExport)]
static class LibraryRowBuilder
{
    /// <summary>The decimal places a price, cost or quantity keeps.</summary>
    const int Places = 4;

    /// <summary>
    /// Writes each product as a unit product line (the unit, selling, minimum and opening figures), followed by a package line per other
    /// size stocked, and returns the document — its cached values and its line-to-item map, one row for one sheet row of one product
    /// in the order the products arrive.
    /// </summary>
    internal static (BuiltSheet? Document, Guid? Blocked) Build(
        IReadOnlyList<string> header,
        IReadOnlyList<(LibraryItemRows cells, TypedItem item)> items,
        ImportEditionView view)
    {
        var columns = new Columns([.. header]);

        // Parse each item into its own product lines before any line is written: whether a package factor is usable is decided by the
        // product as a whole — an unsized package beside a sized one is an item loading without its price — so a blocked item has to
        // be found before any item is written, or the stage would already have saved an item the import then turns away.
        var products = new List<List<string>>();
        foreach (var (cells, item) in items)
        {
            // Catches a reference that arrived without its spelling, which the ACL would have read as a label and let through.
            ProductImportMapping.Map(cells.Header, view);
            // An item with no rows contributes nothing and gets no entry in the line-to-item map.
            if (cells.Rows.Count == 0)
                continue;

            // The first source row is always the per-unit product line; every row after it is a
            // package line.
            var product = columns.Lay(cells.Header, cells.Rows[0]);
            var packs = cells.Rows.Skip(1).Select(each => columns.Lay(cells.Header, each)).ToList();

            // The per-unit row's factor names its package, so it is checked first: a package the factor sheet does not name is an
            // unusable product, whatever the product rows below it say.
            var factor = 1;
            // An empty pack unit, or one equal to the product's own unit, keeps the factor at 1
            // and leaves every figure unscaled.
            if (item.PackUnit.Length > 0 && !string.Equals(item.PackUnit, UnitOf(product, columns), StringComparison.OrdinalIgnoreCase))
            {
                // The product's own pack size beats the factor the package row prints; when
                // neither gives a positive factor the whole build returns no sheet and names this
                // item as the blocker.
                var carried = SizedFactor(item.PackSizes, item.PackUnit, FactorOf(packs, item.PackUnit, columns));
                if (carried is null)
                    return (null, item.ItemUid);

                factor = carried.Value;
            }

            // A carried price is the sheet's own money and is kept as it is; a factor is only the fallback for a package the brochure
            // did not mark with a rupee figure.
            var priceFactor = factor > 1 ? PriceFor(item.PackPrices, UnitOf(product, columns)) : null;
            // Worked example: a strip of 10 selling at 35 with no carried strip price gives a
            // per-unit price of 3.5; a carried price keyed under the unit's name is used as it
            // stands.
            var price = priceFactor ?? PerUnit(item.SellingPrice, factor);

            if (item.ParentSku is { } parent)
                Set(product, columns, "parent_sku", parent);

            Set(product, columns, "price", Text(price));
            Set(product, columns, "cost", item.Cost is { } carriedCost ? Text(PerUnit(carriedCost, factor)) : string.Empty);
            Set(product, columns, "min_selling_price", item.MinimumPrice is { } carriedMinimum ? Text(PerUnit(carriedMinimum, factor)) : string.Empty);

            // Stock is the only quantity the per-UNIT row names, so it is converted the same way as the money: a printed pack count is
            // applied once, here, and not stored for the cache, which holds units (constitution IX). The loader floors at zero.
            Set(product, columns, "opening_qty", item.OpeningStock is { } carriedStock ? Text(carriedStock * factor) : string.Empty);

            // One legal MRP per item, so it belongs on the unit product: the pack helper below does not fan it out to a package's own
            // MRP, because two MRPs for one product is the ambiguity the cache column exists to avoid (constitution IX).
            if (item.Mrp is { } mrp)
                Set(product, columns, "mrp", Text(PerUnit(mrp, factor)));

            // The medicine detail decides whether the rack must keep an expiry date against each batch; leaving it blank made the
            // sheet refuse a sealed bottle of medicine as a cosmetic.
            if (Get(product, columns, "medicine").Length is 0)
                Set(product, columns, "medicine", CarriesMedicineDetail(product, columns) ? "yes" : "no");

            foreach (var pack in packs)
            {
                // A missing, blank or non-numeric factor reads as zero, which leaves both the pack
                // price and the pack cost blank below.
                var packFactor = IntOf(Get(pack, columns, "pack_factor"));
                var packUnit = Get(pack, columns, "pack_unit");

                // A size the product itself carries wins over the sheet's, on the package line and on the per-unit row alike: they
                // are two reads of one number, and whichever one the costing set counts, the cache has to agree.
                if (packFactor > 0 && SizedFactor(item.PackSizes, packUnit, packFactor) is { } sized && sized != packFactor)
                {
                    packFactor = sized;
                    Set(pack, columns, "pack_factor", packFactor.ToString(CultureInfo.InvariantCulture));
                }

                // The unit's own line restates the product's own selling price and cost: the per-unit row above already carries the
                // same equality as a check, so the packaging line has nothing contradicting it.
                var own = item.PackUnit.Length > 0 && string.Equals(packUnit, item.PackUnit, StringComparison.OrdinalIgnoreCase);
                // A package named after the item's own pack unit repeats the item's undivided
                // selling price, so the pack line shows the brochure figure and not a rebuilt one.
                var carriedPackPrice = own ? item.SellingPrice : PriceFor(item.PackPrices, packUnit);

                Set(pack, columns, "pack_sell_price", packFactor > 0
                    ? Text(carriedPackPrice ?? Round(price * packFactor))
                    : string.Empty);
                Set(pack, columns, "pack_cost", packFactor > 0 && item.Cost is not null
                    ? Text(own ? item.Cost.Value : Round(PerUnit(item.Cost.Value, factor) * packFactor))
                    : string.Empty);
            }

            products.Add(product);
            products.AddRange(packs);
        }

        // The stage saves square, so the shorter lines are padded with blanks on the way in rather than by the caller.
        var sheet = new List<IReadOnlyList<string>>(products.Count + 1) { columns.Header };
        foreach (var row in products)
        {
            // Columns added by Set after earlier rows were laid would leave those rows short;
            // padding after every item is laid keeps each row as wide as the final header.
            columns.Pad(row);
            sheet.Add(row);
        }

        var lineToItem = new Dictionary<int, Guid>();
        // Line numbers count the header as line 1. Each item takes one line per source row, its
        // unit row plus one per package, which matches what was added to the product list because
        // items with no rows are skipped in both loops.
        var line = 2;
        foreach (var (cells, item) in items)
        {
            if (cells.Rows.Count is 0)
                continue;

            lineToItem[line] = item.ItemUid;
            line += cells.Rows.Count;
        }

        return (new BuiltSheet(sheet, lineToItem), null);
    }

    /// <summary>The factor a brochure gives for one package unit, if the sheet names one: read for the review screen, which shows it against the entered factor.</summary>
    internal static int? PackFactorOf(LibraryItemRows cells, string packUnit, ImportEditionView view)
    {
        var columns = new Columns([.. cells.Header]);
        var packs = cells.Rows.Skip(1).Select(each => columns.Lay(cells.Header, each)).ToList();
        return FactorOf(packs, packUnit, columns);
    }

    /// <summary>The packages a brochure already names, with their factors: read for the review screen, which shows a price checked against the right one rather than the first one the brochure happened to carry.</summary>
    internal static IReadOnlyList<(string Unit, int Factor)> PacksOf(LibraryItemRows cells)
    {
        var columns = new Columns([.. cells.Header]);
        var packs = new List<(string Unit, int Factor)>();
        foreach (var each in cells.Rows.Skip(1))
        {
            var pack = columns.Lay(cells.Header, each);
            var unit = Get(pack, columns, "pack_unit").Trim();
            var factor = IntOf(Get(pack, columns, "pack_factor"));
            if (unit.Length > 0 && factor > 0)
                packs.Add((unit, factor));
        }

        return packs;
    }

    /// <summary>
    /// The factor the product's own size says the package holds, where its size sheet names one. The product carries the case count
    /// as a <b>modifier</b> — <c>Case/100</c> is one case out of 100 strips — so the brochure's own printed factor can be a case
    /// count and not a usable factor; the product's is the figure the intake search and the import both count in.
    /// </summary>
    static int? SizedFactor(IReadOnlyDictionary<string, long>? sizes, string unit, int? catalogue)
    {
        if (sizes is not null && unit.Length > 0)
            foreach (var (name, portion) in sizes)
                if (string.Equals(name, unit, StringComparison.OrdinalIgnoreCase) && portion is > 0 and <= int.MaxValue)
                    return (int)portion;

        return catalogue;
    }

    static int? FactorOf(List<List<string>> packs, string unit, Columns columns)
    {
        foreach (var pack in packs)
        {
            if (!string.Equals(Get(pack, columns, "pack_unit"), unit, StringComparison.OrdinalIgnoreCase))
                continue;

            var factor = IntOf(Get(pack, columns, "pack_factor"));
            // Only the first row naming the unit is consulted; a non-positive factor there gives
            // null even when a later row has a usable one.
            return factor > 0 ? factor : null;
        }

        return null;
    }

    static bool CarriesMedicineDetail(List<string> product, Columns columns)
    {
        return !string.IsNullOrWhiteSpace(Get(product, columns, "generic_name"))
            || !string.IsNullOrWhiteSpace(Get(product, columns, "salt_composition"))
            || !string.IsNullOrWhiteSpace(Get(product, columns, "strength"))
            || !string.IsNullOrWhiteSpace(Get(product, columns, "dosage_form"))
            || !string.IsNullOrWhiteSpace(Get(product, columns, "storage_conditions"));
    }

    static string UnitOf(List<string> product, Columns columns) => Get(product, columns, "unit");

    static decimal? PriceFor(IReadOnlyDictionary<string, decimal>? prices, string unit)
    {
        if (prices is null || unit.Length is 0)
            return null;

        foreach (var (name, value) in prices)
            if (string.Equals(name, unit, StringComparison.OrdinalIgnoreCase))
                return value;

        return null;
    }

    /// <summary>One pack's value, expressed back into the per-unit price the import works in, carried to four decimals.</summary>
    static decimal PerUnit(decimal value, int factor) => factor > 1 ? Round(value / factor) : value;

    /// <summary>
    /// Midpoints round away from zero, so 0.00005 becomes 0.0001 rather than going to the even
    /// neighbour.
    /// </summary>
    static decimal Round(decimal value) => decimal.Round(value, Places, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The format drops trailing zeros and uses invariant culture, so 35.5000 is written as 35.5
    /// with a dot whatever the server locale is.
    /// </summary>
    static string Text(decimal value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    static int IntOf(string value) => int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) ? count : 0;

    static string Get(List<string> row, Columns columns, string name)
    {
        var index = columns.IndexOf(name);
        // A column that is absent, or past the end of a short row, reads as empty and never
        // throws.
        return index >= 0 && index < row.Count ? row[index] ?? string.Empty : string.Empty;
    }

    static void Set(List<string> row, Columns columns, string name, string value)
    {
        var index = columns.Ensure(name);
        // Rows laid before a column was added are shorter than the header and are widened here
        // before the write.
        while (row.Count <= index)
            row.Add(string.Empty);

        row[index] = value;
    }

    /// <summary>The header row, and where each columns sits on it. Names are read through the shared ACL so a header already
    /// an import might carry still lands in the column it means; columns the template does not name are added on the end.</summary>
    sealed class Columns
    {
        readonly List<string> header;
        readonly Dictionary<string, int> indexByName = new(StringComparer.Ordinal);

        internal Columns(List<string> header)
        {
            this.header = header;
            for (var index = 0; index < header.Count; index++)
            {
                var name = ProductImportMapping.NormaliseHeader(header[index] ?? string.Empty);
                if (name.Length > 0)
                    _ = indexByName.TryAdd(name, index);
            }
        }

        internal IReadOnlyList<string> Header => header;

        internal int IndexOf(string name) => indexByName.TryGetValue(name, out var index) ? index : -1;

        /// <summary>Where a named column sits, adding it to the header if the template does not already carry it.</summary>
        internal int Ensure(string name)
        {
            if (indexByName.TryGetValue(name, out var existing))
                return existing;

            // The header list is the one passed in and is changed in place, so the header row of
            // the built sheet grows along with it.
            header.Add(name);
            indexByName[name] = header.Count - 1;
            return header.Count - 1;
        }

        internal void Pad(List<string> row)
        {
            while (row.Count < header.Count)
                row.Add(string.Empty);
        }

        /// <summary>A row laid into the header's own columns, whatever order the brochure chose.</summary>
        internal List<string> Lay(IReadOnlyList<string> sourceHeader, IReadOnlyList<string> cells)
        {
            var laid = new List<string>(header.Count);
            for (var column = 0; column < header.Count; column++)
                laid.Add(string.Empty);

            // Cells beyond the source header, or a header longer than the row, are ignored, so
            // ragged source rows stay inside bounds.
            for (var column = 0; column < sourceHeader.Count && column < cells.Count; column++)
            {
                var name = ProductImportMapping.NormaliseHeader(sourceHeader[column] ?? string.Empty);
                // Source columns the header does not name are dropped. A destination past the laid
                // width, which belongs to a column added after this row was sized, is skipped.
                if (name.Length is 0 || !indexByName.TryGetValue(name, out var destination) || destination >= laid.Count)
                    continue;

                laid[destination] = cells[column] ?? string.Empty;
            }

            return laid;
        }
    }
}
