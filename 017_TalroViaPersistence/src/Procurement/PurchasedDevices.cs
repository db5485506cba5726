using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Inventory;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Procurement;

/// <summary>What one delivery brought in, as identity rows. Built once from the prepared lines and the chosen
/// location, then asked for the stock movements and the rows that persist the units.</summary>
[EditionFeature(Feature.DeviceIdentity)]
internal sealed class PurchasedDevices : IDeviceCargo
{
    /// <summary>One delivery line's identities, in receipt order, next to its prorated costs — parallel lists,
    /// so the two writes can never disagree on which device carries which cost.</summary>
    internal sealed record LineUnits(IReadOnlyList<Serial> Units, IReadOnlyList<Money> Costs);

    private readonly IReadOnlyList<LineUnits?> lines;
    private readonly string country;

    private PurchasedDevices(
        IReadOnlyList<LineUnits?> lines,
        IReadOnlyList<Serial> units,
        IReadOnlyDictionary<Guid, IReadOnlyList<DeviceCode>> readmissions,
        IReadOnlyList<Serial> before,
        string country)
    {
        this.lines = lines;
        Units = units;
        Readmissions = readmissions;
        Before = before;
        this.country = country;
    }

    /// <summary>Each receipt line's identities — null for a line with no devices, so the two sides index together.</summary>
    internal IReadOnlyList<LineUnits?> Lines => lines;

    /// <summary>Every identity this delivery brought in, flat, in receipt order.</summary>
    internal IReadOnlyList<Serial> Units { get; }

    /// <summary>The held rows readmission reactivates rather than insert, with the codes each is still missing.</summary>
    internal IReadOnlyDictionary<Guid, IReadOnlyList<DeviceCode>> Readmissions { get; }

    /// <summary>Each unit as it stood before this delivery, in the same order as <see cref="Units"/>.</summary>
    internal IReadOnlyList<Serial> Before { get; }

    public bool IsEmpty => Units.Count == 0;

    /// <summary>The intake's report: every unit this delivery stocked, described. A readmitted device is
    /// described with the codes it gains; reports nothing when there is nothing to report.</summary>
    public IReadOnlyList<DeviceIntaked>? Intaked()
    {
        // Null, not an empty list, when nothing was stocked.
        if (IsEmpty)
        {
            return null;
        }

        var described = new List<DeviceIntaked>();
        described.AddRange(Units.Select(Associated));
        return described;
    }

    private DeviceIntaked Associated(Serial unit, int position)
    {
        // Before runs parallel to Units, so the same position finds the unit's prior state. Null
        // means the device was not held before.
        var held = Before[position];
        return new DeviceIntaked(
            unit.Uid,
            Readmissions.TryGetValue(unit.Uid, out var others) && others.Count > 0
                ? DescribeUnit(unit with { Codes = [.. unit.Codes, .. others] })
                : DescribeUnit(unit),
            held is null ? null : DescribeUnit(held));
    }

    /// <summary>The one description every device-first surface returns — what a unit is called in words a
    /// person may read (RegisterSerialOperation.Describe).</summary>
    private static string DescribeUnit(Serial unit)
    {
        var text = string.Empty;
        Describe(unit, ref text);
        return text;
    }

    private static void Describe(Serial unit, ref string text) =>
        text = RegisterSerialOperation.Describe(unit);

    /// <summary>Plans the delivery's units and works out their unit costs — fully, before anything is saved,
    /// because a refusal can only be reported while the write is still free to refuse. Returns
    /// <see cref="DeviceFault.None"/> with this object, a fault and the receipt line that held it, or a fault
    /// and every per-device finding the plan accumulated.</summary>
    internal static Result Prepare(
        DeviceIntakePlanner? planner,
        IReadOnlyList<DeviceLineInput> lines,
        IReadOnlyList<StockedProduct> products,
        Guid locationUid,
        Guid supplierUid,
        Guid receiptUid,
        string country,
        bool fromCustomer = false)
    {
        // A line-level refusal carries no findings and no devices. The caller reports it against
        // line alone.
        Result Faulted(DeviceFault fault, int line) => new(fault, line, [], null);

        var rows = new List<DeviceIntakeRow>();
        var origin = new List<(int Line, int Rank)>();
        var perLine = new Money[lines.Count][];
        var tracked = new Dictionary<Guid, StockedProduct>();

        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var product = products[i];
            var count = line.Devices?.Count ?? 0;

            if (!product.SerialTracked)
            {
                if (count > 0)
                {
                    return Faulted(DeviceFault.NotAvailable, i);
                }

                continue;
            }

            if (count == 0)
            {
                return Faulted(DeviceFault.LineNeedsDevices, i);
            }

            if (planner is null)
            {
                return Faulted(DeviceFault.NotAvailable, i);
            }

            // One device being one unit keeps the cost arithmetic whole: the line total is divided across the
            // identities, so a quantity that disagreed would be a receipt that moved stock one way and cost the other.
            if (line.Quantity.ToBase().ScaledUnits != checked(count * 1_000_000L))
            {
                // Scaled base units count a million per whole unit. Three devices need a base
                // quantity of exactly 3_000_000 scaled units, so 2.5 units against three devices
                // is refused. The multiplication is checked and throws rather than wrapping.
                return Faulted(DeviceFault.CountDiffers, i);
            }

            if (line.LineTotal.IsNegative)
            {
                return Faulted(DeviceFault.CostNegative, i);
            }

            // Gives one cost per device, indexed by rank, so row rank and cost rank stay paired in
            // LineUnits.
            perLine[i] = line.LineTotal.Allocate(count);
            // Keyed by product, so two lines of the same product leave a single entry.
            tracked[line.ProductUid] = product;

            for (var rank = 0; rank < count; rank++)
            {
                var device = line.Devices![rank];
                rows.Add(new DeviceIntakeRow(
                    line.ProductUid,
                    device.Codes,
                    device.Condition,
                    device.SellingPrice,
                    device.MinPrice,
                    perLine[i][rank],
                    device.BatteryHealthPercent,
                    device.BatteryCycleCount,
                    device.ConditionNote,
                    device.Facts,
                    device.ReadmitSerialUid));
                origin.Add((i, rank));
            }
        }

        if (rows.Count == 0)
        {
            // With no tracked lines, every line entry is null, so Movements passes each line's own
            // movement through unchanged.
            return new(DeviceFault.None, 0, [], new PurchasedDevices(
                new LineUnits?[lines.Count], [], new Dictionary<Guid, IReadOnlyList<DeviceCode>>(), [], country));
        }

        // planner cannot be null here. Any row means some tracked line got past the null-planner
        // check above.
        var plan = planner!.Plan(locationUid, supplierUid, null, rows, tracked, fromCustomer);
        if (!plan.IsGood)
        {
            var findings = new List<DeviceFinding>();
            findings.AddRange(plan.Results
                .Select((each, position) => (each, At: origin[position]))
                .Where(each => each.each.Verdict != SerialLineVerdict.Ok)
                .Select(each => new DeviceFinding(
                    each.At.Line, each.At.Rank, (int)each.each.Verdict, each.each.Code,
                    each.each.ConflictUid, each.each.OtherConflictUid)));
            // Per-device findings replace the line index, which stays zero. The caller must read
            // Findings for where each conflict sits.
            return new(DeviceFault.Refused, 0, findings, null);
        }

        var placed = plan;
        var cargoLines = new LineUnits?[lines.Count];
        var stamped = new List<Serial>(rows.Count);
        var previous = new List<Serial>(rows.Count);
        var next = 0;
        // This walk has to visit lines in the same order as the planning loop and skip the same
        // untracked lines, because next indexes the planner's flat Units and Before lists. Lines
        // with a null cost array added no rows, so they must not advance next either.
        for (var i = 0; i < lines.Count; i++)
        {
            var costs = perLine[i];
            if (costs is not null)
            {
                var units = new List<Serial>(costs.Length);
                for (var j = 0; j < costs.Length; j++)
                {
                    // The planner leaves the receipt unset, so every unit is stamped here, before
                    // it reaches Units, Lines or the link rows.
                    var unit = placed.Units[next] with { ReceiptUid = receiptUid };
                    units.Add(unit);
                    stamped.Add(unit);
                    previous.Add(placed.Before[next]);
                    next++;
                }

                cargoLines[i] = new LineUnits(units, costs);
            }
        }

        return new(DeviceFault.None, 0, [], new PurchasedDevices(
            cargoLines, stamped, placed.Readmissions, previous, country));
    }

    /// <summary>The stock-in movements, each carrying its unit's identity and next to it the cost the unit
    /// carries — a device is one unit of its product, in the batch its line's movement named.</summary>
    public IReadOnlyList<StockMovementRequest> Movements(
        DeliveryPlan plan,
        Guid receiptUid,
        Guid locationUid,
        IReadOnlyList<StockedProduct> products)
    {
        var stock = plan.MovementsFor(receiptUid);
        var movements = new List<StockMovementRequest>(stock.Count + Units.Count);

        // Each tracked line's own movement is replaced by one per unit, same order.
        for (var i = 0; i < stock.Count; i++)
        {
            // Movements are indexed in step with Lines, so the plan must yield one movement per
            // receipt line, in receipt line order.
            var mine = lines[i];
            if (mine is null)
            {
                movements.Add(stock[i]);
                continue;
            }

            // Every per-unit movement moves exactly one base unit of the line's product and keeps
            // the batch of the line movement it replaces.
            var unit = Quantity.FromDecimal(1m, products[i].BaseUnit);
            for (var j = 0; j < mine.Units.Count; j++)
            {
                movements.Add(
                    new StockMovementRequest(
                        mine.Units[j].ProductUid,
                        locationUid,
                        unit,
                        MovementDirection.Increase,
                        MovementReason.PurchaseReceipt,
                        StockSourceType.PurchaseReceipt,
                        receiptUid,
                        mine.Costs[j],
                        BatchUid: stock[i].BatchUid,
                        SerialUid: mine.Units[j].Uid));
            }
        }

        return movements;
    }

    /// <summary>The insert rows for each new unit; a readmitted unit keeps its own identity, adds the codes it
    /// was still missing, and inserts nothing.</summary>
    public IReadOnlyList<FinalisationRow> UnitRows(DatastoreConnection connection, long createdAtUtc)
    {
        // Capacity assumes about three rows per inserted unit. It is only a starting size.
        var rows = new List<FinalisationRow>(Units.Count * 3);
        foreach (var unit in Units)
        {
            if (!Readmissions.TryGetValue(unit.Uid, out var existing))
            {
                rows.AddRange(SqliteSerialStore.InsertRows(unit, createdAtUtc));
                continue;
            }

            // The readmitted row's state is read again on the writing connection; a missing row, or one whose
            // state counts as held, is refused.
            if (SqliteSerialStore.StateWithin(connection, unit.Uid) is not { } state ||
                SerialStateRules.IsHeld(state.State))
            {
                // Throwing aborts the whole finalisation, so a device taken by another write in
                // the meantime never gets a half-written receipt.
                throw new DeviceRace();
            }

            // A readmission reuses the existing row. existing holds the codes it gains, and the
            // unit's current code count goes along with them.
            rows.AddRange(SqliteSerialStore.ReadmitRows(unit, existing, unit.Codes.Count));
        }

        return rows;
    }

    public IReadOnlyList<FinalisationRow> LinkRows(IReadOnlyList<Guid> receiptLineUids)
    {
        // One link row per delivered unit, carrying a copy of the unit's facts as received.
        var rows = new List<FinalisationRow>(Units.Count);
        for (var line = 0; line < lines.Count; line++)
        {
            var mine = lines[line];
            if (mine is null)
            {
                continue;
            }

            foreach (var unit in mine.Units)
            {
                var json = UnitFactsCopyJson.Write(UnitFactsCopy.Take(
                    unit.Condition, unit.BatteryHealthPercent, unit.BatteryCycleCount,
                    unit.ConditionNote, unit.Facts, country, unit.Codes));
                // receiptLineUids must be indexed like Lines, one uid per receipt line, including
                // lines that carry no devices.
                var lineUid = receiptLineUids[line];
                var serialUid = unit.Uid;
                rows.Add(new FinalisationRow(
                    "INSERT INTO goods_receipt_line_unit (line_uid, serial_uid, unit_facts_json) VALUES (?1, ?2, ?3);",
                    statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, lineUid);
                        SecurityRowStamp.BindUid(statement, 2, serialUid);
                        // Facts that produce no JSON are stored as SQL NULL, not as text.
                        if (json is null)
                        {
                            raw.sqlite3_bind_null(statement, 3);
                        }
                        else
                        {
                            raw.sqlite3_bind_text(statement, 3, json);
                        }
                    }));
            }
        }

        return rows;
    }

    /// <summary>The identity a single-unit line carries; null when the line carried no identity or more than one.</summary>
    public Guid? SingleUnitOf(int line)
    {
        var mine = lines[line];
        // Only a line with exactly one unit yields an identity. Null lines and multi-unit lines
        // both give null.
        return mine is { Units.Count: 1 } ? mine.Units[0].Uid : null;
    }

    /// <summary>Whether any unit this receipt stocked has since left the state, location or product it was
    /// received into.</summary>
    internal static bool AnyDeviceHasMoved(
        DatastoreConnection connection,
        IReadOnlyList<StockLedgerEntry> received)
    {
        foreach (var entry in received)
        {
            // Untracked ledger entries have no serial and cannot have moved as devices.
            if (entry.SerialUid is not { } serial)
            {
                continue;
            }

            var state = SqliteSerialStore.StateWithin(connection, serial);
            // A unit counts as still in place only while it is waiting to be checked or in stock at the location it
            // was received into. A missing serial row counts as moved.
            if (state is null ||
                state.Value.State is not (SerialState.ToCheck or SerialState.InStock) ||
                state.Value.LocationUid != entry.LocationUid)
            {
                return true;
            }

            // An unknown product is not treated as a move. Only a known, different product is.
            if (SqliteSerialStore.ProductWithin(connection, serial) is { } product &&
                product != entry.ProductUid)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The rows that void each received unit, leaving it from to-check or in stock.</summary>
    internal static IReadOnlyList<FinalisationRow> VoidRows(IReadOnlyList<StockLedgerEntry> received)
    {
        var rows = new List<FinalisationRow>();
        // Only serial entries produce rows. Each unit leaves for ReturnedToSupplier, and only from ToCheck
        // or InStock.
        rows.AddRange(received.Where(entry => entry.SerialUid is not null)
            .Select(entry => SqliteSerialStore.LeaveRow(
                entry.SerialUid!.Value, SerialState.ReturnedToSupplier, null, SerialState.ToCheck, SerialState.InStock)));
        return rows;
    }

    internal readonly record struct Result(DeviceFault Fault, int Line, IReadOnlyList<DeviceFinding> Findings, PurchasedDevices? Devices);

    internal sealed class DeviceRace : Exception;
}
