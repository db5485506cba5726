using System.Globalization;
using TalroVia.Core.Editions;
using TalroVia.Core.Interchange;

namespace TalroVia.Application.Interchange.Products;

/// <summary>The hidden lists behind the spreadsheet's pickers: each
/// <b>validated</b> column's choices sit in their own column of a separate
/// worksheet.</summary>
/// <remarks>The rows are the same choices the reader validates against, so
/// a picker offers exactly what the import accepts. A column that is not
/// validated gets no list.</remarks>
[EditionFeature(Feature.ProductCatalog)]
internal sealed class ImportListsLayout
{
    /// <summary>One list column per validated column, across the six list columns.</summary>
    private const int UnitColumn = 0, TypeColumn = 1, OnExpiryColumn = 2, SerialColumn = 3,
        ColourColumn = 4, DeviceTypeColumn = 5;

    /// <summary>
    /// Widths follow the list columns in order: unit, type, on-expiry, serial, colour, device type.
    /// </summary>
    private static readonly decimal[] ListWidths = [16, 16, 16, 16, 14, 18];

    private readonly string sheetName;
    private readonly string[][] lists;

    internal ImportListsLayout(string sheetName, ImportSnapshot snapshot)
    {
        this.sheetName = sheetName;
        // The order of these arrays must match the column constants above, since RangeOf and
        // ToSheet index them by position.
        lists =
        [
            // The picker offers the unit's abbreviation, or its code when it has none.
            snapshot.Units.Where(unit => !unit.IsArchived)
                .Select(unit => unit.Abbreviation.Length > 0 ? unit.Abbreviation : unit.Code).ToArray(),
            ProductImportVocabulary.TypeChoices.ToArray(),
            ProductImportVocabulary.OnExpiryChoices.ToArray(),
            ProductImportVocabulary.SerialCaptureChoices.ToArray(),
            ProductImportVocabulary.TileColourCodes.ToArray(),
            ProductImportVocabulary.DeviceTypeChoices.ToArray()
        ];
    }

    /// <summary>The validation formula for a <b>validated</b> column, or
    /// <c>null</c> for a free one.</summary>
    internal string? FormulaFor(ProductImportColumn column) => column.Kind switch
    {
        ProductImportColumnKind.YesNo => "\"" + string.Join(',', ProductImportVocabulary.YesNoChoices) + "\"",
        ProductImportColumnKind.Unit => RangeOf(UnitColumn),
        ProductImportColumnKind.Colour => RangeOf(ColourColumn),
        ProductImportColumnKind.Enum => column.Name switch
        {
            "type" => RangeOf(TypeColumn),
            "on_expiry" => RangeOf(OnExpiryColumn),
            "serial_capture" => RangeOf(SerialColumn),
            "device_type" => RangeOf(DeviceTypeColumn),
            _ => null
        },
        _ => null
    };

    /// <summary>The list columns as a worksheet — rows padded to the longest list.</summary>
    internal XlsxWorksheet ToSheet()
    {
        // At least one row, so Max never sees only empty lists yielding zero rows; an empty sheet
        // would leave every range pointing at row 1 anyway.
        var longest = Math.Max(1, lists.Max(list => list.Length));
        var rows = new List<IReadOnlyList<XlsxCell>>(longest);
        for (var row = 0; row < longest; row++)
        {
            var cells = new List<XlsxCell>(lists.Length);
            foreach (var list in lists)
            {
                // A shorter list gets blank cells below its last choice, so every row has one cell
                // per list column.
                cells.Add(ImportCells.Text(row < list.Length ? list[row] : null, XlsxCellStyle.Default));
            }

            rows.Add(cells);
        }

        return new XlsxWorksheet(sheetName, ListWidths, rows);
    }

    private string RangeOf(int column)
    {
        var letter = Xlsx.ColumnLetters(column);
        // At least one row, or the range would be empty.
        var rows = Math.Max(1, lists[column].Length);
        // The sheet name is quoted and its apostrophes doubled, so a name like O'Brien's lists
        // becomes 'O''Brien''s lists'.
        var reference = $"'{sheetName.Replace("'", "''", StringComparison.Ordinal)}'";
        // Absolute references keep the range fixed when the rule is applied across a column, e.g.
        // 'Lists'!$A$1:$A$12 for twelve units.
        return string.Create(CultureInfo.InvariantCulture, $"{reference}!${letter}$1:${letter}${rows}");
    }
}
