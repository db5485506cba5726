/*
 * Builds the table data for a printable dispatch note from a stock transfer, and a file-name stem
 * from that data's title. Data returns null until the transfer has a dispatch time and at least
 * one dispatched line. Otherwise it emits one row per dispatched line, then footer rows, column
 * headings and a joined context line of shop, places, dispatch date and any reference. Whether a
 * value column appears is read once per call from the showsValue delegate, and every row and the
 * column list are sized to match that choice. DetailOf fills each line's batch or serial cell from
 * the batch store and the optional serial lookup.
 */
using System.Globalization;
using TalroVia.Application.Inventory;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.TransfersAndApprovals)]
public sealed class TransferNotePdf
{
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly IBatchStore batches;
    private readonly Func<Guid, string> placeName;
    private readonly Func<string> shopName;
    private readonly Func<bool> showsValue;
    private readonly Currency currency;
    private readonly Func<Guid, string> serialNoOf;

    public TransferNotePdf(ILocaliser localiser, IValueFormatter formatter, IBatchStore batches,
        Func<Guid, string> placeName, Func<string> shopName, Func<bool> showsValue, Currency currency,
        Func<Guid, string>? serialNoOf = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(batches);
        ArgumentNullException.ThrowIfNull(placeName);
        ArgumentNullException.ThrowIfNull(shopName);
        ArgumentNullException.ThrowIfNull(showsValue);
        this.localiser = localiser;
        this.formatter = formatter;
        this.batches = batches;
        this.placeName = placeName;
        this.shopName = shopName;
        this.showsValue = showsValue;
        this.currency = currency;
        this.serialNoOf = serialNoOf!;
    }

    public RecordExportData? Data(StockTransfer transfer)
    {
        ArgumentNullException.ThrowIfNull(transfer);
        if (transfer.DispatchedAt is not { } dispatched ||
            !transfer.Lines.Any(static line => line.IsDispatched))
        {
            return null;
        }

        // Read once so that line rows, footers and columns all agree on whether a fourth value
        // column exists, even if the delegate would answer differently later in the build.
        var withValues = showsValue();
        var rows = new List<IReadOnlyList<RecordExportCell>>();
        var total = Money.Zero(currency);
        var lines = 0;
        foreach (var line in transfer.Lines)
        {
            // Lines with no dispatched quantity are left out of both the rows and the line count.
            if (line.Dispatched is not { } count)
            {
                continue;
            }

            // Line value is unit cost times the quantity converted to its base unit, kept in the
            // cost's own currency; for example a cost of 2.50 and 4 base units gives 10.00. A line
            // without a unit cost adds zero in the page currency.
            var value = line.UnitCost is { } cost
                ? Money.FromDecimal(cost.ToDecimal() * count.ToBase().ToDecimal(), cost.Currency)
                : Money.Zero(currency);
            total += value;
            lines++;
            var cells = new List<RecordExportCell>(3)
            {
                new(line.ProductName),
                new(formatter.Quantity(count)),
                new(DetailOf(line))
            };
            if (withValues)
            {
                cells.Add(new RecordExportCell(formatter.Amount(value), value.ToDecimal()));
            }

            rows.Add(cells);
        }

        // Footer rows follow all line rows. The line count is written with invariant digits so it
        // does not vary with the current culture.
        rows.Add(Footer(TransferStringKeys.NoteLines, lines.ToString(CultureInfo.InvariantCulture), null, withValues));
        if (withValues)
        {
            rows.Add(Footer(TransferStringKeys.NoteValue, string.Empty, formatter.Amount(total), true));
        }

        rows.Add(Footer(TransferStringKeys.NoteReceivedBy, string.Empty, null, withValues));

        var columns = new List<RecordExportColumn>(3)
        {
            new(localiser.Text(TransferStringKeys.ColumnProduct), false),
            new(localiser.Text(TransferStringKeys.ColumnQuantity), false),
            new(localiser.Text(TransferStringKeys.NoteBatch), false)
        };
        if (withValues)
        {
            columns.Add(new RecordExportColumn(localiser.Text(TransferStringKeys.NoteValue), true));
        }

        var context = new List<string>(5)
        {
            shopName(),
            Pair(TransferStringKeys.NoteFrom, placeName(transfer.SourceLocationUid)),
            Pair(TransferStringKeys.NoteTo, placeName(transfer.DestinationLocationUid)),
            Pair(TransferStringKeys.NoteDispatched, formatter.DateOf(dispatched)),
            Pair(TransferStringKeys.NoteDispatchedBy, localiser.Text(TransferStringKeys.NotePreparedBy))
        };
        if (!string.IsNullOrWhiteSpace(transfer.Reference))
        {
            context.Add(Pair(TransferStringKeys.Reference, transfer.Reference));
        }

        return new RecordExportData(
            localiser.Text(TransferStringKeys.NoteHeading) + " " + transfer.DocumentNumber,
            string.Join("  |  ", context), columns, rows);
    }

    public static string FileStem(RecordExportData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var invalid = Path.GetInvalidFileNameChars();
        // Each character the platform forbids in file names becomes a hyphen, so a title
        // containing a slash yields a stem with a hyphen in that place; all other characters pass
        // through unchanged.
        return string.Concat(data.Title.Select(
            character => Array.IndexOf(invalid, character) >= 0 ? '-' : character));
    }

    private string Pair(ResourceKey caption, string value) => localiser.Text(caption) + ": " + value;

    private List<RecordExportCell> Footer(ResourceKey caption, string detail, string? value, bool withValues)
    {
        // Footers keep the shape of line rows: caption under product, detail under quantity and an
        // empty batch cell, plus a fourth cell only when values are shown, so every row has as
        // many cells as there are columns.
        var cells = new List<RecordExportCell>(3) { new(localiser.Text(caption)), new(detail), new(string.Empty) };
        if (withValues)
        {
            cells.Add(new RecordExportCell(value ?? string.Empty));
        }

        return cells;
    }

    private string DetailOf(TransferLine line)
    {
        // A serial number takes precedence over batch detail, but only when the lookup exists and
        // yields a non-empty string.
        if (line.SerialUid is { } serial)
        {
            var number = serialNoOf?.Invoke(serial);
            if (!string.IsNullOrEmpty(number))
            {
                return number;
            }
        }

        // A line with no batch, or whose batch has no batch number, gets an empty detail cell.
        var batch = line.BatchUid is { } uid ? batches.Find(uid) : null;
        if (string.IsNullOrEmpty(batch?.BatchNo))
        {
            return string.Empty;
        }

        // With an expiry the cell reads the batch number, two spaces, the localised expires
        // caption and the formatted business date.
        return batch.ExpiresOn is { } expiry
            ? FormattableString.Invariant($"{batch.BatchNo}  {localiser.Text(TransferStringKeys.NoteExpires)} {formatter.BusinessDate(expiry)}")
            : batch.BatchNo;
    }
}
