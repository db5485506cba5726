using System.Globalization;
using System.Text;
using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;
using TalroVia.Core.Interchange;

namespace TalroVia.Reporting;

/// <summary>
/// Writes a report sheet as UTF-8 CSV, laid out as <see cref="XlsxReportWriter"/> lays out its sheet:
/// the title, coverage and generated-at lines, a blank line, the headings, the body, the totals and
/// any warnings.
/// </summary>
[EditionFeature(Feature.Exports)]
public sealed class CsvReportWriter : IReportWriter
{
    public string Extension => ".csv";

    public ReportFormat Format => ReportFormat.Csv;

    public void Write(
        ReportSheet sheet, Stream destination,
        IProgress<int> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(destination);
        // The byte-order mark lets spreadsheet programs detect UTF-8; the stream stays open for the caller.
        using StreamWriter writer = new(destination, new UTF8Encoding(true), 4096, leaveOpen: true) { NewLine = "\r\n" };
        writer.WriteLine(Csv.Row([sheet.Title]));
        foreach (string coverage in sheet.Coverage)
        {
            writer.WriteLine(Csv.Row([coverage]));
        }

        writer.WriteLine(Csv.Row([sheet.GeneratedAtText]));
        writer.WriteLine();
        writer.WriteLine(Csv.Row(sheet.Headings.Select(column => column.Heading).ToArray()));
        int generated = 0;
        foreach (ReportRow row in sheet.Body)
        {
            cancellationToken.ThrowIfCancellationRequested();
            writer.WriteLine(BodyRow(sheet, row));
            progress?.Report(++generated);
        }

        if (sheet.Totals is ReportRow totals)
        {
            writer.WriteLine(BodyRow(sheet, totals));
        }

        if (sheet.Warnings.Count > 0)
        {
            writer.WriteLine();
            foreach (string warning in sheet.Warnings)
            {
                writer.WriteLine(Csv.Row([warning]));
            }
        }
    }

    private static string BodyRow(ReportSheet sheet, ReportRow row)
    {
        string[] fields = new string[row.Values.Count];
        for (int index = 0; index < fields.Length; index++)
        {
            ReportCell cell = row.Values[index];
            ReportCellKind kind = index < sheet.Headings.Count ? sheet.Headings[index].Kind : ReportCellKind.Text;
            // As in the spreadsheet, numbers are written plain (invariant) only outside text and date columns.
            fields[index] = cell.Number is decimal number && kind is not (ReportCellKind.Text or ReportCellKind.Date)
                ? number.ToString(CultureInfo.InvariantCulture)
                : cell.Text ?? string.Empty;
        }

        return Csv.Row(fields);
    }
}
