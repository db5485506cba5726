/*
 * Writes one small two-column report through the spreadsheet and PDF writers and checks what each
 * produces, then lays out an invoice and checks where its text lands. The spreadsheet test reopens
 * the output with the Open XML SDK and turns every cell back into text. The PDF test reads the raw
 * bytes as a string and searches it for literal strings. The invoice test measures each text mark
 * against its neighbours on the same baseline and against the right page edge.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using TalroVia.Adapters.Hardware.Invoice;
using TalroVia.Application.Printing;
using TalroVia.Application.Reporting;
using TalroVia.Reporting;

namespace TalroVia.Application.Tests.Adapters;

public sealed class ReportWriterTests
{
    /// <summary>
    /// Shared by both writer tests: one text column and one money column, with two rows whose money
    /// cells carry both display text and a decimal value.
    /// </summary>
    private static readonly ReportSheet Sheet = new(
        "Sales by day", "sales-2025-03-01", ["1 Mar 2025 to 2 Mar 2025"], DateTimeOffset.UnixEpoch, "1 Jan 1970",
        [new ReportColumn("Day", ReportCellKind.Text), new ReportColumn("Sales", ReportCellKind.Money)],
        [new ReportRow(ReportCell.Of("1 Mar"), ReportCell.Of("1,200.50", 1200.50m)), new ReportRow(ReportCell.Of("2 Mar"), ReportCell.Of("80.00", 80m))],
        []);

    [Fact]
    public void A_spreadsheet_report_opens_with_its_heading_and_rows()
    {
        using MemoryStream file = new();
        new XlsxReportWriter().Write(Sheet, file, null!, CancellationToken.None);

        // Rewind so SpreadsheetDocument reads from the start of what the writer just wrote.
        file.Position = 0;
        using SpreadsheetDocument document = SpreadsheetDocument.Open(file, false);
        WorkbookPart workbook = document.WorkbookPart!;
        // A workbook without a shared string table falls back to an empty array.
        string[] shared = workbook.SharedStringTablePart?.SharedStringTable.Elements<SharedStringItem>().Select(item => item.InnerText).ToArray() ?? [];
        // A shared-string cell holds an index into the table, so a value of "0" reads shared[0];
        // any other cell is taken as its own inner text.
        string Text(Cell cell) => cell.DataType?.Value == CellValues.SharedString ? shared[int.Parse(cell.CellValue!.Text)] : cell.InnerText;
        // Single throws unless the workbook has exactly one worksheet, and every Row in it becomes
        // an array of cell texts.
        string[][] rows = workbook.WorksheetParts.Single().Worksheet.Descendants<Row>()
            .Select(row => row.Elements<Cell>().Select(Text).ToArray()).ToArray();

        Assert.Contains(rows, row => row.SequenceEqual(["Day", "Sales"]));
        // Parsing the money cell as a decimal with the invariant culture compares the number
        // itself, not one particular text form of it.
        Assert.Contains(rows, row => row.Length == 2 && row[0] == "1 Mar" && decimal.Parse(row[1], System.Globalization.CultureInfo.InvariantCulture) == 1200.50m);
        Assert.Contains(rows, row => row.Length == 2 && row[0] == "2 Mar");
    }

    [Fact]
    public void A_pdf_report_draws_its_title_and_rows()
    {
        using MemoryStream file = new();
        new PdfReportWriter().Write(Sheet, file, null, CancellationToken.None);

        // Latin-1 maps each byte to one character, so the binary PDF can be searched as a string
        // without decoding failures.
        string text = System.Text.Encoding.Latin1.GetString(file.ToArray());
        Assert.StartsWith("%PDF-", text);
        Assert.Contains("%%EOF", text);
        // PDF literal strings are wrapped in parentheses, so this finds the title written as one
        // string.
        Assert.Contains("(Sales by day)", text);
        // Only the opening of the literal is matched, so whatever follows the day label in the
        // same string does not matter.
        Assert.Contains("(2 Mar ", text);
    }

    [Fact]
    public void An_invoice_payment_row_keeps_its_label_off_its_value_and_its_device_line_inside_the_page()
    {
        InvoiceDocument invoice = new()
        {
            DocumentUid = Guid.NewGuid(), BusinessNumber = string.Empty, Title = "Invoice", SellerName = "Corner Mart", BillToHeading = "Bill to",
            BillToName = "Farhan Malik", PaymentsHeading = "Payments", Columns = new InvoiceColumns("#", "Item", "Qty", "Price", "Amount"),
            Payments = [new InvoiceField("Samsung Galaxy A15 128GB taken in toward this sale", "Rs. -19,800.00"),
                new InvoiceField("Serial number 352099001761481 · IMEI 352099001761481 · Used · Battery health 87%", string.Empty)],
        };

        // Only text marks on the first page are checked.
        List<InvoiceTextMark> marks = [.. InvoiceLayout.Paginate(invoice)[0].Marks.OfType<InvoiceTextMark>()];
        // Right edge of a mark: its start plus its width measured in its own size and font.
        double End(InvoiceTextMark mark) => mark.X + InvoiceLayout.Measure(mark.Text, mark.Size, mark.Font);
        InvoiceTextMark value = marks.Single(mark => mark.Text == "Rs. -19,800.00");
        // Every other mark on the value's baseline must end strictly before the value starts, so
        // the long label cannot run into the amount.
        Assert.All(marks.Where(mark => mark.Baseline == value.Baseline && mark != value), mark => Assert.True(End(mark) < value.X, mark.Text));
        // Every mark, including the device line that has no value, must end at least 40 units
        // inside the right page edge.
        Assert.All(marks, mark => Assert.True(End(mark) <= InvoiceLayout.PageWidth - 40, mark.Text));
    }
}
