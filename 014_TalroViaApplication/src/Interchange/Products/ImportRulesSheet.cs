/*
 * Builds the Rules worksheet of the product import workbook: a title, a block of how-to sentences,
 * one note for each feature the edition view lacks, then a table with one row per import column.
 * Build lays out the rows in order, and each private helper turns one column into the text of one
 * cell through the words lookup. ShopLists reads the snapshot's units, categories, brands and tax
 * groups once per build and caps each list at MaximumListed, with a count of the rest. The example
 * cell takes the first non-empty value for that column found in the bundled sample CSVs.
 */
using TalroVia.Core.Editions;
using TalroVia.Core.Interchange;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// The Rules worksheet: what each column accepts, for this shop and this edition.
/// </summary>
[EditionFeature(Feature.ProductsBasic)]
internal static class ImportRulesSheet
{
    /// <summary>
    /// Listed values per cell, with a count of what was left out beside them.
    /// </summary>
    internal const int MaximumListed = 100;

    /// <summary>
    /// Seven widths, one per cell of the column table, in the same order as the header row: column,
    /// required, type, accepted, default, example, group.
    /// </summary>
    private static readonly decimal[] ColumnWidths =
        [26m, 16m, 16m, 72m, 28m, 32m, 30m];

    /// <summary>
    /// Each key becomes one how-to sentence on its own row, written in this order; only the
    /// empty-unit key takes a placeholder.
    /// </summary>
    private static readonly string[] HowKeys =
    [
        "import.workbook.rules.how.categories", "import.workbook.rules.how.units",
        "import.workbook.rules.how.required", "import.workbook.rules.how.empty-unit",
        "import.workbook.rules.how.duplicates", "import.workbook.rules.how.modes",
        "import.workbook.rules.how.packs", "import.workbook.rules.how.variants",
        "import.workbook.rules.how.headers", "import.workbook.rules.how.cells",
        "import.workbook.rules.how.samples",
    ];

    /// <summary>
    /// Separates categories, brands and tax groups in their lists, the trailing "more" count, and
    /// the edition word that follows a group name.
    /// </summary>
    private const string ListSeparator = "; ";

    internal static XlsxWorksheet Build(string name, ImportWorkbookInputs inputs,
        IReadOnlyList<ProductImportColumn> columns, ImportWorkbookWords words)
    {
        // The sheet opens with the title, a blank row and the how-to heading, so the how-to
        // sentences start on the fourth row.
        List<IReadOnlyList<XlsxCell>> rows =
        [
            [ImportCells.Text(words.Text("import.workbook.rules.title"),
                XlsxCellStyle.Header)],
            [],
            [ImportCells.Text(words.Text("import.workbook.rules.how.title"), XlsxCellStyle.Header)]
        ];
        foreach (var key in HowKeys)
        {
            // The empty-unit sentence names "piece", the same default unit that Accepted names for
            // unit columns; keep the two in step.
            var sentence = key == "import.workbook.rules.how.empty-unit"
                ? words.Fill(key, ("unit", "piece"))
                : words.Text(key);
            rows.Add([ImportCells.Text(sentence, XlsxCellStyle.BodyText)]);
        }

        // Edition notes follow straight after the how-to sentences; an edition view that has
        // packs, batches, serials and variants adds no rows here.
        foreach (var note in EditionNotes(inputs.View))
        {
            rows.Add([ImportCells.Text(words.Text(note), XlsxCellStyle.BodyText)]);
        }

        // A blank row separates the notes from the column table.
        rows.Add([]);
        rows.Add(
        [
            ImportCells.Text(words.Text("import.workbook.rules.column.column"), XlsxCellStyle.Header),
            ImportCells.Text(words.Text("import.workbook.rules.column.required"), XlsxCellStyle.Header),
            ImportCells.Text(words.Text("import.workbook.rules.column.type"), XlsxCellStyle.Header),
            ImportCells.Text(words.Text("import.workbook.rules.column.accepted"), XlsxCellStyle.Header),
            ImportCells.Text(words.Text("import.workbook.rules.column.default"), XlsxCellStyle.Header),
            ImportCells.Text(words.Text("import.workbook.rules.column.example"), XlsxCellStyle.Header),
            ImportCells.Text(words.Text("import.workbook.rules.column.group"), XlsxCellStyle.Header)
        ]);

        // The shop lists are built once here rather than per column, so their filtering, sorting
        // and capping run a single time for the whole sheet.
        var lists = new ShopLists(inputs.Snapshot, words);
        foreach (var column in columns)
        {
            rows.Add(
            [
                ImportCells.Text(column.Name, column.Required ? XlsxCellStyle.FieldName : XlsxCellStyle.BodyText),
                ImportCells.Text(RequiredText(column, words), XlsxCellStyle.Description),
                ImportCells.Text(words.Text(TypeKey(column.Kind)), XlsxCellStyle.Description),
                ImportCells.Text(Accepted(column, inputs.Snapshot, lists, words), XlsxCellStyle.Description),
                ImportCells.Text(DefaultText(column, words), XlsxCellStyle.Description),
                ImportCells.Text(ExampleOf(column.Name), XlsxCellStyle.Description),
                ImportCells.Text(GroupText(column, words), XlsxCellStyle.Description)
            ]);
        }

        // Widths apply by position to the seven cells each table row writes.
        return new XlsxWorksheet(name, ColumnWidths, rows, Frozen: false);
    }

    /// <summary>
    /// Yields one note key for each of packs, batches, serials and variants that the view lacks, in
    /// that fixed order.
    /// </summary>
    private static IEnumerable<string> EditionNotes(ImportEditionView view)
    {
        if (!view.Packs)
        {
            yield return "import.workbook.rules.edition.no-packs";
        }

        if (!view.Batches)
        {
            yield return "import.workbook.rules.edition.no-batches";
        }

        if (!view.Serials)
        {
            yield return "import.workbook.rules.edition.no-serials";
        }

        if (!view.Variants)
        {
            yield return "import.workbook.rules.edition.no-variants";
        }
    }

    /// <summary>
    /// Required columns read "yes"; the pack columns read as required only with a pack, and
    /// parent_sku and variant_key only with a parent; every other column reads "no".
    /// </summary>
    private static string RequiredText(ProductImportColumn column, ImportWorkbookWords words)
    {
        if (column.Required)
        {
            return words.Text("import.workbook.rules.word.yes");
        }

        return column.Name switch
        {
            "pack_unit" or
            "pack_factor" or
            "pack_sell_price"
                => words.Text("import.workbook.rules.required.with-pack"),
            "parent_sku" or
            "variant_key"
                => words.Text("import.workbook.rules.required.with-parent"),
            _ => words.Text("import.workbook.rules.word.no")
        };
    }

    /// <summary>
    /// Enum and Colour both read as a choice; any kind not listed, such as Text or Sku, reads as
    /// plain text.
    /// </summary>
    private static string TypeKey(ProductImportColumnKind kind) => kind switch
    {
        ProductImportColumnKind.Money => "import.workbook.rules.type.amount",
        ProductImportColumnKind.Quantity => "import.workbook.rules.type.quantity",
        ProductImportColumnKind.WholeNumber => "import.workbook.rules.type.whole",
        ProductImportColumnKind.Percent => "import.workbook.rules.type.percent",
        ProductImportColumnKind.YesNo => "import.workbook.rules.type.yes-no",
        ProductImportColumnKind.Enum or ProductImportColumnKind.Colour => "import.workbook.rules.type.choice",
        ProductImportColumnKind.Unit => "import.workbook.rules.type.unit",
        ProductImportColumnKind.Category => "import.workbook.rules.type.category",
        ProductImportColumnKind.Brand => "import.workbook.rules.type.brand",
        ProductImportColumnKind.TaxGroup => "import.workbook.rules.type.tax-group",
        ProductImportColumnKind.PipeList => "import.workbook.rules.type.list",
        ProductImportColumnKind.Barcode => "import.workbook.rules.type.barcode",
        _ => "import.workbook.rules.type.text"
    };

    /// <summary>
    /// The picture and variant_key columns are matched by name before kind. Limits are written into
    /// the text: SKU 64, barcode 80, pack factor 2 to 1000000, other whole numbers 0 to 36500, and
    /// money takes the shop's decimal places. A kind not listed gives an empty cell.
    /// </summary>
    private static string Accepted(ProductImportColumn column, ImportSnapshot snapshot,
        ShopLists lists, ImportWorkbookWords words)
    {
        if (column.Name == "picture")
        {
            return words.Text("import.workbook.rules.accept.picture");
        }

        if (column.Name == "variant_key")
        {
            return words.Fill("import.workbook.rules.accept.variant-key",
                ("count", ImportWorkbookWords.Digits(8)));
        }

        return column.Kind switch
        {
            ProductImportColumnKind.Text => words.Fill("import.workbook.rules.accept.text",
                    ("limit", ImportWorkbookWords.Digits(TextLimit(column.Name)))),
            ProductImportColumnKind.Sku => column.Name == "parent_sku"
                ? words.Text("import.workbook.rules.accept.parent-sku")
                : words.Fill("import.workbook.rules.accept.sku",
                        ("limit", ImportWorkbookWords.Digits(64))),
            ProductImportColumnKind.Barcode => words.Fill("import.workbook.rules.accept.barcode",
                    ("limit", ImportWorkbookWords.Digits(80))),
            ProductImportColumnKind.Money => words.Fill("import.workbook.rules.accept.amount",
                    ("places", ImportWorkbookWords.Digits(snapshot.MoneyDecimalPlaces))),
            ProductImportColumnKind.Quantity => words.Text("import.workbook.rules.accept.quantity"),
            ProductImportColumnKind.WholeNumber => column.Name == "pack_factor"
                ? words.Fill("import.workbook.rules.accept.pack-factor",
                    ("min", ImportWorkbookWords.Digits(2)),
                    ("max", ImportWorkbookWords.Digits(1000000)))
                : words.Fill("import.workbook.rules.accept.whole",
                    ("min", ImportWorkbookWords.Digits(0)),
                    ("max", ImportWorkbookWords.Digits(36500))),
            ProductImportColumnKind.Percent => words.Text("import.workbook.rules.accept.percent"),
            ProductImportColumnKind.YesNo => words.Fill("import.workbook.rules.accept.yes-no",
                    ("yes", string.Join(", ", ProductImportVocabulary.YesTokens)),
                    ("no", string.Join(", ", ProductImportVocabulary.NoTokens))),
            ProductImportColumnKind.Enum => Choice(column.Name, words),
            ProductImportColumnKind.Unit => column.Name == "pack_unit"
                ? words.Fill("import.workbook.rules.accept.pack-unit", ("list", lists.Units))
                : words.Fill("import.workbook.rules.accept.unit", ("default", "piece"),
                    ("list", lists.Units)),
            ProductImportColumnKind.Category => words.Fill("import.workbook.rules.accept.category", ("depth", ImportWorkbookWords.Digits(2)),
                    ("list", lists.Categories)),
            ProductImportColumnKind.Brand => words.Fill("import.workbook.rules.accept.brand", ("list", lists.Brands)),
            ProductImportColumnKind.TaxGroup => words.Fill("import.workbook.rules.accept.tax-group", ("list", lists.TaxGroups)),
            ProductImportColumnKind.PipeList => column.Name == "tags"
                ? words.Fill("import.workbook.rules.accept.tags", ("count", ImportWorkbookWords.Digits(20)),
                    ("length", ImportWorkbookWords.Digits(40)))
                : words.Text("import.workbook.rules.accept.extra-barcodes"),
            ProductImportColumnKind.Colour => words.Fill("import.workbook.rules.accept.colour",
                ("values", string.Join(", ", ProductImportVocabulary.TileColourCodes))),
            _ => string.Empty
        };
    }

    /// <summary>
    /// The vocabulary is picked by column name, and any name other than type, on_expiry or
    /// device_type gets the serial capture values. Canonical tokens are listed first; the other
    /// spellings are added as a second sentence only when at least one exists.
    /// </summary>
    private static string Choice(string columnName, ImportWorkbookWords words)
    {
        var choices = columnName switch
        {
            "type" => ProductImportVocabulary.Types,
            "on_expiry" => ProductImportVocabulary.OnExpiryValues,
            "device_type" => ProductImportVocabulary.DeviceTypeValues,
            _ => ProductImportVocabulary.SerialCaptureValues
        };
        // Both lists keep the vocabulary's own order.
        var canonical = string.Join(", ", choices.Where(token => token.IsCanonical).Select(token => token.Text));
        var also = string.Join(", ", choices.Where(token => !token.IsCanonical).Select(token => token.Text));
        var accepted = words.Fill("import.workbook.rules.accept.choice", ("values", canonical));
        return also.Length == 0
            ? accepted
            : accepted + words.Fill("import.workbook.rules.accept.choice-also", ("values", also));
    }

    /// <summary>
    /// Character limits by column name; for example a receipt_name cell reads as up to 40
    /// characters, and any unlisted name gets 200.
    /// </summary>
    private static int TextLimit(string columnName) => columnName switch
    {
        "receipt_name" => 40,
        "description" => 2000,
        "kitchen_name" => 60,
        "warranty_terms" => 500,
        "generic_name" => 120,
        "salt_composition" => 300,
        "strength" => 60,
        "dosage_form" => 60,
        "shelf_location" => 60,
        "storage_conditions" => 120,
        "product_code" => 64,
        _ => 200
    };

    /// <summary>
    /// Required or non-fixable columns say the row cannot import. Otherwise the empty token reads
    /// as "left empty", the two bracketed tokens get their own words, and any other default token
    /// is shown as it stands.
    /// </summary>
    private static string DefaultText(ProductImportColumn column, ImportWorkbookWords words)
    {
        if (column.Required || !column.Fixable)
        {
            return words.Text("import.workbook.rules.default.row-cannot-import");
        }

        return column.DefaultToken switch
        {
            "" => words.Text("import.workbook.rules.default.left-empty"),
            "(pack skipped)" => words.Text("import.workbook.rules.default.pack-skipped"),
            "(plain product)" => words.Text("import.workbook.rules.default.plain-product"),
            _ => column.DefaultToken
        };
    }

    /// <summary>
    /// A group not listed falls to the core group's word.
    /// </summary>
    private static string GroupText(ProductImportColumn column, ImportWorkbookWords words)
    {
        var text = words.Text(column.Group switch
        {
            ProductImportColumnGroup.Classification => "import.workbook.rules.group.classification",
            ProductImportColumnGroup.Counter => "import.workbook.rules.group.counter",
            ProductImportColumnGroup.Stock => "import.workbook.rules.group.stock",
            ProductImportColumnGroup.Batches => "import.workbook.rules.group.batches",
            ProductImportColumnGroup.Serials => "import.workbook.rules.group.serials",
            ProductImportColumnGroup.Pharmacy => "import.workbook.rules.group.pharmacy",
            ProductImportColumnGroup.Packs => "import.workbook.rules.group.packs",
            ProductImportColumnGroup.Variants => "import.workbook.rules.group.variants",
            _ => "import.workbook.rules.group.core"
        });

        // Each gate adds an edition word after the group, joined by the list separator: kitchen
        // columns need more than the basic edition (ImportEditionView.Basic leaves them out), the
        // other gated groups come with it; packs come with every edition and add nothing.
        return column.Gate switch
        {
            ImportColumnGate.Kitchen
                => text + ListSeparator + words.Text("import.workbook.rules.edition.professional"),
            ImportColumnGate.Batches or ImportColumnGate.Serials or ImportColumnGate.Variants
                => text + ListSeparator + words.Text("import.workbook.rules.edition.basic-up"),
            _ => text
        };
    }

    /// <summary>
    /// Samples are loaded again for every column. Files are searched in ImportSamples.All order and
    /// rows in file order, and the first non-empty value wins, so reordering the samples can change
    /// the example shown. A column with no sample value gets an empty cell.
    /// </summary>
    private static string ExampleOf(string columnName)
    {
        foreach (var csv in ImportSamples.All)
        {
            foreach (var row in ImportSamples.Load(csv))
            {
                if (row.TryGetValue(columnName, out var value) && value.Length > 0)
                {
                    return value;
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// The shop's vocabulary, with anything beyond a cell's reach carried by a
    /// count rather than silently dropped.
    /// </summary>
    private sealed class ShopLists
    {
        /// <summary>
        /// Archived units, categories and brands are left out, and only adopted tax groups are
        /// kept.
        /// </summary>
        internal ShopLists(ImportSnapshot snapshot, ImportWorkbookWords words)
        {
            // Units keep the snapshot's order and are joined with a comma rather than
            // ListSeparator; each shows its abbreviation, or its code when the abbreviation is
            // empty, with its decimal places in brackets, so a kilogram with three places reads
            // "kg (3)".
            Units = Capped([.. snapshot.Units.Where(unit => !unit.IsArchived)
                .Select(unit => (unit.Abbreviation.Length > 0 ? unit.Abbreviation : unit.Code)
                    + " (" + ImportWorkbookWords.Digits(unit.DecimalPlaces) + ")")], ", ", words);
            // Categories show their full path from PathOf. Sorting ignores case first and then
            // breaks ties by ordinal, so paths that differ only in case still come out in a fixed
            // order.
            Categories = Capped([.. snapshot.Categories.Where(category => !category.IsArchived)
                .Select(snapshot.PathOf)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ThenBy(path => path,
                    StringComparer.Ordinal)], ListSeparator, words);
            // Brands sort the same way as categories, by name.
            Brands = Capped([.. snapshot.Brands.Where(brand => !brand.IsArchived)
                .Select(brand => brand.Name)
                .OrderBy(brand => brand, StringComparer.OrdinalIgnoreCase).ThenBy(brand => brand,
                    StringComparer.Ordinal)], ListSeparator, words);
            // Tax groups are listed by code, sorted like categories.
            TaxGroups = Capped([.. snapshot.TaxGroups.Where(taxGroup => taxGroup.IsAdopted)
                .Select(taxGroup => taxGroup.Code)
                .OrderBy(code => code, StringComparer.OrdinalIgnoreCase).ThenBy(code => code,
                    StringComparer.Ordinal)], ListSeparator, words);
        }

        internal string Units { get; }

        internal string Categories { get; }

        internal string Brands { get; }

        internal string TaxGroups { get; }

        /// <summary>
        /// An empty list gives the "none" word instead of an empty cell. With 130 items, the first
        /// 100 are joined and then the separator and a count of 30 are added; with exactly 100 no
        /// count appears.
        /// </summary>
        private static string Capped(string[] items, string separator, ImportWorkbookWords words)
        {
            if (items.Length == 0)
            {
                return words.Text("import.workbook.rules.list.none");
            }

            var listed = string.Join(separator, items.Take(MaximumListed));
            return items.Length <= MaximumListed
                ? listed
                : listed + separator + words.Count("import.workbook.rules.list.more", items.Length - MaximumListed);
        }
    }
}
