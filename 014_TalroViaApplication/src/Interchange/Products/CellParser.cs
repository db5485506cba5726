/*
 * Turns one row of product-import cells into a ProductImportRow plus a list of cell issues. Parse
 * builds a private Reader over the column map, the row's cells and the edition view. Each Reader
 * method finds its column by name, cleans the text, checks it, and on a bad value records a
 * CellIssue and leaves the field null or empty instead of throwing. The static helpers below hold
 * the decimal, barcode, variant-key and whitespace rules, and CategoryPaths reuses CollapseSpaces.
 * The Reader keeps one flag across fields, so the serial capture column has to be read before the
 * device type column.
 */
using System.Globalization;
using System.Text;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Interchange.Products;

[EditionFeature(Feature.PluginInterchange)]
public static class CellParser
{
    /// <summary>
    /// Parse reads each column through one Reader, in the order of the object initializer below.
    /// That order matters because SerialCaptureCell sets a flag that DeviceTypeCell reads. A bad
    /// cell never stops the row: the field stays null or empty, and the problem goes into
    /// reader.Issues, which is returned with the row.
    /// </summary>
    public static ParsedRow Parse(
        ProductImportMap map,
        IReadOnlyList<string> cells,
        int line,
        ImportEditionView view)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(cells);

        var reader = new Reader(map, cells, view);

        // Name is read before the initializer because its length decides IsContinuation: a blank
        // name together with any filled pack cell sets that flag. Name still reports name-missing
        // whenever the cell is blank.
        var name = reader.Name();
        var hasPackData = reader.HasPackData();

        // Object initializers run in the order written, so SerialCapture is assigned before
        // DeviceType and dualCaptureWord is already set when DeviceTypeCell runs.
        var row = new ProductImportRow
        {
            Line = line,
            IsContinuation = name.Length == 0 && hasPackData,
            HasPackData = hasPackData,
            RawCells = new RawCellView(map, cells),

            // --- editor concepts ---
            Name = name,
            ReceiptName = reader.Capped("receipt_name", 40, multiline: false, truncate: true),
            Description = reader.Capped("description", 2000, multiline: true, truncate: true),
            UnitCode = reader.Cell("unit"),
            Price = reader.Price(),
            PriceTaxInclusive = reader.YesNo("price_tax_inclusive"),
            Cost = reader.MoneyCell("cost"),
            MinSellingPrice = reader.MoneyCell("min_selling_price"),
            MarkupBasisPoints = reader.Percent("markup_percent"),
            OpeningQuantity = reader.QuantityCell("opening_qty"),
            Sku = reader.SkuCell("sku"),
            Barcode = reader.BarcodeCell("barcode"),
            BarcodesExtra = reader.ExtraBarcodes(),
            Type = reader.ProductKind(),
            Category = reader.CategoryCell(),
            Brand = reader.Capped("brand", 100, multiline: false, truncate: false),
            TaxGroup = reader.Capped("tax_group", 64, multiline: false, truncate: false),
            Tags = reader.Tags(),

            // --- POS tile ---
            IsWeighed = reader.YesNo("is_weighed"),
            IsLooseSaleAllowed = reader.YesNo("is_loose_sale_allowed"),
            PriceChangeAllowed = reader.YesNo("price_change_allowed"),
            DiscountProhibited = reader.YesNo("discount_prohibited"),
            IsFavourite = reader.YesNo("is_favourite"),
            TileColour = reader.Colour(),
            KitchenName = reader.Capped("kitchen_name", 60, multiline: false, truncate: true),

            // --- reorder / supplier ---
            ReorderMinimum = reader.QuantityCell("reorder_minimum"),
            ReorderPoint = reader.QuantityCell("reorder_point"),
            ReorderQuantity = reader.QuantityCell("reorder_quantity"),
            ReturnableToSupplier = reader.YesNo("returnable_to_supplier"),

            // --- compliance ---
            Medicine = reader.YesNo("medicine"),
            BatchTracked = reader.YesNo("batch_tracked"),
            ExpiryTracked = reader.YesNo("expiry_tracked"),
            ExpiryReturnDays = reader.Whole("expiry_return_days", 0, 36500),
            ExpiryDiscountDays = reader.Whole("expiry_discount_days", 0, 36500),
            OnExpiry = reader.OnExpiryCell(),

            // --- devices ---
            SerialCapture = reader.SerialCaptureCell(),
            DeviceType = reader.DeviceTypeCell(),
            WarrantyMonths = reader.Whole("warranty_months", 0, 36500),
            WarrantyTerms = reader.Capped("warranty_terms", 500, multiline: true, truncate: true),

            // --- pharmacy ---
            GenericName = reader.Capped("generic_name", 120, multiline: false, truncate: true),
            SaltComposition = reader.Capped("salt_composition", 300, multiline: false, truncate: true),
            Strength = reader.Capped("strength", 60, multiline: false, truncate: true),
            DosageForm = reader.Capped("dosage_form", 60, multiline: false, truncate: true),
            ShelfLocation = reader.Capped("shelf_location", 60, multiline: false, truncate: true),
            StorageConditions = reader.Capped("storage_conditions", 120, multiline: false, truncate: true),

            // --- pricing, media, code ---
            Mrp = reader.MoneyCell("mrp"),
            Picture = reader.Capped("picture", 520, multiline: false, truncate: true),
            ProductCode = reader.Capped("product_code", 64, multiline: false, truncate: true),

            // --- packs ---
            PackUnit = reader.Cell("pack_unit"),
            PackFactor = reader.Whole("pack_factor", 2, 1000000),
            PackSellPrice = reader.MoneyCell("pack_sell_price"),
            PackCost = reader.MoneyCell("pack_cost"),
            PackIsSold = reader.YesNo("pack_is_sold"),
            PackIsBought = reader.YesNo("pack_is_bought"),
            PackDefaultSell = reader.YesNo("pack_default_sell"),
            PackDefaultBuy = reader.YesNo("pack_default_buy"),
            PackBarcode = reader.BarcodeCell("pack_barcode"),

            // --- variants ---
            ParentSku = reader.SkuCell("parent_sku"),
        };

        // A device type without an explicit serial mode captures one serial.
        if (row.SerialCapture is null && row.DeviceType is { } device &&
            device != DeviceType.None)
        {
            // Only a null SerialCapture is replaced, so an explicit Off is kept, and
            // DeviceType.None leaves the mode null. For example, device_type "laptop" with a blank
            // serial_capture gives OneCode.
            row = row with { SerialCapture = SerialCaptureMode.OneCode };
        }

        // Variant rows carry the canonical key and the parsed pairs.
        var (key, pairs) = reader.VariantKeyCell();
        // The variant key is set with a with-expression after the initializer. A blank cell gives
        // an empty key and no pairs without an issue. An unparsable cell gives the same empty
        // result plus a variant-bad-key issue.
        row = row with { VariantKey = key, VariantPairs = pairs };

        // The returned row comes with every issue raised while reading this row's cells.
        return new ParsedRow(row, reader.Issues);
    }

    /// <summary>
    /// Parse creates a new Reader for each row, so Issues starts empty and dualCaptureWord starts
    /// false every time.
    /// </summary>
    private sealed class Reader(
        ProductImportMap map,
        IReadOnlyList<string> cells,
        ImportEditionView view)
    {
        /// <summary>
        /// These are the columns HasPackData checks; a cleaned, non-blank value in any one of them
        /// counts as pack data.
        /// </summary>
        private static readonly string[] PackColumns =
        [
            "pack_unit", "pack_factor", "pack_sell_price", "pack_cost",
            "pack_is_sold", "pack_is_bought", "pack_default_sell",
            "pack_default_buy", "pack_barcode",
        ];

        private readonly ProductImportMap map = map;
        private readonly IReadOnlyList<string> cells = cells;
        private readonly ImportEditionView view = view;
        /// <summary>
        /// Set only in the "one" branch of SerialCaptureCell, to whether the compacted text is the
        /// retired dual word. DeviceTypeCell reads it and turns a blank device type into Phone.
        /// </summary>
        private bool dualCaptureWord;

        /// <summary>
        /// Entries are added only through Add, so each one has Error severity.
        /// </summary>
        internal List<CellIssue> Issues { get; } = [];

        /// <summary>
        /// A column not available in the current edition reads as blank, so optional columns give
        /// null or empty without an issue. Name and Price still report missing values. A column the
        /// map doesn't place, an index past the end of the row, or a null cell also gives an empty
        /// string.
        /// </summary>
        internal string Raw(string column)
        {
            var definition = ProductImportColumns.Find(column);
            if (!definition.IsAvailableIn(view))
                return string.Empty;
            var index = map.IndexOfOrdinal(definition.Ordinal);
            return index >= 0 && index < cells.Count ? cells[index] ?? string.Empty : string.Empty;
        }

        internal string Cell(string column, bool multiline = false) =>
            CellParser.Clean(Raw(column), multiline);

        /// <summary>
        /// A null substitute falls back to the column's DefaultToken. An empty string is not null,
        /// so callers that pass string.Empty propose an empty replacement instead of the default.
        /// Fixable is taken from the column definition.
        /// </summary>
        internal void Add(string column, string typed, string key, string? substitute = null)
        {
            var definition = ProductImportColumns.Find(column);
            Issues.Add(new CellIssue(
                column,
                typed,
                key,
                definition.Fixable,
                substitute ?? definition.DefaultToken,
                CellIssueSeverity.Error));
        }

        /// <summary>
        /// The check uses cleaned text, so a pack cell with only spaces or control characters does
        /// not count as pack data.
        /// </summary>
        internal bool HasPackData()
        {
            foreach (var column in PackColumns)
            {
                if (Cell(column).Length > 0) return true;
            }

            return false;
        }

        /// <summary>
        /// A blank name gives name-missing and a name over 200 characters gives name-too-long. In
        /// both cases the typed text is returned unchanged.
        /// </summary>
        internal string Name()
        {
            var typed = Cell("name");
            if (typed.Length == 0)
                Add("name", string.Empty, "import.cell.name-missing");
            else if (typed.Length > 200)
                Add("name", typed, "import.cell.name-too-long");
            return typed;
        }

        /// <summary>
        /// Price is the one required numeric column: a blank cell gives price-missing and null.
        /// Otherwise the value must be at most 999999999999 with at most four decimals. For
        /// example, "19.99" gives 19.99 and "19.99999" gives price-bad.
        /// </summary>
        internal decimal? Price()
        {
            var typed = Cell("price");
            if (typed.Length == 0)
            {
                Add("price", string.Empty, "import.cell.price-missing");
                return null;
            }

            if (CellParser.TryPlainDecimal(
                typed,
                999999999999m,
                4,
                out var value))
            {
                return value;
            }

            Add("price", typed, "import.cell.price-bad");
            return null;
        }

        /// <summary>
        /// Same limits as Price, but a blank cell is allowed and returns null without an issue.
        /// </summary>
        internal decimal? MoneyCell(string column)
        {
            var typed = Cell(column);
            if (typed.Length == 0) return null;
            if (CellParser.TryPlainDecimal(
                typed,
                999999999999m,
                4,
                out var value))
            {
                return value;
            }

            Add(column, typed, "import.cell.bad-money");
            return null;
        }

        /// <summary>
        /// Quantities allow six decimals up to 1000000000000. "0.125" is accepted; "1.0000001" has
        /// a seventh decimal and gives bad-quantity.
        /// </summary>
        internal decimal? QuantityCell(string column)
        {
            var typed = Cell(column);
            if (typed.Length == 0) return null;
            if (CellParser.TryPlainDecimal(
                typed,
                1000000000000m,
                6,
                out var value))
            {
                return value;
            }

            Add(column, typed, "import.cell.bad-quantity");
            return null;
        }

        /// <summary>
        /// At most two decimals and a maximum of 1000000, so the largest result, 100000000 basis
        /// points, fits in an Int32. "12.345" is rejected because of its third decimal place.
        /// </summary>
        internal int? Percent(string column)
        {
            var typed = Cell(column);
            if (typed.Length == 0) return null;

            // 12.5 -> 1250 basis points; two decimal places, never a float.
            if (CellParser.TryPlainDecimal(
                typed,
                1000000m,
                2,
                out var value))
            {
                // The value has at most two decimals, so multiplying by 100 gives a whole number
                // and ToInt32 drops nothing.
                return decimal.ToInt32(value * 100m);
            }

            Add(column, typed, "import.cell.bad-percent");
            return null;
        }

        /// <summary>
        /// AllowDecimalPoint lets "12.0" through as 12, while "12.5" fails the Truncate comparison.
        /// Signs are not allowed, so "-3" fails to parse. The bounds are inclusive: pack_factor
        /// accepts 2 through 1000000, and "1" gives bad-integer.
        /// </summary>
        internal int? Whole(string column, int minimum, int maximum)
        {
            var typed = Cell(column);
            if (typed.Length == 0) return null;
            if (decimal.TryParse(
                    typed,
                    NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture,
                    out var value)
                && value == decimal.Truncate(value)
                && value >= minimum
                && value <= maximum)
            {
                return decimal.ToInt32(value);
            }

            Add(column, typed, "import.cell.bad-integer");
            return null;
        }

        /// <summary>
        /// Which words count as yes or no is decided by ProductImportVocabulary. A blank cell gives
        /// null without an issue.
        /// </summary>
        internal bool? YesNo(string column)
        {
            var typed = Cell(column);
            if (typed.Length == 0) return null;
            if (CellParser.TryYesNo(typed, out var value)) return value;
            Add(column, typed, "import.cell.bad-yesno");
            return null;
        }

        /// <summary>
        /// The text is compacted and then mapped by the vocabulary to a canonical string. Any
        /// result not listed in the switch gives bad-enum and null.
        /// </summary>
        internal ProductType? ProductKind()
        {
            var typed = Cell("type");
            if (typed.Length == 0) return null;
            switch (ProductImportVocabulary.TypeMeaning(CellParser.Compact(typed)))
            {
                case "stocked": return ProductType.Stocked;
                case "non_stocked": return ProductType.NonStocked;
                case "service": return ProductType.Service;
                default:
                    Add("type", typed, "import.cell.bad-enum");
                    return null;
            }
        }

        /// <summary>
        /// The canonical "warn" maps to WarnAndAllow; any other unlisted result gives bad-enum.
        /// </summary>
        internal ExpiryAction? OnExpiryCell()
        {
            var typed = Cell("on_expiry");
            if (typed.Length == 0) return null;
            switch (ProductImportVocabulary.OnExpiryMeaning(CellParser.Compact(typed)))
            {
                case "block": return ExpiryAction.Block;
                case "warn": return ExpiryAction.WarnAndAllow;
                case "allow": return ExpiryAction.Allow;
                default:
                    Add("on_expiry", typed, "import.cell.bad-enum");
                    return null;
            }
        }

        /// <summary>
        /// "off" leaves dualCaptureWord false. Only the "one" branch records whether the retired
        /// dual word was typed, and it still returns OneCode for that word.
        /// </summary>
        internal SerialCaptureMode? SerialCaptureCell()
        {
            var typed = Cell("serial_capture");
            if (typed.Length == 0) return null;
            switch (ProductImportVocabulary.SerialCaptureMeaning(CellParser.Compact(typed)))
            {
                case "off": return SerialCaptureMode.Off;
                case "one":
                    dualCaptureWord = ProductImportVocabulary.IsRetiredDualWord(CellParser.Compact(typed));
                    return SerialCaptureMode.OneCode;
                default:
                    Add("serial_capture", typed, "import.cell.bad-enum");
                    return null;
            }
        }

        // A blank device_type after the retired dual capture word means a phone.
        internal DeviceType? DeviceTypeCell()
        {
            var typed = Cell("device_type");
            // This depends on SerialCaptureCell having run first for the same row. A blank
            // device_type without the dual word gives null.
            if (typed.Length == 0) return dualCaptureWord ? DeviceType.Phone : null;
            switch (ProductImportVocabulary.DeviceTypeMeaning(CellParser.Compact(typed)))
            {
                case "phone": return DeviceType.Phone;
                case "tablet": return DeviceType.Tablet;
                case "laptop": return DeviceType.Laptop;
                case "earbuds": return DeviceType.Earbuds;
                case "headphones": return DeviceType.Headphones;
                case "appliance": return DeviceType.Appliance;
                case "networking": return DeviceType.Networking;
                case "other_electronics": return DeviceType.OtherElectronics;
                default:
                    Add("device_type", typed, "import.cell.bad-enum");
                    return null;
            }
        }

        /// <summary>
        /// The text is lowercased with the invariant culture before the check, so "Red" and "RED"
        /// are both stored as the same lowercase token. An unknown colour gives bad-colour and an
        /// empty string.
        /// </summary>
        internal string Colour()
        {
            var typed = Cell("tile_colour");
            if (typed.Length == 0) return string.Empty;
            var token = typed.ToLowerInvariant();
            if (ProductImportVocabulary.IsTileColour(token)) return token;
            Add("tile_colour", typed, "import.cell.bad-colour");
            return string.Empty;
        }

        /// <summary>
        /// Capped never shortens what it returns: text over the cap stays in the row, and the issue
        /// carries the proposed fix. With truncate, the substitute is Truncate(typed, cap); without
        /// it, the substitute is empty. For example, a 45-character receipt_name stays 45
        /// characters and the issue suggests the first 40. The multiline setting goes to Clean, so
        /// description keeps its newlines.
        /// </summary>
        internal string Capped(string column, int cap, bool multiline = false, bool truncate = true)
        {
            var typed = Cell(column, multiline);
            if (typed.Length > cap)
                Add(column, typed, "import.cell.too-long", truncate ? CellParser.Truncate(typed, cap) : string.Empty);
            return typed;
        }

        /// <summary>
        /// A blank SKU is allowed. Text over 64 characters is reported with the column's default
        /// token as the substitute and is returned unchanged. parent_sku uses the same rule.
        /// </summary>
        internal string SkuCell(string column)
        {
            var typed = Cell(column);
            if (typed.Length > 64)
                Add(column, typed, "import.cell.too-long", ProductImportColumns.Find(column).DefaultToken);
            return typed;
        }

        /// <summary>
        /// The normalised form is returned, so "4006381333931.0" is stored as "4006381333931".
        /// </summary>
        internal string BarcodeCell(string column)
        {
            var typed = Cell(column);
            if (typed.Length == 0) return string.Empty;
            if (CellParser.TryBarcode(typed, out var normalised)) return normalised;
            Add(column, typed, "import.cell.bad-barcode");
            return string.Empty;
        }

        /// <summary>
        /// SplitList has already removed case-insensitive duplicates of the cleaned text. The
        /// second set removes duplicates again after normalisation, so "123" and "123.0" become one
        /// entry. Each invalid entry gets its own bad-barcode issue.
        /// </summary>
        internal string[] ExtraBarcodes()
        {
            var entries = SplitList("barcodes_extra");
            var accepted = new List<string>(entries.Count);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var invalid = new List<string>();
            foreach (var entry in entries)
            {
                if (!CellParser.TryBarcode(entry, out var normalised))
                {
                    invalid.Add(entry);
                    continue;
                }

                if (seen.Add(normalised)) accepted.Add(normalised);
            }

            // The substitute is built only after all entries are checked, so every issue proposes
            // the same full list of valid barcodes joined by '|'.
            var substitute = string.Join('|', accepted);
            foreach (var entry in invalid)
            {
                Add(
                    "barcodes_extra",
                    entry,
                    "import.cell.bad-barcode",
                    substitute);
            }

            return [.. accepted];
        }

        /// <summary>
        /// Tags over 40 characters are left out of the result and each one is reported on its own.
        /// Every remaining tag is returned; the limit of 20 applies only to the substitute and the
        /// too-many-tags issue. For example, 25 short tags give one too-many-tags issue whose
        /// substitute is the first 20, and an array of 25.
        /// </summary>
        internal string[] Tags()
        {
            var kept = new List<string>();
            var overLength = new List<string>();
            foreach (var tag in SplitList("tags"))
            {
                if (tag.Length > 40) overLength.Add(tag);
                else kept.Add(tag);
            }

            var isTooMany = kept.Count > 20;

            var retained = string.Join(
                '|',
                kept.Take(20));
            foreach (var tag in overLength)
                Add("tags", tag, "import.cell.too-long", retained);
            if (isTooMany)
                Add(
                    "tags",
                    string.Join('|', kept),
                    "import.cell.too-many-tags",
                    retained);

            return [.. kept];
        }

        /// <summary>
        /// Each segment between '&gt;' has its whitespace collapsed. Checks run in order: empty
        /// segment, more than two levels, then a segment over 100 characters. The first check that
        /// fails reports an issue and blanks the category. "Food&gt;&gt;Snacks" and a trailing
        /// '&gt;' give bad-category, while CategoryPaths.Split would skip those empty segments.
        /// "A&gt;B&gt;C" is too deep. "  Food&gt;  Dry   Goods " becomes "Food &gt; Dry Goods".
        /// </summary>
        internal string CategoryCell()
        {
            var typed = Cell("category");
            if (typed.Length == 0) return string.Empty;

            var segments = new List<string>();
            var hasEmptySegment = false;
            var hasLongSegment = false;
            foreach (var raw in typed.Split('>'))
            {
                var text = CellParser.CollapseSpaces(raw);
                if (text.Length == 0)
                {
                    hasEmptySegment = true;
                    continue;
                }

                hasLongSegment |=
                    text.Length > 100;
                segments.Add(text);
            }

            if (hasEmptySegment)
            {
                Add("category", typed, "import.cell.bad-category");
                return string.Empty;
            }

            if (segments.Count > 2)
            {
                Add("category", typed, "import.cell.category-too-deep");
                return string.Empty;
            }

            if (hasLongSegment)
            {
                Add(
                    "category",
                    typed,
                    "import.cell.too-long",
                    string.Empty);
                return string.Empty;
            }

            return CategoryPaths.Join(segments);
        }

        /// <summary>
        /// The key is stored in canonical rendered form, with pairs in the order typed and
        /// attribute case as typed.
        /// </summary>
        internal (string Key, IReadOnlyList<ImportVariantPair> Pairs) VariantKeyCell()
        {
            var typed = Cell("variant_key");
            if (typed.Length == 0)
                return (string.Empty, Array.Empty<ImportVariantPair>());
            if (CellParser.TryVariantKey(typed, out var pairs))
                return (CellParser.RenderVariantKey(pairs), pairs);
            Add("variant_key", typed, "import.cell.variant-bad-key");
            return (string.Empty, Array.Empty<ImportVariantPair>());
        }

        /// <summary>
        /// SplitList reads Raw, not Cell, so each entry is cleaned on its own after the split on
        /// '|'. Blank entries are dropped. Among entries that differ only in case, the first
        /// spelling is kept: "A| a |B" gives ["A", "B"].
        /// </summary>
        private List<string> SplitList(string column)
        {
            var accepted = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in Raw(column).Split('|'))
            {
                var entry = CellParser.Clean(raw, multiline: false);
                if (entry.Length == 0) continue;
                if (seen.Add(entry)) accepted.Add(entry);
            }

            return accepted;
        }
    }

    /// <summary>
    /// Only AllowDecimalPoint with the invariant culture is used, so signs, surrounding spaces,
    /// thousands separators and exponents all fail: "1,000" and "-5" are rejected. decimal equality
    /// ignores scale, so the Round check counts only significant fractional digits. With 4
    /// decimals, "2.50000" passes and "2.00001" fails. On failure, value is 0.
    /// </summary>
    internal static bool TryPlainDecimal(
        string text,
        decimal maximum,
        int decimals,
        out decimal value)
    {
        value = 0m;
        if (text.Length == 0
            || !decimal.TryParse(
                text,
                NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out var parsed)
            || parsed < 0
            || parsed > maximum
            || decimal.Round(parsed, decimals) != parsed)
        {
            return false;
        }

        value = parsed;
        return true;
    }

    // Removes control characters and the byte order mark, strips carriage
    // returns, and trims. Single-line cells turn tabs and newlines into
    // spaces; multi-line cells keep them.
    internal static string Clean(string raw, bool multiline)
    {
        // An empty cell returns at once, before any scanning.
        if (raw.Length == 0) return string.Empty;

        var anyControl = false;
        foreach (var ch in raw)
        {
            if (char.IsControl(ch) || ch == '\uFEFF')
            {
                anyControl = true;
                break;
            }
        }

        // When there is no control character and no byte order mark, only a trim is needed and no
        // builder is allocated.
        if (!anyControl) return raw.Trim();

        var builder = new StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            // Carriage returns are dropped before the tab and newline rule runs. "a\r\nb" becomes
            // "a\nb" in a multi-line cell and "a b" in a single-line cell.
            if (ch == '\uFEFF' || ch == '\r') continue;
            if (char.IsControl(ch))
            {
                // Tab and newline are the only control characters kept or turned into spaces; all
                // other control characters are dropped.
                if (ch is '\t' or '\n')
                    builder.Append(multiline ? ch : ' ');
                continue;
            }

            builder.Append(ch);
        }

        // The final trim also removes tabs and newlines at either end, even in multi-line mode.
        return builder.ToString().Trim();
    }

    // Shortens to the cap and never leaves a high surrogate dangling.
    internal static string Truncate(string text, int cap)
    {
        // For example, with a cap of 40 and a high surrogate at index 39, the result is cut to 39
        // characters so the pair stays whole. TrimEnd can then make the result shorter still.
        if (text.Length <= cap) return text;
        var length = cap;
        if (length > 0 && char.IsHighSurrogate(text[length - 1])) length--;
        return text[..length].TrimEnd();
    }

    // A single token of printable ASCII, a trailing ".0" after digits dropped,
    // and never scientific notation in any capitalisation.
    internal static bool TryBarcode(string text, out string normalised)
    {
        normalised = text;
        // Length over 2 together with AllDigits means at least one digit comes before ".0". "12.0"
        // becomes "12", while "AB.0" and ".0" are left as they are.
        if (text.Length > 2 && text.EndsWith(".0", StringComparison.Ordinal)
            && AllDigits(text[..^2]))
        {
            normalised = text[..^2];
        }

        // The length limits of 1 to 80 are checked after the ".0" is removed.
        if (normalised.Length == 0 || normalised.Length > 80) return false;
        foreach (var ch in normalised)
        {
            // The range '!' to '~' leaves out the space and every non-ASCII character, so "12 34"
            // and accented letters fail.
            if (ch < '!' || ch > '~') return false;
        }

        // Text in exponent form, such as "5.01E+12" or "1e5", is rejected even though every
        // character is printable.
        return !LooksScientific(normalised);
    }

    // Pairs keep the order the operator wrote.
    internal static bool TryVariantKey(
        string text,
        out List<ImportVariantPair> pairs)
    {
        pairs = [];
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Blank pieces are skipped, so a trailing ';' or ";;" between pairs is accepted.
        foreach (var raw in text.Split(';'))
        {
            if (raw.Trim().Length == 0) continue;
            // The split is at the first '=', so a value may itself contain '='.
            var index = raw.IndexOf(
                '=',
                StringComparison.Ordinal);
            // One piece without '=' makes the whole key invalid.
            if (index < 0) return false;
            var attribute = CollapseSpaces(raw[..index]);
            var value = CollapseSpaces(raw[(index + 1)..]);
            // Attribute and value must each be 1 to 60 characters after collapsing, and attributes
            // must not repeat, ignoring case, so "size=M;Size=L" fails. The count check runs
            // before each add, so a ninth pair fails. "Size = L ; Colour=Red" gives (Size, L) and
            // (Colour, Red).
            if (attribute.Length == 0
                || value.Length == 0
                || attribute.Length > 60
                || value.Length > 60
                || !seen.Add(attribute)
                || pairs.Count >= 8)
            {
                return false;
            }

            pairs.Add(new ImportVariantPair(attribute, value));
        }

        // Text made only of blank pieces yields no pairs and fails.
        return pairs.Count > 0;
    }

    /// <summary>
    /// No spaces are written around '=' or ';', so inputs that differ only in spacing render the
    /// same key, for example "Size=L;Colour=Red".
    /// </summary>
    internal static string RenderVariantKey(IEnumerable<ImportVariantPair> pairs) =>
        string.Join(
            ';',
            pairs.Select(pair => $"{pair.Attribute}={pair.Value}"));

    /// <summary>
    /// pending becomes true only once the builder has content, so leading whitespace is dropped,
    /// and trailing whitespace is never written. Each run of whitespace inside the text becomes one
    /// space: "  a \t b  " gives "a b".
    /// </summary>
    internal static string CollapseSpaces(string text)
    {
        var builder = new StringBuilder(text.Length);
        var pending = false;
        foreach (var ch in text)
        {
            if (char.IsWhiteSpace(ch))
            {
                pending = builder.Length > 0;
                continue;
            }

            if (pending)
            {
                builder.Append(' ');
                pending = false;
            }

            builder.Append(ch);
        }

        return builder.ToString();
    }

    private static bool AllDigits(string text)
    {
        // Empty text is not treated as all digits.
        if (text.Length == 0) return false;
        foreach (var ch in text)
        {
            if (!char.IsAsciiDigit(ch)) return false;
        }

        return true;
    }

    /// <summary>
    /// Matches digits, then an optional '.' with digits, then E or e, an optional sign, at least
    /// one digit, and the end of the text. "1E5" and "1.2e-3" match. ".5E3" does not, because it
    /// needs a leading digit, and neither do "1E" or "1E5X".
    /// </summary>
    private static bool LooksScientific(string text)
    {
        var i = 0;
        var leading = 0;
        while (i < text.Length && char.IsAsciiDigit(text[i])) { i++; leading++; }
        if (leading == 0) return false;
        if (i < text.Length && text[i] == '.')
        {
            i++;
            while (i < text.Length && char.IsAsciiDigit(text[i])) i++;
        }

        if (i >= text.Length ||
            text[i] is not ('E' or 'e'))
        {
            return false;
        }

        i++;
        if (i < text.Length
            && text[i] is '+' or '-')
        {
            i++;
        }

        var digits = 0;
        while (i < text.Length && char.IsAsciiDigit(text[i])) { i++; digits++; }
        return digits > 0 && i == text.Length;
    }

    private static bool TryYesNo(string text, out bool value) =>
        ProductImportVocabulary.TryYesNo(text, out value);

    private static string Compact(string text) => ProductImportVocabulary.Compact(text);

    /// <summary>
    /// Defensive read-only default view: indexing an unlisted or short row returns
    /// string.Empty rather than throwing.
    /// </summary>
    private sealed class RawCellView(ProductImportMap map, IReadOnlyList<string> cells)
        : IReadOnlyList<string>
    {
        /// <summary>
        /// Count covers every known column, whatever the row's length, so enumeration yields one
        /// entry per column, blank where the map has no cell.
        /// </summary>
        public int Count => ProductImportColumns.All.Count;
        public string this[int index]
        {
            get
            {
                // The index is a column ordinal, turned into a cell position through the map.
                // Unlike Raw, this does not check edition availability.
                var position = map.IndexOfOrdinal(index);
                return position >= 0 && position < cells.Count ? cells[position] ?? string.Empty : string.Empty;
            }
        }

        public IEnumerator<string> GetEnumerator()
        {
            // Values are yielded in ordinal order from 0 up to Count - 1.
            for (var index = 0; index < Count; index++) yield return this[index];
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
