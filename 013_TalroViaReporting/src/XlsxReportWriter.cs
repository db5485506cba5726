/*
 * Builds a one-sheet .xlsx workbook from a ReportSheet and writes it to the caller's stream. Write
 * first adds the workbook and stylesheet parts. It then streams the worksheet XML through an
 * OpenXmlWriter in this order: title, coverage lines, generated-at text, a blank row, headings,
 * body rows with progress, optional totals, then warnings after another blank row. The Workbook
 * element is created only after the worksheet part is finished, because the Workbook refers to
 * that part by its relationship id.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;

namespace TalroVia.Reporting;

/// <summary>
/// Writes the OOXML SpreadsheetML workbook contract. The
/// writer always emits non-shared inline strings, bold heading
/// styling, and workbook number formats:
/// <c>#,##0.00</c> (id <c>164</c>) and <c>0.0%</c> (id <c>165</c>).
/// The workbook contains no drawings.
/// A worksheet with no body rows still receives a valid sheet data
/// part.
/// </summary>
[EditionFeature(Feature.ReportExcel)]
public sealed class XlsxReportWriter : IReportWriter
{
    /// <summary>
    /// Custom format ids start at 164 because SpreadsheetML reserves the lower ids for built-in
    /// number formats.
    /// </summary>
    private const uint MoneyFormatId = 164;

    private const uint PercentFormatId = 165;

    /// <summary>
    /// The four style constants are positions in the CellFormats list built by Styles, so
    /// reordering that list changes which format each constant selects.
    /// </summary>
    private const uint GeneralStyle = 0;

    private const uint HeadingStyle = 1;

    private const uint MoneyStyle = 2;

    private const uint PercentStyle = 3;

    /// <inheritdoc />
    public string Extension => ".xlsx";

    /// <inheritdoc />
    public ReportFormat Format => ReportFormat.Spreadsheet;

    /// <inheritdoc />
    public void Write(
        ReportSheet sheet, Stream destination,
        IProgress<int> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(destination);
        using SpreadsheetDocument document = SpreadsheetDocument.Create(
            destination, SpreadsheetDocumentType.Workbook);
        WorkbookPart workbookPart = document.AddWorkbookPart();
        WorkbookStylesPart stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
        stylesPart.Stylesheet = Styles();
        stylesPart.Stylesheet.Save();
        WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
        // The worksheet is written as a stream of elements, so each WriteStartElement must be
        // closed by a matching WriteEndElement in nesting order.
        OpenXmlWriter writer = OpenXmlWriter.Create(worksheetPart);
        try
        {
            writer.WriteStartElement(new Worksheet());
            writer.WriteStartElement(new SheetData());
            WriteTextRow(writer, sheet.Title);
            foreach (string coverage in sheet.Coverage)
            {
                WriteTextRow(writer, coverage);
            }

            WriteTextRow(writer, sheet.GeneratedAtText);
            // The blank row separates the preamble from the table.
            WriteTextRow(writer, string.Empty);
            WriteHeadingRow(writer, sheet);
            // Only body rows are counted, so the last progress value equals the number of body
            // rows; totals and warnings are never reported.
            int generated = 0;
            foreach (ReportRow row in sheet.Body)
            {
                // Cancellation is checked only between body rows, not during the preamble, totals
                // or warnings.
                cancellationToken.ThrowIfCancellationRequested();
                WriteBodyRow(writer, sheet, row);
                // The pre-increment means the first row reports 1.
                progress?.Report(++generated);
            }

            // Totals use the same column typing as body rows, so a Money total gets the money
            // format.
            if (sheet.Totals is ReportRow totals)
            {
                WriteBodyRow(writer, sheet, totals);
            }

            if (sheet.Warnings.Count > 0)
            {
                WriteTextRow(writer, string.Empty);
                foreach (string warning in sheet.Warnings)
                {
                    WriteTextRow(writer, warning);
                }
            }

            // These calls close SheetData and then Worksheet, so an empty body still yields a
            // valid sheet data element.
            writer.WriteEndElement();
            writer.WriteEndElement();
            // The finally block disposes the writer even when cancellation or a row throws partway
            // through.
            writer.Close();
        }
        finally
        {
            writer.Dispose();
        }

        workbookPart.Workbook = new Workbook(
            new Sheets(new Sheet
            {
                Id = workbookPart.GetIdOfPart(worksheetPart),
                SheetId = 1,
                Name = SheetName(sheet.Title)
            }));
        workbookPart.Workbook.Save();
    }

    /// <summary>
    /// Keeps the first 31 characters, replaces each of / \ ? * : [ ] with a space, and then trims,
    /// falling back to "Report" when nothing is left. For example, "Q1/Q2 [draft]" becomes "Q1 Q2
    /// draft". Truncation happens before trimming, so a title with leading spaces can end up with
    /// fewer than 31 characters.
    /// </summary>
    private static string SheetName(string title)
    {
        char[] chars = new char[Math.Min(title.Length, 31)];
        for (int index = 0; index < chars.Length; index++)
        {
            char character = title[index];
            chars[index] = character is '/' or '\\' or '?' or '*'
                or ':' or '[' or ']' ? ' ' : character;
        }

        string name = new(chars);
        name = name.Trim();
        return name.Length == 0 ? "Report" : name;
    }

    /// <summary>
    /// Each cell is written without a cell reference, so its column is implied by its position
    /// within the row.
    /// </summary>
    private static void WriteTextRow(OpenXmlWriter writer, string text)
    {
        writer.WriteStartElement(new Row());
        WriteInlineString(writer, text, GeneralStyle);
        writer.WriteEndElement();
    }

    private static void WriteHeadingRow(OpenXmlWriter writer, ReportSheet sheet)
    {
        writer.WriteStartElement(new Row());
        foreach (ReportColumn column in sheet.Headings)
        {
            WriteInlineString(writer, column.Heading, HeadingStyle);
        }

        writer.WriteEndElement();
    }

    private static void WriteBodyRow(
        OpenXmlWriter writer, ReportSheet sheet, ReportRow row)
    {
        writer.WriteStartElement(new Row());
        for (int index = 0; index < row.Values.Count; index++)
        {
            ReportCell cell = row.Values[index];
            // The column kind comes from the heading at the same index, and values beyond the last
            // heading are treated as Text.
            ReportCellKind kind = index < sheet.Headings.Count
                ? sheet.Headings[index].Kind : ReportCellKind.Text;
            // A number is written only when Number has a value and the column is not Text or Date.
            // A Percent value of 0.125 is stored as 0.125 and shown as 12.5%.
            if (cell.Number is decimal number
                && kind is not (ReportCellKind.Text or ReportCellKind.Date))
            {
                WriteNumber(writer, number, StyleFor(kind));
            }
            else
            {
                WriteInlineString(writer, cell.Text, GeneralStyle);
            }
        }

        writer.WriteEndElement();
    }

    private static uint StyleFor(ReportCellKind kind) => kind switch
    {
        ReportCellKind.Money => MoneyStyle,
        ReportCellKind.Percent => PercentStyle,
        _ => GeneralStyle,
    };

    private static void WriteInlineString(OpenXmlWriter writer, string text, uint style)
    {
        writer.WriteStartElement(new Cell
        {
            DataType = CellValues.InlineString,
            StyleIndex = style
        });
        // A null text is written as an empty string.
        writer.WriteElement(new InlineString(new Text(text ?? string.Empty)));
        writer.WriteEndElement();
    }

    private static void WriteNumber(OpenXmlWriter writer, decimal value, uint style)
    {
        writer.WriteStartElement(new Cell
        {
            DataType = CellValues.Number,
            StyleIndex = style
        });
        // Invariant culture and up to 28 optional fraction digits give a plain value with a dot
        // separator, such as 1234.50m written as "1234.5".
        writer.WriteElement(new CellValue(
            value.ToString("0.############################",
                System.Globalization.CultureInfo.InvariantCulture)));
        writer.WriteEndElement();
    }

    /// <summary>
    /// The None and Gray125 fills come first because spreadsheet applications expect those two
    /// reserved fill entries.
    /// </summary>
    private static Stylesheet Styles() => new
    (
        new NumberingFormats(
            new NumberingFormat
            {
                NumberFormatId = MoneyFormatId,
                FormatCode = "#,##0.00"
            },
            new NumberingFormat
            {
                NumberFormatId = PercentFormatId,
                FormatCode = "0.0%"
            })
        { Count = 2 },
        new Fonts(
            new Font(),
            new Font(new Bold()))
        { Count = 2 },
        new Fills(
            new Fill(new PatternFill
            {
                PatternType = PatternValues.None
            }),
            new Fill(new PatternFill
            {
                PatternType = PatternValues.Gray125
            }))
        { Count = 2 },
        new Borders(new Border()) { Count = 1 },
        new CellFormats(
            new CellFormat(),
            new CellFormat { FontId = 1, ApplyFont = true },
            new CellFormat { NumberFormatId = MoneyFormatId, ApplyNumberFormat = true },
            new CellFormat { NumberFormatId = PercentFormatId, ApplyNumberFormat = true })
        {
            // Each Count must equal the number of child entries in its list.
            Count = 4
        }
    );
}
