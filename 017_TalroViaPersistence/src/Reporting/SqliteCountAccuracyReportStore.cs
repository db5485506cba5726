using TalroVia.Application.Inventory;
using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Reporting;

/// <summary>
/// Count accuracy from what was counted, under the snapshot that was used.
///
/// <para>
/// This reads the applied sheets and nothing else. It does not read the live
/// balance: every figure here is a function of the recorded lines and of ledger movements inside
/// the window of a count, never a read of live state, so the same request answers the same way
/// on any later day.
/// </para>
///
/// <para>
/// Every line that was counted is read and shown. A line whose counted quantity
/// equals its snapshot is not merged away and is not omitted, because a run of perfect counts
/// reported as empty is indistinguishable from a report that was never run. And when several rounds
/// were taken the counter is the one of the reading that stands: the final round's.
/// </para>
///
/// <para>
/// The sheets migration 0045 marked with <c>legacy_window</c> are excluded from every
/// figure: their window was invented by a backfill, so ranking a location on them ranks a backfill.
/// They are counted and the report says plainly how many were excluded.
/// </para>
///
/// <para>
/// The rows are read whole in one background read, and the grouping is a fold over
/// that read.
/// </para>
/// </summary>
[EditionFeature(Feature.CountAccuracyReport)]
public sealed class SqliteCountAccuracyReportStore : ICountAccuracyReportStore
{
    /// <summary>The stored status of an applied sheet.</summary>
    private const int Applied = 5;

    /// <summary>
    /// More groups than this is not a report anyone can use. A line that would open a group past
    /// it is skipped rather than failing the read.
    /// </summary>
    private const int GroupCeiling = 2000;

    /// <summary>Money is stored at four places.</summary>
    private const decimal MoneyScale = 10000m;

    /// <summary>Quantities are stored at six places.</summary>
    private const decimal QuantityScale = 1000000m;

    private readonly DatastoreWriter writer;
    private readonly IStockLedgerQuery ledger;
    private readonly IStockedProductQuery products;
    private readonly Currency currency;

    /// <summary>Creates the store.</summary>
    public SqliteCountAccuracyReportStore(
        DatastoreWriter writer,
        IStockLedgerQuery ledger,
        IStockedProductQuery products,
        Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(products);

        this.writer = writer;
        this.ledger = ledger;
        this.products = products;
        this.currency = currency;
    }

    /// <inheritdoc />
    public CountAccuracyReport Read(CountAccuracyRequest request, bool includeValue)
    {
        // Both queries run inside the same background read call. The legacy count is taken under
        // the same range, status and location filter as the lines.
        var rows = writer.ReadInBackground(connection =>
            (Lines: Lines(connection, request), Legacy: LegacyCounts(connection, request)));

        // What happened to a product inside a sheet's window, from the ledger alone — never a
        // balance, which is the live number the count already compared against.
        var units = new Dictionary<Guid, Unit>();
        // The tally holds each group's running fold. kept records the first-seen order and
        // enforces the ceiling. counts and noted are report-wide sets of sheets and of touched
        // groups.
        var tally = new Dictionary<GroupKey, Running>();
        var kept = new List<GroupKey>();
        var counts = new HashSet<Guid>();
        var noted = new HashSet<GroupKey>();
        var lines = 0;

        foreach (var row in rows.Lines)
        {
            var line = row.ToLine(currency);

            // A line that was never counted has no difference to report, unless the sheet takes
            // uncounted lines as zero.
            if (!line.Counted.HasValue && !row.UncountedToZero)
                continue;

            // Movement is measured only between the snapshot and the counted instant. It comes
            // back in the product's base unit, or in the line's unit when the line has no counted
            // instant.
            var movement = MovementUnder(line, row, units);
            // The unexplained difference is what remains once the ledger movement inside the
            // window is taken out of the counted-versus-snapshot difference.
            var unexplained = line.UnexplainedFor(row.UncountedToZero, movement);
            var key = KeyOf(request.Grouping, row);
            // The key is noted before the ceiling check. MatchedGroups therefore counts every
            // group the lines reached, including those skipped past GroupCeiling, and can exceed
            // the number of groups returned.
            noted.Add(key);

            // A line whose group does not yet exist and which would make one group too many is
            // skipped rather than failing the read, so the groups already kept stay whole.
            if (!tally.TryGetValue(key, out var running))
            {
                // kept.Count is compared rather than tally.Count because a key joins kept here,
                // one step before its first tally write.
                if (kept.Count >= GroupCeiling)
                    continue;

                // The first-seen order follows the query's ORDER BY on business day, sheet and
                // line. That decides which groups survive the ceiling; the final order comes from
                // the rate sort.
                kept.Add(key);
                running = Running.Empty;
            }

            // Counts and lines are tallied only after the ceiling check, so the report totals
            // cover kept groups alone and agree with the sum of the groups.
            counts.Add(row.CountUid);
            ++lines;

            // The unit cost comes back as a four-place scaled integer, so 12500 becomes 1.25. A
            // missing cost was coalesced to zero in the query, which values that line at nothing.
            var unitCost = row.UnitCostScaled / MoneyScale;

            // The snapshot and the difference are both measured in the base unit.
            tally[key] = running.With(
                row.CountUid,
                line.Expected.ToBase().ScaledUnits,
                unexplained.ToBase().ScaledUnits,
                line.Expected.ToBase().ScaledUnits / QuantityScale * unitCost,
                unexplained.ToBase().ScaledUnits / QuantityScale * unitCost);
        }

        // The legacy count is passed through unchanged. Legacy sheets contribute no lines, so this
        // number is the only trace of them in the report.
        return Assemble(request, includeValue, tally, kept, noted.Count, counts.Count, lines, rows.Legacy);
    }

    /// <summary>
    /// What moved a product at a location between the snapshot and the count, read from the ledger
    /// alone and expressed in the product's own base unit.
    /// </summary>
    private Quantity MovementUnder(StockCountLine line, CountedLine row, Dictionary<Guid, Unit> units)
    {
        // With no counted instant there is no window to read the ledger over, so movement is zero
        // in the line's own unit. This covers lines that reach here only because the sheet takes
        // uncounted lines as zero.
        if (line.CountedAt is not { } at)
            return Quantity.Zero(line.Expected.Unit);

        // Each product's base unit is looked up once per read and cached, so many lines of one
        // product cost one lookup.
        if (!units.TryGetValue(line.ProductUid, out var unit))
        {
            var product = products.Find(line.ProductUid);
            // A product the catalog no longer finds falls back to the unit the line was written
            // in. Its movement is then measured in that unit.
            unit = product?.BaseUnit ?? line.Expected.Unit;

            units[line.ProductUid] = unit;
        }

        return ledger.MovementBetween(
            line.ProductUid,
            row.LocationUid,
            line.BatchUid,
            line.SnapshotAt,
            at,
            unit);
    }

    /// <summary>The folded groups, ranked worst first, as the value the handler returns.</summary>
    private CountAccuracyReport Assemble(
        CountAccuracyRequest request,
        bool includeValue,
        Dictionary<GroupKey, Running> tally,
        List<GroupKey> order,
        int matched,
        int counts,
        int lines,
        int legacy)
    {
        var groups = new List<CountAccuracyGroup>(order.Count);
        var value = 0m;
        var shrinkage = 0L;

        foreach (var key in order)
        {
            // Every key in the order list was written to the tally in the same iteration that
            // added it, so this lookup does not miss.
            var running = tally[key];

            // The report totals are summed from kept groups only, matching the groups list.
            value += running.ShrinkageValue;
            shrinkage += running.ShrinkageScaledUnits;

            groups.Add(new CountAccuracyGroup(
                SubjectUid: key.SubjectUid,
                SubjectName: key.SubjectName,
                Period: key.Period,
                Counts: running.Counts.Count,
                Lines: running.Lines,
                SnapshotScaledUnits: running.SnapshotScaledUnits,
                ShrinkageScaledUnits: running.ShrinkageScaledUnits,
                SnapshotValue: includeValue ? Money.FromDecimal(running.SnapshotValue, currency) : null,
                ShrinkageValue: includeValue ? Money.FromDecimal(running.ShrinkageValue, currency) : null,
                ShrinkageRate: RateOf(running)));
        }

        // Worst first: the highest shrinkage rate leads.
        groups.Sort(static (left, right) => right.ShrinkageRate.CompareTo(left.ShrinkageRate));

        // Only the Reported verdict is produced here.
        return new CountAccuracyReport(
            Verdict: CountAccuracyVerdict.Reported,
            Grouping: request.Grouping,
            Groups: groups,
            MatchedGroups: matched,
            Counts: counts,
            Lines: lines,
            ShrinkageScaledUnits: shrinkage,
            ShrinkageValue: includeValue ? Money.FromDecimal(value, currency) : null,
            ExcludedLegacyCounts: legacy,
            ShowsValue: includeValue);
    }

    /// <summary>The shrinkage rate: the share of what should have been there that is not accounted for.</summary>
    private static decimal RateOf(Running running)
        => running.SnapshotValue == 0 ? 0 : Math.Abs(running.ShrinkageValue) / Math.Abs(running.SnapshotValue);

    /// <summary>The group a line belongs to, under the requested grouping.</summary>
    private static GroupKey KeyOf(CountAccuracyGrouping grouping, CountedLine row)
        => grouping switch
        {
            CountAccuracyGrouping.Category => new GroupKey(row.CategoryUid, row.CategoryName, null),
            CountAccuracyGrouping.Location => new GroupKey(row.LocationUid, string.Empty, null),
            CountAccuracyGrouping.Period => new GroupKey(
                null,
                string.Empty,
                new DateOnly(row.BusinessDay.Year, row.BusinessDay.Month, 1)),
            _ => new GroupKey(row.CounterUid, string.Empty, null),
        };

    /// <summary>
    /// Every line of every applied sheet in the window, with the counter beside it.
    ///
    /// <para>
    /// The counter is the one recorded by the latest reading of the line: the highest
    /// round, and within it the highest sequence.
    /// </para>
    /// </summary>
    private static IReadOnlyList<CountedLine> Lines(DatastoreConnection connection, CountAccuracyRequest request)
        => CatalogRead.Many(
            connection, """
                SELECT sheet.uid, sheet.location_uid, sheet.business_day, sheet.uncounted_to_zero,
                       line.uid, line.product_uid, line.product_name, line.unit_name,
                       line.unit_precision, line.expected_qty_e6, line.counted_qty_e6,
                       coalesce(line.unit_cost_e4, 0), line.snapshot_at_utc, line.counted_at_utc,
                       line.batch_uid, line.category_uid, line.category_name,

                       -- BR5. The FINAL round's reading, which is the one that stands. The
                       -- earlier rounds are retained and are visible on drill-through: a first
                       -- count that was wrong and a recount that was right is information about
                       -- the first counter, and hiding it would be as misleading as ranking on
                       -- it.
                       (SELECT reading.counter_uid
                          FROM stock_count_reading reading
                         WHERE reading.line_uid = line.uid
                         ORDER BY reading.round DESC, reading.sequence DESC
                         LIMIT 1)
                FROM stock_count sheet
                JOIN stock_count_line line ON line.count_uid = sheet.uid
                WHERE sheet.status = ?3
                  AND sheet.business_day BETWEEN ?1 AND ?2

                  -- BR7. The sheets whose window migration 0045 invented are excluded from the
                  -- figures entirely; they are counted separately and the report says how many.
                  AND sheet.legacy_window = 0
                  AND (?4 IS NULL OR sheet.location_uid = ?4)
                ORDER BY sheet.business_day, sheet.uid, line.uid;
                """,
            bind: statement =>
            {
                // Business days are bound as day numbers and BETWEEN includes both ends, so a
                // one-day range has From equal to To.
                raw.sqlite3_bind_int(statement, index: 1, request.Range.From.DayNumber);
                raw.sqlite3_bind_int(statement, index: 2, request.Range.To.DayNumber);
                raw.sqlite3_bind_int(statement, index: 3, Applied);

                // Binding null makes the ?4 IS NULL clause true, which reads every location. The
                // same parameter then serves both sides of the OR.
                if (request.LocationUid is { } location)
                    SecurityRowStamp.BindUid(statement, index: 4, location);
                else
                    raw.sqlite3_bind_null(statement, index: 4);
            },
            map: statement => new CountedLine(
                CountUid: Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, index: 0)),
                LocationUid: Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, index: 1)),
                BusinessDay: DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, index: 2)),
                UncountedToZero: raw.sqlite3_column_int(statement, index: 3) == 1,
                LineUid: Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, index: 4)),
                ProductUid: Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, index: 5)),
                ProductName: raw.sqlite3_column_text(statement, index: 6).utf8_to_string(),
                UnitCode: raw.sqlite3_column_text(statement, index: 7).utf8_to_string(),
                UnitPrecision: raw.sqlite3_column_int(statement, index: 8),
                ExpectedScaled: raw.sqlite3_column_int64(statement, index: 9),
                CountedScaled: raw.sqlite3_column_type(statement, index: 10) == raw.SQLITE_NULL
                    ? null
                    : raw.sqlite3_column_int64(statement, index: 10),
                UnitCostScaled: raw.sqlite3_column_int64(statement, index: 11),
                SnapshotAtMicros: raw.sqlite3_column_int64(statement, index: 12),
                CountedAtMicros: raw.sqlite3_column_type(statement, index: 13) == raw.SQLITE_NULL
                    ? null
                    : raw.sqlite3_column_int64(statement, index: 13),
                BatchUid: raw.sqlite3_column_type(statement, index: 14) == raw.SQLITE_NULL
                    ? null
                    : Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, index: 14)),
                CategoryUid: raw.sqlite3_column_type(statement, index: 15) == raw.SQLITE_NULL
                    ? null
                    : Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, index: 15)),
                CategoryName: raw.sqlite3_column_text(statement, index: 16).utf8_to_string(),
                CounterUid: raw.sqlite3_column_type(statement, index: 17) == raw.SQLITE_NULL
                    ? null
                    : Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, index: 17))));

    /// <summary>How many applied sheets in the window carry a window invented by migration 0045.</summary>
    private static int LegacyCounts(DatastoreConnection connection, CountAccuracyRequest request)
    {
        var query = CatalogRead.Many(
            connection, """
                SELECT COUNT(*)
                  FROM stock_count
                 WHERE status = ?3
                   AND business_day BETWEEN ?1 AND ?2
                   AND legacy_window = 1
                   AND (?4 IS NULL OR location_uid = ?4);
                """,
            bind: statement =>
            {
                // These bindings mirror the lines query so that the legacy count covers exactly
                // the sheets the figures would otherwise have drawn from.
                raw.sqlite3_bind_int(statement, index: 1, request.Range.From.DayNumber);
                raw.sqlite3_bind_int(statement, index: 2, request.Range.To.DayNumber);
                raw.sqlite3_bind_int(statement, index: 3, Applied);

                if (request.LocationUid is { } location)
                    SecurityRowStamp.BindUid(statement, index: 4, location);
                else
                    raw.sqlite3_bind_null(statement, index: 4);
            },
            map: statement => raw.sqlite3_column_int(statement, index: 0));

        // COUNT(*) yields one row even when nothing matches. The empty check only guards the
        // index.
        return query.Count == 0 ? 0 : query[0];
    }

    /// <summary>
    /// One counted line with the sheet and the counter it belongs to.
    ///
    /// <para>
    /// The figures are carried as the scaled integers they are stored as — four places for money,
    /// six for quantities — so that no conversion through <c>double</c> can round them.
    /// </para>
    /// </summary>
    /// <param name="CountUid">The sheet.</param>
    /// <param name="LocationUid">Where it was counted.</param>
    /// <param name="BusinessDay">When the sheet counts toward.</param>
    /// <param name="UncountedToZero">Whether the sheet takes lines that were not counted as zero.</param>
    /// <param name="LineUid">The line.</param>
    /// <param name="ProductUid">The product.</param>
    /// <param name="ProductName">The captured product name.</param>
    /// <param name="UnitCode">The captured unit code.</param>
    /// <param name="UnitPrecision">The captured unit precision.</param>
    /// <param name="ExpectedScaled">The snapshot, at six places.</param>
    /// <param name="CountedScaled">What was counted, or null when the line was not counted.</param>
    /// <param name="UnitCostScaled">The four-place unit cost, zero when none was recorded.</param>
    /// <param name="SnapshotAtMicros">When the snapshot was taken, as the writer's microsecond instant.</param>
    /// <param name="CountedAtMicros">When it was counted, as the writer's microsecond instant.</param>
    /// <param name="BatchUid">The batch, when the product tracks batches.</param>
    /// <param name="CategoryUid">The product's category, when it has one.</param>
    /// <param name="CategoryName">The category's name at the count, for grouping.</param>
    /// <param name="CounterUid">The person recorded by the final round's reading.</param>
    private sealed record CountedLine(
        Guid CountUid,
        Guid LocationUid,
        DateOnly BusinessDay,
        bool UncountedToZero,
        Guid LineUid,
        Guid ProductUid,
        string ProductName,
        string UnitCode,
        int UnitPrecision,
        long ExpectedScaled,
        long? CountedScaled,
        long UnitCostScaled,
        long SnapshotAtMicros,
        long? CountedAtMicros,
        Guid? BatchUid,
        Guid? CategoryUid,
        string CategoryName,
        Guid? CounterUid)
    {
        /// <summary>The line as the domain value the difference is defined on, in the unit it was written in.</summary>
        public StockCountLine ToLine(Currency currency)
        {
            // The captured unit is rebuilt as a base unit from its code and precision alone, so
            // the line converts to base through ToBase without a catalog read.
            var unit = Unit.CreateBase(UnitCode, UnitPrecision);

            return new StockCountLine(
                LineUid,
                ProductUid,
                ProductName,
                Quantity.FromScaledUnits(ExpectedScaled, unit),
                CountedScaled is long scaled ? Quantity.FromScaledUnits(scaled, unit) : null,
                Money.FromScaledUnits(UnitCostScaled, currency),
                CountInstants.FromMicroseconds(SnapshotAtMicros),
                CountedAtMicros is long at ? CountInstants.FromMicroseconds(at) : null,
                BatchUid,
                string.Empty,
                string.Empty,
                CategoryUid,
                CategoryName);
        }
    }

    /// <summary>One group's position in the grouping being folded.</summary>
    /// <param name="SubjectUid">The counter, category, or location the group is about; none under <see cref="CountAccuracyGrouping.Period"/>.</param>
    /// <param name="SubjectName">The captured name under a category grouping.</param>
    /// <param name="Period">The first day of the month under <see cref="CountAccuracyGrouping.Period"/>.</param>
    private readonly record struct GroupKey(Guid? SubjectUid, string SubjectName, DateOnly? Period);

    /// <summary>A group's partial fold, carried in base units and in money.</summary>
    /// <param name="Counts">The sheets the group's lines came from.</param>
    /// <param name="Lines">The lines folded.</param>
    /// <param name="SnapshotScaledUnits">The sum of written snapshots, in base units at base precision.</param>
    /// <param name="ShrinkageScaledUnits">The sum of unexplained differences, in base units at base precision.</param>
    /// <param name="SnapshotValue">The snapshots valued at their own unit cost, at full precision.</param>
    /// <param name="ShrinkageValue">The differences valued at their own unit cost, at full precision.</param>
    private readonly record struct Running(
        HashSet<Guid> Counts,
        int Lines,
        long SnapshotScaledUnits,
        long ShrinkageScaledUnits,
        decimal SnapshotValue,
        decimal ShrinkageValue)
    {
        /// <summary>
        /// A fresh empty fold for a group to start from. A struct with a reference field copies the
        /// reference, so each group must get its own set, or every group would see every other
        /// group's counts.
        /// </summary>
        public static Running Empty
            => new(new HashSet<Guid>(), 0, 0, 0, 0, 0);

        /// <summary>This fold with one more line added to it.</summary>
        public Running With(
            Guid countUid,
            long snapshotScaled,
            long shrinkageScaled,
            decimal snapshotValue,
            decimal shrinkageValue)
        {
            // A default Running, as opposed to Running.Empty, carries a null set. This fallback
            // gives it a fresh one instead of failing on the first line.
            var counts = Counts ?? new HashSet<Guid>();
            // The set is added to in place and handed on to the returned fold. The previous fold
            // is always replaced in the tally by the caller, so no older copy goes on seeing the
            // old contents.
            counts.Add(countUid);

            return new Running(counts, Lines + 1, SnapshotScaledUnits + snapshotScaled, ShrinkageScaledUnits + shrinkageScaled,
                SnapshotValue + snapshotValue, ShrinkageValue + shrinkageValue);
        }
    }
}
