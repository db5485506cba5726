/*
 * Builds the transfers report from the SQLite store inside one background read. It produces a list
 * of transfers still short of full receipt, each valued at its outstanding dispatched cost, and
 * per-route totals for a range of dispatch business days. ByRoute folds transfer lines into one
 * accumulator per source and destination pair. It then merges in the write-off losses that
 * LossesByTransfer reads separately from the stock ledger. Quantities stay as integers scaled by a
 * million until ValueOf turns them into decimal values, and every Money is built in the
 * constructor's currency.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Reporting;

/// <summary>
/// The read side of the transfers report: what is on the road valued at its dispatched cost, how
/// long it has been gone, and how much of the goods that left one site arrived at another, with
/// the loss a correction booked written off at the destination rather than left as a tracking entry.
/// </summary>
[EditionFeature(Feature.TransferReport)]
public sealed class SqliteTransferReportStore : ITransferReportStore
{
    /// <summary>
    /// The stock ledger reason of a transfer loss correction.
    /// </summary>
    private const int TransferLossReason = 9;

    /// <summary>
    /// Every query in this class runs through its ReadInBackground.
    /// </summary>
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Currency of every Money this store returns, and the one unit costs are converted in by
    /// ValueOf.
    /// </summary>
    private readonly Currency currency;

    public SqliteTransferReportStore(DatastoreWriter writer, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
    }

    /// <summary>
    /// Both parts are read on the same connection within one background call. The headline
    /// in-transit figure is the sum of the per-transfer values already built by OnTheRoad, so it
    /// covers only the part of each line not yet received.
    /// </summary>
    public TransferSummary Read(TransferSummaryRequest request) =>
        writer.ReadInBackground(connection =>
        {
            IReadOnlyList<InTransitTransfer> onTheRoad = OnTheRoad(connection, request.Today);
            IReadOnlyList<TransferRouteTotal> byRoute = ByRoute(connection, request);
            decimal inTransit = 0m;
            foreach (InTransitTransfer transfer in onTheRoad)
            {
                inTransit += transfer.Value.ToDecimal();
            }

            return new TransferSummary(onTheRoad, byRoute, Money.FromDecimal(inTransit, currency));
        });

    /// <summary>
    /// What has been dispatched and has not yet arrived, in dispatch order. A line still short is
    /// one whose dispatched quantity exceeds what has been received.
    /// </summary>
    private IReadOnlyList<InTransitTransfer> OnTheRoad(DatastoreConnection connection, DateOnly today)
    {
        // Only documents in status 2 or 4 are read. A line with a null dispatched quantity is
        // dropped. A missing received quantity or unit cost counts as zero, so a line dispatched
        // but not yet received is outstanding in full, and an uncosted line is listed with no
        // value.
        IReadOnlyList<OpenLine> open = CatalogRead.Many(connection,
            """
            SELECT d.uid, d.document_number, d.source_location_uid, d.destination_location_uid,
                   d.dispatched_business_day, d.dispatched_at_utc,
                   l.dispatched_qty_e6, coalesce(l.received_qty_e6, 0), coalesce(l.unit_cost_e4, 0)
            FROM transfer_document d
            JOIN transfer_line l ON l.document_uid = d.uid
            WHERE d.status IN (2, 4)
              AND l.dispatched_qty_e6 IS NOT NULL
              AND l.dispatched_qty_e6 > coalesce(l.received_qty_e6, 0)
            ORDER BY d.dispatched_at_utc, d.uid, l.line_no;
            """,
            _ => { },
            statement => new OpenLine(
                TransferUid: Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0)),
                DocumentNumber: SQLitePCL.raw.sqlite3_column_text(statement, 1).utf8_to_string(),
                SourceLocationUid: Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 2)),
                DestinationLocationUid: Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 3)),
                DispatchedBusinessDay: SQLitePCL.raw.sqlite3_column_int(statement, 4),
                DispatchedScaledUnits: SQLitePCL.raw.sqlite3_column_int64(statement, 6),
                ReceivedScaledUnits: SQLitePCL.raw.sqlite3_column_int64(statement, 7),
                UnitCostScaledUnits: SQLitePCL.raw.sqlite3_column_int64(statement, 8)));

        // Records each transfer on first sight so the result follows the query's dispatch order,
        // which the dictionary's own enumeration would not promise.
        var order = new List<Guid>();
        var totals = new Dictionary<Guid, InTransitTransfer>();
        foreach (OpenLine line in open)
        {
            decimal outstanding = OutstandingValue(line);
            if (totals.TryGetValue(line.TransferUid, out InTransitTransfer existing))
            {
                // Later lines of a transfer already seen only add to its line count and value. The
                // document fields and days out come from the first line, and they are the same for
                // every line of one document.
                totals[line.TransferUid] = existing with
                {
                    Lines = existing.Lines + 1,
                    Value = Money.FromDecimal(existing.Value.ToDecimal() + outstanding, currency)
                };
                continue;
            }

            order.Add(line.TransferUid);
            // DaysOut is floored at zero: dispatched on day 100 and read on day 103 gives 3, while
            // a dispatch day after today gives 0 rather than a negative number.
            totals[line.TransferUid] = new InTransitTransfer(
                TransferUid: line.TransferUid,
                DocumentNumber: line.DocumentNumber,
                SourceLocationUid: line.SourceLocationUid,
                DestinationLocationUid: line.DestinationLocationUid,
                DaysOut: Math.Max(0, today.DayNumber - line.DispatchedBusinessDay),
                Lines: 1,
                Value: Money.FromDecimal(outstanding, currency));
        }

        // Rebuilds the list in first-seen order from the accumulated entries.
        return [.. order.Select(uid => totals[uid])];
    }

    /// <summary>
    /// Activity by route for the range. The losses are read apart rather than collected per line,
    /// so a transfer with several lines written off counts once.
    /// </summary>
    private IReadOnlyList<TransferRouteTotal> ByRoute(
        DatastoreConnection connection, TransferSummaryRequest request)
    {
        // BETWEEN includes both ends, so the first and last day of the range both count. Unlike
        // OnTheRoad, no status filter applies, so fully received transfers count here too.
        IReadOnlyList<RouteLine> lines = CatalogRead.Many(connection,
            """
            SELECT d.uid, d.source_location_uid, d.destination_location_uid,
                   l.dispatched_qty_e6, coalesce(l.received_qty_e6, 0),
                   coalesce(l.unit_cost_e4, 0),
                   d.dispatched_at_utc, d.received_at_utc
            FROM transfer_document d
            JOIN transfer_line l ON l.document_uid = d.uid
            WHERE d.dispatched_business_day BETWEEN ?1 AND ?2
              AND l.dispatched_qty_e6 IS NOT NULL
            ORDER BY d.source_location_uid, d.destination_location_uid, d.uid, l.line_no;
            """,
            statement =>
            {
                SQLitePCL.raw.sqlite3_bind_int(statement, 1, request.Range.From.DayNumber);
                SQLitePCL.raw.sqlite3_bind_int(statement, 2, request.Range.To.DayNumber);
            },
            statement =>
            {
                Guid transferUid = Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0));
                Guid sourceLocationUid = Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 1));
                Guid destinationLocationUid = Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 2));
                long dispatchedScaledUnits = SQLitePCL.raw.sqlite3_column_int64(statement, 3);
                long receivedScaledUnits = SQLitePCL.raw.sqlite3_column_int64(statement, 4);
                long unitCostScaledUnits = SQLitePCL.raw.sqlite3_column_int64(statement, 5);
                long dispatchedAtUtc = SQLitePCL.raw.sqlite3_column_int64(statement, 6);
                // A null receipt time is kept as null rather than read as a number.
                // sqlite3_column_int64 would return 0 for it, and the transfer would then be
                // counted as completed.
                long? receivedAtUtc = SQLitePCL.raw.sqlite3_column_type(statement, 7) == SQLitePCL.raw.SQLITE_NULL
                    ? null
                    : SQLitePCL.raw.sqlite3_column_int64(statement, 7);
                return new RouteLine(transferUid, sourceLocationUid, destinationLocationUid,
                    dispatchedScaledUnits, receivedScaledUnits, unitCostScaledUnits,
                    dispatchedAtUtc, receivedAtUtc);
            });

        // The loss is booked as a negative quantity correction against the transfer. Read apart,
        // as a distinct transfer loss reason, so a transfer with more than one line written off
        // still counts once; each written-off line is valued at its own unit cost.
        Dictionary<Guid, (long ScaledUnits, decimal Value)> lossesByTransfer = LossesByTransfer(connection, request);

        // Routes are keyed by the ordered pair, so A to B and B to A are separate rows.
        // countedTransfers marks transfers whose once-per-transfer figures are already added.
        var rows = new Dictionary<(Guid Source, Guid Destination), Accumulator>();
        var countedTransfers = new HashSet<Guid>();
        foreach (RouteLine line in lines)
        {
            (Guid Source, Guid Destination) route = (line.SourceLocationUid, line.DestinationLocationUid);
            if (!rows.TryGetValue(route, out Accumulator? accumulator))
            {
                accumulator = new Accumulator();
                rows[route] = accumulator;
            }

            // Dispatched quantity and value are added per line, each at the line's own unit cost.
            accumulator.DispatchedScaledUnits += line.DispatchedScaledUnits;
            accumulator.Value += ValueOf(line.DispatchedScaledUnits, line.UnitCostScaledUnits);
            (long writtenOff, decimal writtenOffValue) = lossesByTransfer.TryGetValue(line.TransferUid, out var lost) ? lost : (0L, 0m);
            accumulator.ReceivedScaledUnits += line.ReceivedScaledUnits;
            // The shortfall starts as what this line itself did not receive, valued at its own
            // cost.
            accumulator.ShortfallValue += ValueOf(
                line.DispatchedScaledUnits - line.ReceivedScaledUnits, line.UnitCostScaledUnits);
            if (countedTransfers.Add(line.TransferUid))
            {
                // The written-off quantity is taken off what was received and added to the
                // shortfall, once per transfer.
                accumulator.ReceivedScaledUnits -= writtenOff;
                // For example, a transfer that dispatched 10, recorded 10 received and had 2
                // written off adds 10 dispatched and 8 received. Its shortfall value then rises by
                // two units at the lost line's cost.
                accumulator.ShortfallValue += writtenOffValue;
                accumulator.Transfers++;
                if (line.ReceivedAtUtc is long receivedAtUtc)
                {
                    // Transit time is the gap between the two stored timestamps divided by 86400,
                    // which is days if they hold seconds. TransitDays is a running sum over
                    // completed transfers, not an average.
                    accumulator.Completed++;
                    accumulator.TransitDays += (receivedAtUtc - line.DispatchedAtUtc) / 86400m;
                }
            }
        }

        // Busiest routes come first by transfer count, with ties broken by source location uid.
        return [.. rows
            .Select(pair => new TransferRouteTotal(
                SourceLocationUid: pair.Key.Source,
                DestinationLocationUid: pair.Key.Destination,
                Transfers: pair.Value.Transfers,
                DispatchedScaledUnits: pair.Value.DispatchedScaledUnits,
                ReceivedScaledUnits: pair.Value.ReceivedScaledUnits,
                Value: Money.FromDecimal(pair.Value.Value, currency),
                ShortfallValue: Money.FromDecimal(pair.Value.ShortfallValue, currency),
                Completed: pair.Value.Completed,
                TransitDays: pair.Value.TransitDays))
            .OrderByDescending(route => route.Transfers)
            .ThenBy(route => route.SourceLocationUid)];
    }

    /// <summary>
    /// Returns the written-off quantity and its value for each transfer dispatched in the range,
    /// keyed by transfer uid. Transfers with no loss entry are absent rather than zero.
    /// </summary>
    private Dictionary<Guid, (long ScaledUnits, decimal Value)> LossesByTransfer(
        DatastoreConnection connection, TransferSummaryRequest request)
    {
        // Each loss takes the unit cost of the transfer line it wrote off: the line of the same
        // product, batch and unit.
        IReadOnlyList<(Guid Uid, long ScaledUnits, long UnitCostScaledUnits)> lost = CatalogRead.Many(connection,
            $"""
            SELECT l.source_uid, -sum(l.qty_delta_e6),
                   (SELECT coalesce(t.unit_cost_e4, 0) FROM transfer_line t
                    WHERE t.document_uid = l.source_uid AND t.product_uid = l.product_uid
                      AND t.batch_uid IS l.batch_uid AND t.serial_uid IS l.serial_uid
                    ORDER BY t.line_no LIMIT 1) AS line_unit_cost_e4
            FROM stock_ledger l
            JOIN transfer_document d ON d.uid = l.source_uid
            WHERE l.reason = {TransferLossReason}
              AND d.dispatched_business_day BETWEEN ?1 AND ?2
            GROUP BY l.source_uid, line_unit_cost_e4;
            """,
            statement =>
            {
                // Binds the same inclusive day range as ByRoute, so the losses cover the same
                // transfers as the lines.
                SQLitePCL.raw.sqlite3_bind_int(statement, 1, request.Range.From.DayNumber);
                SQLitePCL.raw.sqlite3_bind_int(statement, 2, request.Range.To.DayNumber);
            },
            statement => (
                Uid: Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0)),
                ScaledUnits: SQLitePCL.raw.sqlite3_column_int64(statement, 1),
                UnitCostScaledUnits: SQLitePCL.raw.sqlite3_column_int64(statement, 2)));

        // Loss deltas are negative, so the query negates their sum to get a positive quantity.
        // batch_uid and serial_uid are compared with IS, so null matches null. Rows are grouped by
        // transfer and matched line cost, so losses at different costs come back as several rows
        // that this loop adds up. If no line matches, the subquery gives NULL, which reads as 0
        // and values that loss at zero.
        var byTransfer = new Dictionary<Guid, (long ScaledUnits, decimal Value)>();
        foreach ((Guid uid, long scaledUnits, long unitCostScaledUnits) in lost)
        {
            // A missing key leaves sum at its default of (0, 0), so the first row for a transfer
            // starts from zero.
            byTransfer.TryGetValue(uid, out var sum);
            byTransfer[uid] = (sum.ScaledUnits + scaledUnits, sum.Value + ValueOf(scaledUnits, unitCostScaledUnits));
        }

        return byTransfer;
    }

    /// <summary>Quantities are stored with six decimal places.</summary>
    private const decimal QuantityScale = 1_000_000m;

    /// <summary>
    /// Dividing by the decimal scale first keeps the arithmetic in decimal. For example, 2_500_000
    /// scaled units is 2.5 units, and at a unit cost of 4 that gives 10. The cost's own scale is
    /// handled by Money.FromScaledUnits.
    /// </summary>
    private decimal ValueOf(long quantityScaledUnits, long unitCostScaledUnits) =>
        quantityScaledUnits / QuantityScale * Money.FromScaledUnits(unitCostScaledUnits, currency).ToDecimal();

    /// <summary>
    /// Values only the undelivered part: with 10 dispatched and 4 received, it values 6 units.
    /// </summary>
    private decimal OutstandingValue(OpenLine line) =>
        ValueOf(line.DispatchedScaledUnits - line.ReceivedScaledUnits, line.UnitCostScaledUnits);

    /// <summary>
    /// One open transfer line as OnTheRoad reads it, with the stored scaled integers left
    /// unconverted.
    /// </summary>
    private sealed record OpenLine(
        Guid TransferUid,
        string DocumentNumber,
        Guid SourceLocationUid,
        Guid DestinationLocationUid,
        int DispatchedBusinessDay,
        long DispatchedScaledUnits,
        long ReceivedScaledUnits,
        long UnitCostScaledUnits);

    /// <summary>
    /// One dispatched line for ByRoute; ReceivedAtUtc is null while the document has no receipt
    /// time.
    /// </summary>
    private sealed record RouteLine(
        Guid TransferUid,
        Guid SourceLocationUid,
        Guid DestinationLocationUid,
        long DispatchedScaledUnits,
        long ReceivedScaledUnits,
        long UnitCostScaledUnits,
        long DispatchedAtUtc,
        long? ReceivedAtUtc);

    /// <summary>
    /// Running totals for one route. Because it is a class, the instance fetched from the
    /// dictionary is changed in place and needs no write-back.
    /// </summary>
    private sealed class Accumulator
    {
        /// <summary>
        /// Distinct transfers, counted on each transfer's first line only.
        /// </summary>
        public int Transfers { get; set; }

        public int Completed { get; set; }

        public long DispatchedScaledUnits { get; set; }

        /// <summary>
        /// Received quantity less written-off losses, so it can be lower than what the lines
        /// themselves record as received.
        /// </summary>
        public long ReceivedScaledUnits { get; set; }

        public decimal Value { get; set; }

        public decimal ShortfallValue { get; set; }

        public decimal TransitDays { get; set; }
    }
}
