/*
 * Builds an .xlsx workbook as a zip of SpreadsheetML parts, from one sheet or from a workbook of
 * several, using only the framework's zip and XML writers. Both public writers hand their sheets
 * to WritePackage, which writes the content types, the package and workbook relationships, the
 * workbook, the styles and one part per sheet. The part names, relationship ids and sheet ids are
 * all built from the same one-based tab number in several places, so they must stay in step.
 * Styles writes one cell format per XlsxCellStyle value, and Cell writes the style's integer as
 * the format index, which ties the enum's order to the format table's order. All text reaching the
 * XML passes through XmlText, and every number or id is formatted in the invariant culture.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace TalroVia.Core.Interchange;

/// <summary>
/// The shared SpreadsheetML serialiser: writes an <c>.xlsx</c> package from sheets of
/// <see cref="XlsxCell"/>s with nothing but the framework's zip and XML writers. Text is written
/// as inline strings, numbers as typed numeric cells in the invariant culture, and each
/// <see cref="XlsxCellStyle"/> as one cell format.
/// </summary>
public static class Xlsx
{
    /// <summary>The most characters a sheet name may have.</summary>
    public const int MaximumSheetNameLength = 31;

    /// <summary>
    /// These are the standard Office Open XML namespaces. A reader matches them exactly, so they
    /// must be written character for character.
    /// </summary>
    private const string MainNamespace = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string RelationshipNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string PackageRelationshipNamespace = "http://schemas.openxmlformats.org/package/2006/relationships";
    private const string ContentTypesNamespace = "http://schemas.openxmlformats.org/package/2006/content-types";

    /// <summary>The first custom number format id; lower ids are the built-in formats.</summary>
    private const int MoneyFormatId = 164;

    /// <summary>The built-in <c>#,##0</c> format.</summary>
    private const int WholeNumberFormatId = 3;

    /// <summary>The money decimals of a workbook that does not name its own.</summary>
    private const int DefaultMoneyDecimals = 2;

    /// <summary>The characters a sheet name cannot hold.</summary>
    private static readonly char[] ForbiddenInSheetName = [':', '\\', '/', '?', '*', '[', ']'];

    /// <summary>Writes one sheet as a workbook, its money cells carrying the sheet's money decimals.</summary>
    public static void Write(Stream destination, XlsxSheet sheet)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(sheet);
        // The single sheet's name goes through SheetName here, so a name with forbidden characters
        // or over 31 characters is made acceptable before it is written.
        var only = new XlsxWorksheet(SheetName(sheet.Name), sheet.ColumnWidths, sheet.Rows);
        // Money decimals are clamped to 0..4, so a sheet asking for 6 gets "#,##0.0000" and one
        // asking for -1 gets "#,##0". Frozen rows are 0, so this path never writes a frozen pane.
        WritePackage(destination, [only], frozenRows: 0, Math.Clamp(sheet.MoneyDecimals, 0, 4));
    }

    /// <summary>Writes a workbook of several sheets, in tab order.</summary>
    public static void WriteWorkbook(Stream destination, XlsxWorkbook workbook)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(workbook);
        // An empty workbook is refused before anything is written to the destination stream.
        if (workbook.Sheets.Count == 0)
        {
            throw new ArgumentException("A workbook needs at least one sheet.", nameof(workbook));
        }

        // A negative frozen-row count is treated as none. The money format always takes two
        // decimals on this path, whatever the sheets hold.
        WritePackage(destination, workbook.Sheets, Math.Max(0, workbook.FrozenRows), DefaultMoneyDecimals);
    }

    /// <summary>The letters of a zero-based column: 0 is <c>A</c>, 25 is <c>Z</c>, 26 is <c>AA</c>.</summary>
    public static string ColumnLetters(int column)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(column);
        var letters = new StringBuilder(3);
        // Bijective base 26: there is no zero digit, so each step takes one off before dividing.
        for (var rest = column + 1; rest > 0; rest = (rest - 1) / 26)
        {
            // Each letter is inserted at the front, so the least significant letter, found first,
            // ends up last.
            letters.Insert(0, (char)('A' + (rest - 1) % 26));
        }

        return letters.ToString();
    }

    /// <summary>
    /// A name a spreadsheet accepts for a tab: the characters it forbids become hyphens, apostrophes
    /// are dropped from either end, and the name is cut to <see cref="MaximumSheetNameLength"/>. A name
    /// left blank becomes <c>Sheet</c>.
    /// </summary>
    public static string SheetName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var cleaned = new StringBuilder(name.Length);
        foreach (var character in name)
        {
            // Both forbidden characters and control characters become hyphens. For example,
            // "Q1/Q2: Sales" becomes "Q1-Q2- Sales".
            cleaned.Append(Array.IndexOf(ForbiddenInSheetName, character) >= 0 || char.IsControl(character) ? '-' : character);
        }

        // Whitespace is trimmed before apostrophes, so only apostrophes that end up at the very
        // ends after that trim are removed.
        var text = cleaned.ToString().Trim().Trim('\'');
        if (text.Length > MaximumSheetNameLength)
        {
            // A surrogate pair is never split across the cut.
            var cut = char.IsHighSurrogate(text[MaximumSheetNameLength - 1]) ? MaximumSheetNameLength - 1 : MaximumSheetNameLength;
            // The cut can expose trailing whitespace or an apostrophe, so both are trimmed again.
            // A high surrogate at position 30 would otherwise be left alone without its low half.
            text = text[..cut].TrimEnd().TrimEnd('\'');
        }

        // A name that was empty, or that trimmed away to nothing, is written as "Sheet".
        return text.Length == 0 ? "Sheet" : text;
    }

    private static void WritePackage(Stream destination, IReadOnlyList<XlsxWorksheet> sheets, int frozenRows, int moneyDecimals)
    {
        // leaveOpen keeps the caller's stream usable after the archive is disposed. Disposing the
        // archive when this method ends is what writes the zip's central directory, so the stream
        // holds a complete file only once this method returns.
        using var package = new ZipArchive(destination, ZipArchiveMode.Create, leaveOpen: true);
        // Each part name here must match an Override in ContentTypes or a Default extension there,
        // and the relationship targets written below.
        Part(package, "[Content_Types].xml", writer => ContentTypes(writer, sheets.Count));
        Part(package, "_rels/.rels", PackageRelationships);
        Part(package, "xl/workbook.xml", writer => Workbook(writer, sheets));
        Part(package, "xl/_rels/workbook.xml.rels", writer => WorkbookRelationships(writer, sheets.Count));
        Part(package, "xl/styles.xml", writer => Styles(writer, moneyDecimals));
        for (var index = 0; index < sheets.Count; index++)
        {
            var sheet = sheets[index];
            // Sheet parts are numbered from 1. This numbering must match the overrides in
            // ContentTypes, the targets in WorkbookRelationships and the r:id values written by
            // Workbook.
            Part(package, $"xl/worksheets/sheet{index + 1}.xml", writer => Worksheet(writer, sheet, frozenRows));
        }
    }

    private static void Part(ZipArchive package, string name, Action<XmlWriter> write)
    {
        var entry = package.CreateEntry(name, CompressionLevel.Optimal);
        using var stream = entry.Open();
        var settings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            Indent = false,
        };
        // The writer is declared after the entry stream, so it is disposed first and flushes its
        // buffered XML into the entry before that stream closes.
        using var writer = XmlWriter.Create(stream, settings);
        writer.WriteStartDocument(standalone: true);
        write(writer);
        writer.WriteEndDocument();
    }

    private static void ContentTypes(XmlWriter writer, int sheetCount)
    {
        writer.WriteStartElement("Types", ContentTypesNamespace);
        // The two Default entries cover every .rels and .xml part by extension. The workbook, the
        // styles and each sheet also need an Override giving their specific content type, which
        // the generic xml Default would not.
        Default(writer, "rels", "application/vnd.openxmlformats-package.relationships+xml");
        Default(writer, "xml", "application/xml");
        Override(writer, "/xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml");
        Override(writer, "/xl/styles.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml");
        for (var index = 1; index <= sheetCount; index++)
        {
            Override(writer, $"/xl/worksheets/sheet{index}.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml");
        }

        writer.WriteEndElement();

        static void Default(XmlWriter writer, string extension, string type)
        {
            writer.WriteStartElement("Default", ContentTypesNamespace);
            writer.WriteAttributeString("Extension", extension);
            writer.WriteAttributeString("ContentType", type);
            writer.WriteEndElement();
        }

        static void Override(XmlWriter writer, string part, string type)
        {
            writer.WriteStartElement("Override", ContentTypesNamespace);
            writer.WriteAttributeString("PartName", part);
            writer.WriteAttributeString("ContentType", type);
            writer.WriteEndElement();
        }
    }

    private static void PackageRelationships(XmlWriter writer)
    {
        writer.WriteStartElement("Relationships", PackageRelationshipNamespace);
        // The package's only relationship points at the workbook as the main document, with a
        // target relative to the package root.
        Relationship(writer, "rId1", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument", "xl/workbook.xml");
        writer.WriteEndElement();
    }

    private static void WorkbookRelationships(XmlWriter writer, int sheetCount)
    {
        writer.WriteStartElement("Relationships", PackageRelationshipNamespace);
        for (var index = 1; index <= sheetCount; index++)
        {
            // Targets here are relative to the xl folder that holds workbook.xml, so
            // "worksheets/sheet1.xml" names xl/worksheets/sheet1.xml.
            Relationship(writer, Invariant($"rId{index}"), "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet", Invariant($"worksheets/sheet{index}.xml"));
        }

        // The styles come after the sheets, so a sheet's relationship id is its tab number.
        Relationship(writer, Invariant($"rId{sheetCount + 1}"), "http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles", "styles.xml");
        writer.WriteEndElement();
    }

    private static void Relationship(XmlWriter writer, string id, string type, string target)
    {
        writer.WriteStartElement("Relationship", PackageRelationshipNamespace);
        writer.WriteAttributeString("Id", id);
        writer.WriteAttributeString("Type", type);
        writer.WriteAttributeString("Target", target);
        writer.WriteEndElement();
    }

    private static void Workbook(XmlWriter writer, IReadOnlyList<XlsxWorksheet> sheets)
    {
        writer.WriteStartElement("workbook", MainNamespace);
        // Declaring the relationship namespace under the prefix r on the root lets each sheet's id
        // attribute below be written as r:id.
        writer.WriteAttributeString("xmlns", "r", null, RelationshipNamespace);

        // The active tab is the first one shown, so the workbook never opens on a hidden sheet.
        var active = 0;
        for (var index = 0; index < sheets.Count; index++)
        {
            if (!sheets[index].Hidden)
            {
                // When every sheet is hidden, no index is found and tab 0 stays active.
                active = index;
                break;
            }
        }

        writer.WriteStartElement("bookViews", MainNamespace);
        writer.WriteStartElement("workbookView", MainNamespace);
        writer.WriteAttributeString("activeTab", Invariant($"{active}"));
        // firstSheet, the first tab shown in the tab bar, is set to the same index so the active
        // tab is not scrolled out of view.
        writer.WriteAttributeString("firstSheet", Invariant($"{active}"));
        writer.WriteEndElement();
        writer.WriteEndElement();

        writer.WriteStartElement("sheets", MainNamespace);
        for (var index = 0; index < sheets.Count; index++)
        {
            writer.WriteStartElement("sheet", MainNamespace);
            // The name is stripped of characters XML 1.0 cannot carry before it is written.
            writer.WriteAttributeString("name", XmlText(sheets[index].Name));
            // sheetId and the r:id below both use the one-based tab number, matching the rId{n}
            // targets in WorkbookRelationships.
            writer.WriteAttributeString("sheetId", Invariant($"{index + 1}"));
            if (sheets[index].Hidden)
            {
                writer.WriteAttributeString("state", "hidden");
            }

            writer.WriteAttributeString("id", RelationshipNamespace, Invariant($"rId{index + 1}"));
            writer.WriteEndElement();
        }

        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    /// <summary>
    /// The cell formats, one per <see cref="XlsxCellStyle"/> value, in the enum's order. Every format is
    /// unlocked, so a protected sheet still takes typing; only its dropdown rules are held.
    /// </summary>
    private static void Styles(XmlWriter writer, int moneyDecimals)
    {
        writer.WriteStartElement("styleSheet", MainNamespace);

        writer.WriteStartElement("numFmts", MainNamespace);
        // Only the money format needs declaring, under id 164. Whole numbers use built-in id 3,
        // which needs no entry.
        writer.WriteAttributeString("count", "1");
        writer.WriteStartElement("numFmt", MainNamespace);
        writer.WriteAttributeString("numFmtId", Invariant($"{MoneyFormatId}"));
        // With 2 decimals the code reads "#,##0.00"; with 0 it is "#,##0", with no decimal point.
        writer.WriteAttributeString("formatCode", moneyDecimals > 0 ? "#,##0." + new string('0', moneyDecimals) : "#,##0");
        writer.WriteEndElement();
        writer.WriteEndElement();

        // Fonts: 0 regular, 1 bold, 2 bold italic, 3 italic, 4 grey italic.
        writer.WriteStartElement("fonts", MainNamespace);
        // The count is written as a literal and must be changed whenever a Font call is added or
        // removed below.
        writer.WriteAttributeString("count", "5");
        Font(writer, bold: false, italic: false, grey: false);
        Font(writer, bold: true, italic: false, grey: false);
        Font(writer, bold: true, italic: true, grey: false);
        Font(writer, bold: false, italic: true, grey: false);
        Font(writer, bold: false, italic: true, grey: true);
        writer.WriteEndElement();

        // Fills: 0 and 1 are the two the format reserves; 2 heading, 3 required heading, 4 note.
        writer.WriteStartElement("fills", MainNamespace);
        // As with fonts, this literal count must track the Fill calls, and custom fills start at
        // id 2.
        writer.WriteAttributeString("count", "5");
        Fill(writer, "none", null);
        Fill(writer, "gray125", null);
        Fill(writer, "solid", "FFD9E1F2");
        Fill(writer, "solid", "FFF8CBAD");
        Fill(writer, "solid", "FFFFF2CC");
        writer.WriteEndElement();

        writer.WriteStartElement("borders", MainNamespace);
        // There is one border with every side empty, which each cell format references as border
        // 0.
        writer.WriteAttributeString("count", "1");
        writer.WriteStartElement("border", MainNamespace);
        foreach (var side in new[] { "left", "right", "top", "bottom", "diagonal" })
        {
            writer.WriteElementString(side, MainNamespace, string.Empty);
        }

        writer.WriteEndElement();
        writer.WriteEndElement();

        writer.WriteStartElement("cellStyleXfs", MainNamespace);
        writer.WriteAttributeString("count", "1");
        // This single master format is what every cell format points to through xfId 0.
        writer.WriteStartElement("xf", MainNamespace);
        writer.WriteAttributeString("numFmtId", "0");
        writer.WriteAttributeString("fontId", "0");
        writer.WriteAttributeString("fillId", "0");
        writer.WriteAttributeString("borderId", "0");
        writer.WriteEndElement();
        writer.WriteEndElement();

        (int NumberFormat, int Font, int Fill, bool Wrap, bool Top)[] formats =
        [
            (0, 0, 0, false, false),                    // Plain
            (0, 1, 2, false, false),                    // Header
            (0, 1, 3, false, false),                    // RequiredHeader
            (0, 2, 4, false, false),                    // NoteHeader
            (0, 3, 0, true, false),                     // Note
            (0, 0, 0, true, false),                     // BodyText
            (0, 1, 0, false, false),                    // FieldName
            (0, 0, 0, true, true),                      // Description
            (0, 4, 0, false, false),                    // UnitsSample
            (MoneyFormatId, 0, 0, false, false),        // Money
            (WholeNumberFormatId, 0, 0, false, false),  // Number
        ];
        // A tuple's position is its cell format id, and Cell writes (int)cell.Style as that id. A
        // new XlsxCellStyle value therefore needs a tuple at the same position; Money, the tenth
        // entry, takes format 164.
        writer.WriteStartElement("cellXfs", MainNamespace);
        writer.WriteAttributeString("count", Invariant($"{formats.Length}"));
        foreach (var (numberFormat, font, fill, wrap, top) in formats)
        {
            writer.WriteStartElement("xf", MainNamespace);
            writer.WriteAttributeString("numFmtId", Invariant($"{numberFormat}"));
            writer.WriteAttributeString("fontId", Invariant($"{font}"));
            writer.WriteAttributeString("fillId", Invariant($"{fill}"));
            writer.WriteAttributeString("borderId", "0");
            writer.WriteAttributeString("xfId", "0");
            // The apply flags are written only where a part differs from the defaults, so Plain
            // carries no flag but protection.
            if (numberFormat != 0) writer.WriteAttributeString("applyNumberFormat", "1");
            if (font != 0) writer.WriteAttributeString("applyFont", "1");
            if (fill != 0) writer.WriteAttributeString("applyFill", "1");
            if (wrap) writer.WriteAttributeString("applyAlignment", "1");
            // Protection is applied on every format, since each one unlocks its cells.
            writer.WriteAttributeString("applyProtection", "1");
            if (wrap)
            {
                writer.WriteStartElement("alignment", MainNamespace);
                writer.WriteAttributeString("wrapText", "1");
                // Top alignment is written only inside the wrap block, so a tuple with Top set but
                // Wrap clear gets none. Only Description sets both.
                if (top) writer.WriteAttributeString("vertical", "top");
                writer.WriteEndElement();
            }

            writer.WriteStartElement("protection", MainNamespace);
            writer.WriteAttributeString("locked", "0");
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        writer.WriteEndElement();

        writer.WriteStartElement("cellStyles", MainNamespace);
        writer.WriteAttributeString("count", "1");
        writer.WriteStartElement("cellStyle", MainNamespace);
        writer.WriteAttributeString("name", "Normal");
        writer.WriteAttributeString("xfId", "0");
        writer.WriteAttributeString("builtinId", "0");
        writer.WriteEndElement();
        writer.WriteEndElement();

        writer.WriteEndElement();

        static void Font(XmlWriter writer, bool bold, bool italic, bool grey)
        {
            writer.WriteStartElement("font", MainNamespace);
            if (bold) writer.WriteElementString("b", MainNamespace, string.Empty);
            if (italic) writer.WriteElementString("i", MainNamespace, string.Empty);
            writer.WriteStartElement("sz", MainNamespace);
            writer.WriteAttributeString("val", "11");
            writer.WriteEndElement();
            if (grey)
            {
                writer.WriteStartElement("color", MainNamespace);
                // Only the font built with grey set carries a colour element; the others keep the
                // default colour.
                writer.WriteAttributeString("rgb", "FF808080");
                writer.WriteEndElement();
            }

            writer.WriteStartElement("name", MainNamespace);
            writer.WriteAttributeString("val", "Calibri");
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        static void Fill(XmlWriter writer, string pattern, string? colour)
        {
            writer.WriteStartElement("fill", MainNamespace);
            writer.WriteStartElement("patternFill", MainNamespace);
            writer.WriteAttributeString("patternType", pattern);
            if (colour is not null)
            {
                writer.WriteStartElement("fgColor", MainNamespace);
                writer.WriteAttributeString("rgb", colour);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
            writer.WriteEndElement();
        }
    }

    private static void Worksheet(XmlWriter writer, XlsxWorksheet sheet, int frozenRows)
    {
        writer.WriteStartElement("worksheet", MainNamespace);
        writer.WriteAttributeString("xmlns", "r", null, RelationshipNamespace);

        writer.WriteStartElement("sheetViews", MainNamespace);
        writer.WriteStartElement("sheetView", MainNamespace);
        writer.WriteAttributeString("workbookViewId", "0");
        // A pane is written only when the sheet opts in and the caller asked for frozen rows. With
        // frozenRows 1, the split falls after row 1 and the scrolling pane starts at A2.
        if (sheet.Frozen && frozenRows > 0)
        {
            writer.WriteStartElement("pane", MainNamespace);
            writer.WriteAttributeString("ySplit", Invariant($"{frozenRows}"));
            writer.WriteAttributeString("topLeftCell", Invariant($"A{frozenRows + 1}"));
            writer.WriteAttributeString("activePane", "bottomLeft");
            writer.WriteAttributeString("state", "frozen");
            writer.WriteEndElement();
        }

        writer.WriteEndElement();
        writer.WriteEndElement();

        writer.WriteStartElement("sheetFormatPr", MainNamespace);
        writer.WriteAttributeString("defaultRowHeight", "15");
        writer.WriteEndElement();

        // Only the widths set are written; a column of zero or less keeps the default width.
        var widths = sheet.ColumnWidths ?? [];
        // When no width is positive, the cols element is left out entirely rather than written
        // empty.
        if (widths.Any(width => width > 0))
        {
            writer.WriteStartElement("cols", MainNamespace);
            for (var index = 0; index < widths.Count; index++)
            {
                if (widths[index] <= 0)
                {
                    continue;
                }

                writer.WriteStartElement("col", MainNamespace);
                // Column numbers here are one-based, so the width at index 0 applies to column A
                // alone.
                writer.WriteAttributeString("min", Invariant($"{index + 1}"));
                writer.WriteAttributeString("max", Invariant($"{index + 1}"));
                // The invariant culture keeps a dot as the decimal separator, which the XML
                // requires.
                writer.WriteAttributeString("width", widths[index].ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("customWidth", "1");
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        writer.WriteStartElement("sheetData", MainNamespace);
        for (var row = 0; row < sheet.Rows.Count; row++)
        {
            // A null row is still written as an empty row element, so it takes up its row number
            // like any other.
            var cells = sheet.Rows[row] ?? [];
            writer.WriteStartElement("row", MainNamespace);
            writer.WriteAttributeString("r", Invariant($"{row + 1}"));
            for (var column = 0; column < cells.Count; column++)
            {
                // For zero-based column 2 in row 0, the reference is "C1".
                Cell(writer, cells[column], ColumnLetters(column) + Invariant($"{row + 1}"));
            }

            writer.WriteEndElement();
        }

        writer.WriteEndElement();

        if (sheet.ProtectValidations)
        {
            // Every cell format is unlocked, so the protection holds the dropdown rules and the
            // sheet's shape while the cells still take typing.
            writer.WriteStartElement("sheetProtection", MainNamespace);
            // sheet="1" switches protection on, and objects and scenarios are protected too. The
            // four attributes set to 0 leave column and row formatting, sorting and filtering open
            // while the sheet is protected.
            writer.WriteAttributeString("sheet", "1");
            writer.WriteAttributeString("objects", "1");
            writer.WriteAttributeString("scenarios", "1");
            writer.WriteAttributeString("formatColumns", "0");
            writer.WriteAttributeString("formatRows", "0");
            writer.WriteAttributeString("sort", "0");
            writer.WriteAttributeString("autoFilter", "0");
            writer.WriteEndElement();
        }

        if (sheet.Validations is { Count: > 0 } validations)
        {
            writer.WriteStartElement("dataValidations", MainNamespace);
            writer.WriteAttributeString("count", Invariant($"{validations.Count}"));
            foreach (var validation in validations)
            {
                var letters = ColumnLetters(validation.Column);
                writer.WriteStartElement("dataValidation", MainNamespace);
                writer.WriteAttributeString("type", "list");
                // Blank cells pass the rule. showErrorMessage makes the spreadsheet reject other
                // typed values with its error message.
                writer.WriteAttributeString("allowBlank", "1");
                writer.WriteAttributeString("showErrorMessage", "1");
                // Validation rows are zero-based like the sheet's rows. Column 1 from row 1 to row
                // 200 becomes "B2:B201".
                writer.WriteAttributeString("sqref", Invariant($"{letters}{validation.FirstRow + 1}:{letters}{validation.LastRow + 1}"));
                // The list formula goes through the same XML filtering as cell text.
                writer.WriteElementString("formula1", MainNamespace, XmlText(validation.Formula));
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        writer.WriteEndElement();
    }

    /// <summary>
    /// One cell: a number as a typed numeric cell, text as an inline string, and an empty cell only
    /// when it carries a style to show.
    /// </summary>
    private static void Cell(XmlWriter writer, XlsxCell cell, string reference)
    {
        var hasText = !string.IsNullOrEmpty(cell.Text);
        // An empty Plain cell is skipped altogether. A styled empty cell is still written so its
        // fill, font or number format shows.
        if (cell.Value is null && !hasText && cell.Style == XlsxCellStyle.Plain)
        {
            return;
        }

        writer.WriteStartElement("c", MainNamespace);
        writer.WriteAttributeString("r", reference);
        // Plain is format 0, the default, so it needs no s attribute.
        if (cell.Style != XlsxCellStyle.Plain)
        {
            writer.WriteAttributeString("s", Invariant($"{(int)cell.Style}"));
        }

        // A number wins when a cell holds both a number and text. With no t attribute, the cell is
        // read as numeric.
        if (cell.Value is { } number)
        {
            writer.WriteElementString("v", MainNamespace, number.ToString(CultureInfo.InvariantCulture));
        }
        else if (hasText)
        {
            // The t attribute must be written before the is child element, because XmlWriter
            // accepts attributes only before an element's content.
            writer.WriteAttributeString("t", "inlineStr");
            writer.WriteStartElement("is", MainNamespace);
            writer.WriteStartElement("t", MainNamespace);
            // xml:space="preserve" keeps leading and trailing spaces that a reader could otherwise
            // drop.
            writer.WriteAttributeString("xml", "space", null, "preserve");
            writer.WriteString(XmlText(cell.Text!));
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        writer.WriteEndElement();
    }

    /// <summary>The text without the characters XML 1.0 cannot carry, such as most control characters.</summary>
    private static string XmlText(string text)
    {
        // The first pass looks for a character XML cannot carry. When none is found, the original
        // string is returned with no allocation.
        var index = 0;
        while (index < text.Length && IsXmlCharacterAt(text, index, out var width))
        {
            index += width;
        }

        if (index == text.Length)
        {
            return text;
        }

        var kept = new StringBuilder(text.Length);
        for (var at = 0; at < text.Length;)
        {
            if (IsXmlCharacterAt(text, at, out var width))
            {
                kept.Append(text, at, width);
                at += width;
            }
            else
            {
                at++;
            }
        }

        return kept.ToString();
    }

    private static bool IsXmlCharacterAt(string text, int index, out int width)
    {
        width = 1;
        var character = text[index];
        // A high surrogate followed by a low surrogate forms one supplementary character, which
        // XML 1.0 allows, so the pair is kept together with width 2.
        if (char.IsHighSurrogate(character) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
        {
            width = 2;
            return true;
        }

        // Any other char, including an unpaired surrogate, is judged alone. XmlConvert.IsXmlChar
        // refuses surrogates and the control characters XML 1.0 excludes, while tab, line feed and
        // carriage return pass.
        return XmlConvert.IsXmlChar(character);
    }

    /// <summary>
    /// Routing every interpolated id, row number and reference through the invariant culture makes
    /// the XML the same whatever culture the process runs under.
    /// </summary>
    private static string Invariant(FormattableString text) => FormattableString.Invariant(text);
}
