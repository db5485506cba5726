using System.Globalization;
using TalroVia.Core.Interchange;
using Editions = TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// Builds the starter workbook a customer downloads: the <c>Products</c> sheet with its header row and typed dropdowns, the rules sheet, four
/// <c>Sample-*</c> sheets drawn from the customer's own catalog (<c>ImportSampleSelection</c>), and the lists sheet the dropdowns read from. Also
/// builds the problem-rows and replaced-values workbooks.
/// </summary>
[Editions.EditionFeature(Editions.Feature.ProductImport)]
public static class ImportWorkbookBuilder
{
    /// <summary>Decimals shown for a money sample value.</summary>
    private const int DisplayMoneyDecimals = 2;

    /// <summary>The last row the typed dropdowns are laid over.</summary>
    private const int LastValidatedRow = 1000;

    /// <summary>The narrowest column of the problem-rows sheet.</summary>
    private const decimal MinimumWidth = 10m;

    /// <summary>The column widths of the replaced-values sheet.</summary>
    private static readonly decimal[] ReportWidths = [30, 26, 30, 30, 60, 20];

    /// <summary>The starter workbook, already-localised <paramref name="inputs"/>.</summary>
    public static byte[] Build(ImportWorkbookInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(inputs.Snapshot);
        ArgumentNullException.ThrowIfNull(inputs.Text);

        ImportWorkbookWords words = new(inputs.Text);
        IReadOnlyList<ProductImportColumn> columns = ProductImportColumns.For(inputs.View);
        // The lists sheet is built before the importable sheets because each of them asks it for
        // its dropdown formulas.
        ImportListsLayout lists = new(words.Sheet("import.workbook.tab.lists"), inputs.Snapshot);

        // The lists sheet goes last, after every sheet whose dropdowns refer to it.
        XlsxWorksheet[] sheets =
        [
            Importable(words.Sheet("import.workbook.tab.products"), "generic", inputs, columns, lists, words),
            ImportRulesSheet.Build(words.Sheet("import.workbook.tab.rules"), inputs, columns, words),
            Importable(words.Sheet("import.workbook.tab.sample-supermart"), "supermart", inputs, columns, lists, words),
            Importable(words.Sheet("import.workbook.tab.sample-electronics"), "electronics", inputs, columns, lists, words),
            Importable(words.Sheet("import.workbook.tab.sample-pharmacy"), "pharmacy", inputs, columns, lists, words),
            Importable(words.Sheet("import.workbook.tab.sample-garments"), "garments", inputs, columns, lists, words),
            lists.ToSheet(),
        ];
        return Write(new XlsxWorkbook(sheets, FrozenRows: 2));
    }

    /// <summary>The .csv template: the same header row, without the dropdowns.</summary>
    public static string BuildCsvTemplate(ImportEditionView view)
    {
        List<string> header = [];
        header.AddRange(ProductImportColumns.For(view).Select(column => column.Name));
        return Csv.Row(header) + "\r\n";
    }

    /// <summary>
    /// The customer's own rows as a workbook, the problem column put into words and the reporting columns styled as notes. The data columns are
    /// written exactly as they were: a barcode is a string, not a number.
    /// </summary>
    public static byte[] BuildProblemRows(ProblemRowsTable table, Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(text);

        ImportWorkbookWords words = new(text);
        // The last matching column is taken, so a "problem" or "will_become" column the customer
        // typed earlier in their own header stays plain data.
        int problemColumn = LastIndexOf(table.Header, "problem");
        int willBecomeColumn = LastIndexOf(table.Header, "will_become");

        List<XlsxCell> headerRow = new(table.Header.Count);
        List<decimal> widths = new(table.Header.Count);
        for (int index = 0; index < table.Header.Count; index++)
        {
            string name = table.Header[index];
            bool reportingColumn = index == problemColumn || index == willBecomeColumn;
            XlsxCellStyle style = reportingColumn
                ? XlsxCellStyle.NoteHeader
                : ProductImportColumns.Find(name)?.Required == true ? XlsxCellStyle.RequiredHeader : XlsxCellStyle.Header;
            headerRow.Add(ImportCells.Text(name, style));
            // Reporting columns are widened to hold full sentences; data columns are at least ten
            // wide, or the header length plus two.
            widths.Add(reportingColumn ? 60 : Math.Max(MinimumWidth, name.Length + 2));
        }

        List<IReadOnlyList<XlsxCell>> rows = new(table.Rows.Count + 1) { headerRow };
        foreach (IReadOnlyList<string> row in table.Rows)
        {
            List<XlsxCell> cells = new(table.Header.Count);
            for (int index = 0; index < table.Header.Count; index++)
            {
                // Short rows are padded with empty cells and null cells become empty, so every row
                // has one cell per header column.
                string value = index < row.Count ? row[index] ?? string.Empty : string.Empty;
                if (index == problemColumn)
                {
                    cells.Add(ImportCells.Text(Describe(value, words), XlsxCellStyle.Note));
                    continue;
                }

                if (index == willBecomeColumn)
                {
                    cells.Add(ImportCells.Text(value, XlsxCellStyle.Note));
                    continue;
                }

                // Data values stay text so a barcode or code keeps its leading zeros and digits.
                cells.Add(ImportCells.Text(value));
            }

            rows.Add(cells);
        }

        XlsxWorksheet sheet = new(
            words.Sheet("import.workbook.tab.problem-rows"),
            widths,
            rows,
            Frozen: true,
            ProtectValidations: false,
            Validations: null
        );
        return Write(new XlsxWorkbook([sheet], FrozenRows: 2));
    }

    /// <summary>The values the import replaced: the counts on top, then one row per substitution with what was typed, what was used, and why.</summary>
    public static byte[] BuildSubstitutionReport(ImportSelection selection, Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(selection);
        ArgumentNullException.ThrowIfNull(text);

        ImportWorkbookWords words = new(text);
        // Capacity is the substitutions plus the summary row, the blank spacer row and the heading
        // row.
        List<IReadOnlyList<XlsxCell>> rows = new(selection.Substitutions.Count + 3)
        {
            new List<XlsxCell>
            {
                ImportCells.Text(words.Text("import.workbook.report.summary.products"), XlsxCellStyle.Header),
                ImportCells.Number(selection.DefaultedProductCount),
                ImportCells.Text(words.Text("import.workbook.report.summary.cells"), XlsxCellStyle.Header),
                ImportCells.Number(selection.SubstitutedCellCount),
                ImportCells.Text(words.Text("import.workbook.report.summary.units"), XlsxCellStyle.Header),
                ImportCells.Number(selection.UnitSubstitutionCount),
            },
            new List<XlsxCell>(),
            new List<XlsxCell>
            {
                ImportCells.Text(words.Text("import.workbook.report.line"), XlsxCellStyle.Header),
                ImportCells.Text(words.Text("import.workbook.report.column"), XlsxCellStyle.Header),
                ImportCells.Text(words.Text("import.workbook.report.typed"), XlsxCellStyle.Header),
                ImportCells.Text(words.Text("import.workbook.report.used"), XlsxCellStyle.Header),
                ImportCells.Text(words.Text("import.workbook.report.why"), XlsxCellStyle.Header),
            },
        };
        foreach (ImportSubstitution substitution in selection.Substitutions)
        {
            rows.Add(
            [
                ImportCells.Number(substitution.Line),
                ImportCells.Text(substitution.Column),
                ImportCells.Text(substitution.Typed, XlsxCellStyle.Note),
                ImportCells.Text(UsedText(substitution.Used, words), XlsxCellStyle.Note),
                ImportCells.Text(words.Text(substitution.ProblemKey), XlsxCellStyle.Note),
            ]);
        }

        XlsxWorksheet sheet = new(
            words.Sheet("import.workbook.tab.replaced-values"),
            ReportWidths,
            rows,
            Frozen: false,
            ProtectValidations: false,
            Validations: null
        );
        return Write(new XlsxWorkbook([sheet], FrozenRows: 2));
    }

    /// <summary>One importable sheet: its header, its sample rows, and the dropdown validations of its columns.</summary>
    private static XlsxWorksheet Importable(
        string name,
        string sector,
        ImportWorkbookInputs inputs,
        IReadOnlyList<ProductImportColumn> columns,
        ImportListsLayout lists,
        ImportWorkbookWords words
    )
    {
        SampleSheet sample = ImportSampleSelection.Select(sector, inputs.View, inputs.Snapshot);

        List<XlsxCell> header = new(columns.Count + 2);
        List<decimal> widths = new(columns.Count + 2);
        List<XlsxValidation> validations = [];

        for (int index = 0; index < columns.Count; index++)
        {
            ProductImportColumn column = columns[index];
            header.Add(ImportCells.Text(column.Name, column.Required ? XlsxCellStyle.RequiredHeader : XlsxCellStyle.Header));
            widths.Add(Math.Max(WidthOf(column), column.Name.Length + 2));

            string? listFormula = lists.FormulaFor(column);
            if (listFormula is not null)
            {
                // Row 0 is the header, so the dropdowns cover data rows 1 to 1000.
                validations.Add(new XlsxValidation(index, FirstRow: 1, LastRow: LastValidatedRow, listFormula));
            }
        }

        // The note goes in the header row, past one narrow blank spacer column, so it never sits
        // inside an importable column.
        if (sample.LeftOutForUnits > 0)
        {
            header.Add(ImportCells.Blank());
            header.Add(ImportCells.Text(words.Count("import.workbook.sample.units-missing", sample.LeftOutForUnits), XlsxCellStyle.NoteHeader));
            widths.Add(4);
            widths.Add(70);
        }

        List<IReadOnlyList<XlsxCell>> rows = new(sample.Rows.Count + 1) { header };
        foreach (IReadOnlyDictionary<string, string> record in sample.Rows)
        {
            List<XlsxCell> cells = new(columns.Count);
            foreach (ProductImportColumn column in columns)
            {
                // A column missing from the sample record becomes an empty cell, so every sample
                // row lines up with the header.
                cells.Add(SampleCell(column, record.GetValueOrDefault(column.Name) ?? string.Empty));
            }

            rows.Add(cells);
        }

        return new XlsxWorksheet(
            name,
            widths,
            rows,
            Frozen: true,
            ProtectValidations: false,
            Validations: validations
        );
    }

    /// <summary>A sample value's cell, typed by what the column is: money and numbers stay numbers, everything else stays text.</summary>
    private static XlsxCell SampleCell(ProductImportColumn column, string value) =>
        value.Length == 0 ? ImportCells.Text(string.Empty, XlsxCellStyle.UnitsSample) :
        column.Kind is ProductImportColumnKind.WholeNumber or ProductImportColumnKind.Quantity
            or ProductImportColumnKind.Money or ProductImportColumnKind.Percent
            && decimal.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal number)
                ? ImportCells.Number(number, XlsxCellStyle.UnitsSample)
                : ImportCells.Text(value, XlsxCellStyle.UnitsSample);

    /// <summary>A column's width: set by hand for the named columns, the rest by their kind.</summary>
    private static decimal WidthOf(ProductImportColumn column) => column.Name switch
    {
        "name" => 34,
        "description" => 40,
        "receipt_name" => 22,
        "category" => 30,
        "tags" => 24,
        "barcodes_extra" => 30,
        "pack_barcode" or "barcode" => 17,
        "sku" or "parent_sku" => 26,
        "variant_key" => 32,
        "warranty_terms" => 36,
        "salt_composition" => 30,
        "generic_name" => 22,
        "storage_conditions" => 30,
        "picture" => 34,
        _ => column.Kind switch
        {
            ProductImportColumnKind.Text => 18,
            ProductImportColumnKind.Brand => 16,
            _ => 14,
        },
    };

    /// <summary>A row's used value, an empty value and the two report markers put into words.</summary>
    private static string UsedText(string used, ImportWorkbookWords words) => used.Length == 0
        ? words.Text("import.workbook.rules.default.left-empty")
        : used switch
        {
            "(pack skipped)" => words.Text("import.workbook.rules.default.pack-skipped"),
            "(plain product)" => words.Text("import.workbook.rules.default.plain-product"),
            _ => used,
        };

    /// <summary>The <c>; </c>-joined problem keys, each put into words.</summary>
    private static string Describe(string keys, ImportWorkbookWords words) =>
        keys.Length == 0 ? string.Empty : string.Join("; ", keys.Split("; ", StringSplitOptions.RemoveEmptyEntries).Select(words.Text));

    /// <summary>The index of the last column called <paramref name="name"/>, or -1 if there is none.</summary>
    private static int LastIndexOf(IReadOnlyList<string> header, string name)
    {
        for (int index = header.Count - 1; index >= 0; index--)
        {
            if (string.Equals(header[index], name, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>Serialises the workbook in memory.</summary>
    private static byte[] Write(XlsxWorkbook workbook)
    {
        using MemoryStream stream = new();
        // The stream is read with ToArray after writing, which works regardless of the stream's
        // position.
        Xlsx.WriteWorkbook(stream, workbook);
        return stream.ToArray();
    }
}
