using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// Judges a whole batch of device-intake rows and turns a clean batch into the
    /// serials to store.
    ///
    /// Each row's numbers are first shaped on their own: a product with variants, a
    /// missing or ill-formed number, too many numbers, or a number met more than once
    /// in the batch is refused. The numbers that pass are then looked up in the serial
    /// store in one go, so a number already stored, or numbers that belong to two
    /// stored devices, are refused; a row may readmit a remembered device that is no
    /// longer held, adding only the numbers it does not already carry.
    ///
    /// A batch with any refused row plans nothing; otherwise every row becomes a new
    /// serial or a readmitted one.
    /// </summary>
    [EditionFeature(Feature.Devices)]
    public sealed class DeviceIntakePlanner
    {
        private readonly ISerialStore serials;
        private readonly IIdGenerator ids;
        private readonly Func<string> country;
        private readonly DeviceWarrantyContext warranty;
        // Looks up a product's price ceiling; when absent no selling price is held
        // against a ceiling.
        private readonly Func<Guid, DevicePriceCeiling?>? priceCeilingOf;

        public DeviceIntakePlanner(
            ISerialStore serials,
            IIdGenerator ids,
            Func<string>? country = null,
            DeviceWarrantyContext? warranty = null,
            Func<Guid, DevicePriceCeiling?>? priceCeilingOf = null)
        {
            ArgumentNullException.ThrowIfNull(serials);
            ArgumentNullException.ThrowIfNull(ids);
            // With no country given, an empty string is passed to the facts check.
            this.country = country ?? (() => "");
            this.priceCeilingOf = priceCeilingOf;
            // With no warranty context given, the refusing context is used.
            this.warranty = warranty ?? DeviceWarrantyContext.Refusing;
            this.serials = serials;
            this.ids = ids;
        }

        public PlannedDeviceIntake Plan(
            Guid locationUid,
            Guid? supplierUid,
            Money? receivedCost,
            IReadOnlyList<DeviceIntakeRow> rows,
            IReadOnlyDictionary<Guid, StockedProduct> facts,
            bool fromCustomer = false)
        {
            ArgumentNullException.ThrowIfNull(rows);
            ArgumentNullException.ThrowIfNull(facts);

            var checkedRows = Check(rows, facts, fromCustomer);

            // One refused row refuses the whole batch, so nothing is planned and no id is drawn;
            // the result keeps every row's own verdict, so the caller can show each problem at
            // once.
            if (checkedRows.Results.Any(each => each.Verdict != SerialLineVerdict.Ok))
                return new PlannedDeviceIntake(checkedRows.Results, [], new Dictionary<Guid, IReadOnlyList<DeviceCode>>(), []);

            var (planned, planCodes) = Build(locationUid, supplierUid, receivedCost, rows, checkedRows, fromCustomer);

            var results = new SerialLineResult[rows.Count];
            for (var index = 0; index < results.Length; index++)
                results[index] = new SerialLineResult(index, SerialLineVerdict.Ok, planned[index].Uid, "", default, default);

            return new PlannedDeviceIntake(results, planned, planCodes, checkedRows.Before);
        }

        // The judgement, row by row: first each row's shape, then, for the rows whose
        // shape is sound, the stored devices their numbers name and the row's details.
        private Checked Check(IReadOnlyList<DeviceIntakeRow> rows, IReadOnlyDictionary<Guid, StockedProduct> facts, bool fromCustomer)
        {
            var results = new SerialLineResult[rows.Count];
            var codes = new DeviceCode[rows.Count][];
            var before = new Serial?[rows.Count];
            var added = new DeviceCode[rows.Count][];
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var shaped = new List<int>(rows.Count);
            var ceilings = new Dictionary<Guid, DevicePriceCeiling?>();

            for (var index = 0; index < rows.Count; index++)
            {
                codes[index] = [];
                added[index] = [];
                // Every row is shaped, even after one fails, so a batch reports all its problems.
                // Only rows with an Ok shape go on to the store lookup.
                var (verdict, value) = Shape(rows[index], facts, seen, fromCustomer, out var canonical);
                results[index] = new SerialLineResult(index, verdict, Guid.Empty, value, default, default);
                if (verdict == SerialLineVerdict.Ok)
                {
                    codes[index] = canonical;
                    shaped.Add(index);
                }
            }

            // All the batch's numbers in one look, each number asked once.
            var known = serials.FindByCodes(
                [.. shaped.SelectMany(index => codes[index]).Select(each => each.Code).Distinct(StringComparer.Ordinal)]);

            // A row refused by Shape never reaches the store or the details, so its verdict stays
            // the one Shape gave. Rows here keep their original order.
            foreach (var index in shaped)
            {
                var row = rows[index];
                var (verdict, value, owner, other) = Store(
                    row,
                    codes[index],
                    known,
                    out var returning,
                    out var fresh);
                if (verdict != SerialLineVerdict.Ok)
                {
                    results[index] = new SerialLineResult(index, verdict, Guid.Empty, value, owner, other);
                }
                else
                {
                    // Before and Added are filled only for rows whose store verdict is Ok. Build
                    // reads them just when every row passed, so a null Before always means a new
                    // device.
                    before[index] = returning;
                    added[index] = fresh;
                    var (detailVerdict, detailValue) = Details(
                        row, facts[row.ProductUid].DeviceType,
                        returning?.Facts, fromCustomer, ceilings);
                    // A readmitted row reports the remembered device's uid even when its details
                    // are refused. A new row reports Guid.Empty.
                    results[index] = new SerialLineResult(
                        index, detailVerdict, returning?.Uid ?? Guid.Empty, detailValue, default, default);
                }
            }

            return new Checked(results, codes, before, added);
        }

        // The shape of one row's numbers that needs nothing already stored: a product
        // with variants, a missing, blank or ill-formed number, too many numbers, the
        // customer rules for a device a customer brings, and a number met more than
        // once (on this row or on an earlier one).
        private static (SerialLineVerdict Verdict, string Value) Shape(
            DeviceIntakeRow row,
            IReadOnlyDictionary<Guid, StockedProduct> facts,
            HashSet<string> seen,
            bool fromCustomer,
            out DeviceCode[] canonical)
        {
            canonical = [];
            var product = facts[row.ProductUid]; // a code for a product the caller did not fetch is its bug, surfaced
            if (product.HasVariants)
                return (SerialLineVerdict.ProductIsHeading, string.Empty);

            IReadOnlyList<DeviceCode> codes = row.Codes ?? [];
            if (codes.Count == 0 || codes.Any(each => string.IsNullOrWhiteSpace(each.Code)))
                return (SerialLineVerdict.NumberRequired, string.Empty);
            // The limit is counted on the numbers as entered, before they are unified.
            if (codes.Count > 8)
                return (SerialLineVerdict.TooManyCodes, string.Empty);
            var list = new List<DeviceCode>(codes.Count);
            foreach (var entered in codes)
            {
                var kind = entered.Kind;
                var code = entered.Code.Trim();
                // An undefined kind is refused before its format is checked. The value reported is
                // the trimmed number as entered, not its canonical form.
                if (!Enum.IsDefined(kind)
                    || DeviceCodes.Check(kind, code) is not null)
                    return (SerialLineVerdict.CodeIllFormed, code);
                // Written in the canonical form of its kind, after trimming.
                list.Add(new DeviceCode(DeviceCodes.Canonical(kind, code), kind));
            }

            // What a customer brings is judged by the customer rules for the product's
            // device type; when they raise nothing the list stands as written.
            if (fromCustomer
                && CustomerShape(row, product.DeviceType, list) is { } judged)
                return judged;

            // Unify runs only after the customer rules, so those rules see the list as written.
            // The duplicate check below sees the unified list, so two entries that unify into one
            // number are not counted twice.
            list = [.. DeviceCodes.Unify(list)];

            foreach (var entry in list)
                if (!seen.Add(entry.Code))
                    return (SerialLineVerdict.DuplicateInList, entry.Code);

            canonical = [.. list];
            return (SerialLineVerdict.Ok, string.Empty);
        }

        // The customer rules for a device its customer brings; on a repetition the
        // repeated number is named. Null when the rules raise nothing.
        private static (SerialLineVerdict Verdict, string Value)? CustomerShape(
            DeviceIntakeRow row,
            DeviceType type,
            List<DeviceCode> list)
        {
            if (DeviceCustomerRules.Check(type, list, row.Condition, row.Facts?.LocksCleared) is not { } general)
                return null;
            var value = string.Empty;
            if (general == SerialLineVerdict.RepeatedOnDevice)
            {
                var repeated = new HashSet<string>(StringComparer.Ordinal);
                // The first number seen a second time after unifying is the one named, so the
                // value is in canonical form.
                foreach (var entry in DeviceCodes.Unify(list))
                    if (!repeated.Add(entry.Code))
                    {
                        value = entry.Code;
                        break;
                    }
            }
            return (general, value);
        }

        private static List<Serial> HoldersOf(DeviceCode[] codes, IReadOnlyDictionary<string, Serial> known)
        {
            var found = new List<Serial>(2);
            foreach (var located in codes)
            {
                if (!known.TryGetValue(located.Code, out var holder))
                    continue;
                // Each stored device is listed once, however many of the row's numbers name it, in
                // the order its first number appears. So holders[0] in TwoDevices is the device
                // named first.
                if (found.TrueForAll(current => current.Uid != holder.Uid))
                    found.Add(holder);
            }
            return found;
        }

        // Judges a row's numbers against the stored devices. A new device may carry no
        // stored number. A readmitted device must exist for the same product, must not
        // be held, must already carry at least one of the numbers, and no number may
        // belong to another device; `fresh` is the numbers it does not carry yet.
        private (SerialLineVerdict Verdict, string Value, Guid Owner, Guid Other) Store(
            DeviceIntakeRow row,
            DeviceCode[] codes,
            IReadOnlyDictionary<string, Serial> known,
            out Serial? returning,
            out DeviceCode[] fresh)
        {
            returning = null;
            fresh = [];

            // Readmission is asked by the row, not found from its numbers. Without
            // ReadmitSerialUid, any stored number, even one on a device no longer held, refuses
            // the row as NumberOnRecord.
            if (row.ReadmitSerialUid is { } remembered)
            {
                var current = serials.Find(remembered);
                if (current is null || current.ProductUid != row.ProductUid)
                    return (SerialLineVerdict.ReadmitNotPossible, string.Empty, Guid.Empty, Guid.Empty);
                // A device still held cannot come back. Its serial number is the value, naming the
                // device already in place.
                if (SerialStateRules.IsHeld(current.State))
                    return (SerialLineVerdict.NumberTaken, current.SerialNo, current.Uid, Guid.Empty);

                // Two stored devices among the row's numbers are refused before any
                // number is checked against the remembered device.
                if (TwoDevices(codes, known) is { } contradiction)
                    return contradiction;

                var add = new List<DeviceCode>();
                var reused = false;
                foreach (var located in codes)
                {
                    if (!known.TryGetValue(located.Code, out var holder))
                    {
                        add.Add(located);
                        continue;
                    }
                    if (holder.Uid != current.Uid)
                        return (StoredVerdict(holder), located.Code, holder.Uid, Guid.Empty);
                    reused = true;
                }
                // A readmission must match the remembered device by at least one stored number. A
                // row made only of unknown numbers cannot claim a device. For example, remembered
                // numbers {A}, row {A, B}: fresh is {B}; row {B} alone is refused.
                if (!reused)
                    return (SerialLineVerdict.ReadmitNotPossible, string.Empty, Guid.Empty, Guid.Empty);

                returning = current;
                fresh = [.. add];
                return (SerialLineVerdict.Ok, string.Empty, Guid.Empty, Guid.Empty);
            }

            // For a new device, two stored devices among its numbers are reported ahead of any
            // single stored number.
            if (TwoDevices(codes, known) is { } already)
                return already;

            foreach (var located in codes)
                if (known.TryGetValue(located.Code, out var holder))
                    return (StoredVerdict(holder), located.Code, holder.Uid, Guid.Empty);

            return (SerialLineVerdict.Ok, string.Empty, Guid.Empty, Guid.Empty);
        }

        private static SerialLineVerdict StoredVerdict(Serial holder) =>
            SerialStateRules.IsHeld(holder.State) ? SerialLineVerdict.NumberTaken : SerialLineVerdict.NumberOnRecord;

        // Two stored devices among one set of numbers, when there are any: the first
        // number that names the first device is the value, and both devices are named.
        private static (SerialLineVerdict Verdict, string Value, Guid Owner, Guid Other)? TwoDevices(
            DeviceCode[] codes,
            IReadOnlyDictionary<string, Serial> known)
        {
            var holders = HoldersOf(codes, known);
            if (holders.Count < 2)
                return null;
            var owner = holders[0];
            // The device came from these codes, so First always finds a match here.
            var value = codes.First(each => known.TryGetValue(each.Code, out var holder) && holder.Uid == owner.Uid).Code;
            return (SerialLineVerdict.CodesOfTwoDevices, value, owner.Uid, holders[1].Uid);
        }

        // The details of one row: field limits, negative minimum price or cost, the
        // price screens for a device the shop sells, the facts the device type asks,
        // and the warranty terms.
        private (SerialLineVerdict Verdict, string Value) Details(
            DeviceIntakeRow row,
            DeviceType type,
            DeviceFacts? before,
            bool fromCustomer,
            Dictionary<Guid, DevicePriceCeiling?> ceilings)
        {
            // The note is trimmed before its length is judged, the same way Build trims it before
            // storing.
            SerialLineVerdict? detailVerdict = SerialDetails.Check(row.SellingPrice, row.BatteryHealthPercent, row.BatteryCycleCount,
                    (row.ConditionNote ?? string.Empty).Trim()) switch
                {
                    SerialDetailsProblem.NegativePrice => SerialLineVerdict.PriceNegative,
                    SerialDetailsProblem.BatteryHealthOutOfRange => SerialLineVerdict.BatteryOutOfRange,
                    SerialDetailsProblem.NegativeCycleCount => SerialLineVerdict.CyclesNegative,
                    SerialDetailsProblem.NoteTooLong => SerialLineVerdict.NoteTooLong,
                    _ => null,
                };
            if (detailVerdict is { } detailProblem)
                return (detailProblem, string.Empty);

            // A minimum price or cost of zero passes. Only a negative one is refused.
            if (row.MinPrice is { } floor && floor.ScaledUnits < 0)
                return (SerialLineVerdict.MinPriceNegative, string.Empty);
            if (row.Cost is { } cost && cost.ScaledUnits < 0)
                return (SerialLineVerdict.CostNegative, string.Empty);

            // A customer's own device carries no selling price to screen.
            if (!fromCustomer && PriceVerdict(row, ceilings) is { } price)
                return (price, string.Empty);

            var definition = DeviceTypes.For(type);
            var after = before;

            // Battery facts on a type that does not ask for them are refused.
            if ((row.BatteryHealthPercent is not null && !definition.Asks(DeviceFactKey.BatteryHealth))
                || (row.BatteryCycleCount is not null && !definition.Asks(DeviceFactKey.BatteryCycles)))
                return (SerialLineVerdict.FactNotForType, string.Empty);

            var next = row.Facts ?? DeviceFacts.Empty;
            // For a readmission, the new facts are checked against the remembered device's facts.
            // For a new device there are none to compare.
            if (next.Check(type, country(), after) != DeviceFactsProblem.None)
                return (SerialLineVerdict.FactNotForType, string.Empty);

            var judged = warranty.Judge(row.ProductUid, row.Condition, next, after);
            return judged.Problem switch
            {
                DeviceWarrantyProblem.None => (SerialLineVerdict.Ok, string.Empty),
                DeviceWarrantyProblem.NotUsed => (SerialLineVerdict.WarrantyNotUsed, judged.CoverName ?? string.Empty),
                DeviceWarrantyProblem.NotANewDeviceCover => (SerialLineVerdict.WarrantyNotANewDeviceCover, judged.CoverName ?? string.Empty),
                DeviceWarrantyProblem.AlreadyEnded => (SerialLineVerdict.WarrantyAlreadyEnded, judged.CoverName ?? string.Empty),
                _ => (SerialLineVerdict.WarrantyBeyondLength, judged.CoverName ?? string.Empty),
            };
        }

        // The selling price against the minimum price and the product's price ceiling,
        // the ceiling looked up once per product in the batch.
        private SerialLineVerdict? PriceVerdict(DeviceIntakeRow row, Dictionary<Guid, DevicePriceCeiling?> ceilings)
        {
            if (row.SellingPrice is not { } price)
                return null;
            // A minimum equal to the price passes. A floor of 101 against a price of 100 is
            // refused.
            if (row.MinPrice is { } floor && floor.ScaledUnits > price.ScaledUnits)
                return SerialLineVerdict.MinPriceAbovePrice;
            if (priceCeilingOf is null)
                return null;
            // The cache also stores a null ceiling, so a product without one is not looked up
            // again in the same batch.
            if (!ceilings.TryGetValue(row.ProductUid, out var ceiling))
            {
                ceiling = priceCeilingOf(row.ProductUid);
                ceilings[row.ProductUid] = ceiling;
            }
            // A missing ceiling never refuses a price.
            return ceiling is not null && ceiling.IsExceededBy(price) ? SerialLineVerdict.PriceAboveMrp : null;
        }

        private (List<Serial> Planned, Dictionary<Guid, IReadOnlyList<DeviceCode>> PlanCodes) Build(
            Guid locationUid,
            Guid? supplierUid,
            Money? receivedCost,
            IReadOnlyList<DeviceIntakeRow> rows,
            Checked checkedRows,
            bool fromCustomer)
        {
            var planned = new List<Serial>(rows.Count);
            var planCodes = new Dictionary<Guid, IReadOnlyList<DeviceCode>>();
            for (var index = 0; index < rows.Count; index++)
            {
                var row = rows[index];
                var codes = checkedRows.Codes[index];
                var note = (row.ConditionNote ?? string.Empty).Trim();
                var facts = row.Facts ?? DeviceFacts.Empty;
                // A customer's device is stored with no selling or minimum price, matching the
                // price screen that Details skips for it.
                var sellingPrice = fromCustomer ? null : row.SellingPrice;
                var minPrice = fromCustomer ? null : row.MinPrice;
                var cost = row.Cost ?? receivedCost;

                if (checkedRows.Before[index] is { } previous)
                {
                    // Back to the shelf: location, money, supplier and the row's details
                    // are taken from this intake; the sale line and receipt are cleared,
                    // and the numbers the device did not carry yet are added.
                    var revert = previous with
                    {
                        State = row.CarriesItsFacts ? SerialState.InStock : SerialState.ToCheck,
                        LocationUid = locationUid,
                        SoldSaleLineUid = null,
                        ReceivedCost = cost,
                        SupplierUid = supplierUid,
                        ReceiptUid = null,
                        SellingPrice = sellingPrice,
                        BatteryHealthPercent = row.BatteryHealthPercent,
                        BatteryCycleCount = row.BatteryCycleCount,
                        ConditionNote = note,
                        Condition = row.Condition,
                        MinPrice = minPrice,
                        Facts = facts,
                        Cost = row.Cost,
                    };
                    planned.Add(revert);
                    // Only the numbers the device did not carry are handed on for a readmission. A
                    // new serial's numbers travel inside the Serial itself, so planCodes holds no
                    // entry for it.
                    planCodes[revert.Uid] = checkedRows.Added[index];
                }
                else
                {
                    planned.Add(new Serial(
                        ids.NewId(),
                        row.ProductUid,
                        codes[0].Code,
                        codes,
                        SerialState.InStock,
                        locationUid,
                        SoldSaleLineUid: null,
                        ReceivedCost: cost,
                        SupplierUid: supplierUid,
                        ReceiptUid: null,
                        SellingPrice: sellingPrice,
                        BatteryHealthPercent: row.BatteryHealthPercent,
                        BatteryCycleCount: row.BatteryCycleCount,
                        ConditionNote: note,
                        Condition: row.Condition,
                        MinPrice: minPrice,
                        Facts: facts,
                        Cost: row.Cost));
                }
            }
            return (planned, planCodes);
        }

        // Every row's verdict (in order), the canonical numbers of each row, the stored
        // device a row readmits, and the numbers a readmission adds — computed once by
        // Check and shared with the build.
        private sealed record Checked(
            SerialLineResult[] Results,
            DeviceCode[][] Codes,
            Serial?[] Before,
            DeviceCode[][] Added);
    }
}
