/*
 * Seeds a developer sample catalogue's devices into the shop. It registers the serials not yet on
 * record, one intake per product family, and then drives each device to its catalogue fate through
 * the guarded sale, buy-back, price-change and write-off operations. Each device's stock ledger is
 * reread so that a repeated run only does the steps still missing. The pass result is then folded
 * into the import's outcome, where a hard failure turns the verdict into Refused and a skip only
 * adds a note.
 */
using TalroVia.Application.Interchange.Products;
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    // One pass over the devices of a developer sample catalogue. The devices not yet on record
    // are taken in by serial, and each device is then worked towards its catalogue fate: sold,
    // bought back, resold or written off. All of it goes through the same guarded operations
    // every other caller of these screens uses, not straight into the repositories.
    async Task<DevDevicesPass> DevDevicesPassAsync(string name, CancellationToken cancellationToken)
    {
        // An unknown catalogue name and a catalogue without devices both end here with the empty
        // pass.
        var devices = DevCatalogueDevices.Find(name);
        if (devices.Count == 0)
        {
            return DevDevicesPass.None;
        }

        // Against an edition without devices or without purchases the pass would be refused for
        // a reason with nothing to do about it, so the devices simply do not run there.
        if (!EditionFeatures.Has(Feature.Devices) || !EditionFeatures.Has(Feature.Purchases))
        {
            return DevDevicesPass.None with
            {
                Skipped = "this edition has no devices or no purchases, so the devices were left out",
            };
        }

        // The location is bound to landed, which every intake, sale, buy-back and write-off below
        // uses.
        var locationUid = SellableLocationOrNone();
        if (locationUid is not { } landed)
        {
            return DevDevicesPass.None with { Failure = "the shop has no location for the devices to land at" };
        }

        // The country is resolved for this branch and register, and only the buy-back step uses
        // it.
        var country = Settings.Effective(SettingsCatalog.BusinessCountry, new SettingScopeContext(
            branchUid: BranchUid,
            registerUid: RegisterUid)).Value;

        // Every guarded call below runs as this actor, which holds exactly these permissions.
        var actor = DevSeedActor(
            TalroVia.Application.Security.Permissions.InventoryView,
            TalroVia.Application.Security.Permissions.InventorySerialManage,
            TalroVia.Application.Security.Permissions.InventoryAdjust,
            TalroVia.Application.Security.Permissions.ProductViewCost,
            TalroVia.Application.Security.Permissions.SalesCreate,
            TalroVia.Application.Security.Permissions.PurchaseBillCreate,
            TalroVia.Application.Security.Permissions.CustomerCreate,
            TalroVia.Application.Security.Permissions.CustomerView,
            TalroVia.Application.Security.Permissions.CustomerEdit,
            TalroVia.Application.Security.Permissions.SupplierCreate);

        // Counts only serials that are newly registered; a replayed intake adds nothing.
        var taken = 0;
        var batches = new List<(DevCatalogueDevice Device, Domain.Catalog.Product Product)>();
        foreach (var device in devices)
        {
            // A missing SKU stops the pass before any intake runs, which is why the later lookup
            // by SKU can assume a product.
            var product = Products.FindBySku(device.Sku);
            if (product is null)
            {
                return DevDevicesPass.None with
                {
                    Failure = $"a device names {device.Sku}, which the catalogue did not create",
                };
            }

            // A device counts as already on record when its first code is, whatever its other
            // codes are.
            if (SerialRecords.FindByCode(device.Codes[0]) is null)
            {
                batches.Add((device, product));
            }
        }

        // The key is the parent's uid when the product has one and its own uid otherwise, so two
        // variants of one parent go into a single intake.
        foreach (var batch in batches.GroupBy(each => each.Product.ParentUid ?? each.Product.Uid))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A product family's devices go in as one intake, one row per serial.
            var rows = batch
                .Select(each => new DeviceIntakeRow(each.Device.Codes[0], each.Product.Uid, null))
                .ToList();

            // The request key is built from the catalogue name and the first code of the group's
            // first device, and a repeated key may come back as Replayed.
            var outcome = await Serials.Register.InvokeAsync(
                    actor,
                    new SerialIntake(
                        DevKeyOf(name, "receive", batch.First().Device.Codes[0]),
                        landed,
                        rows,
                        null,
                        null,
                        MovementReason.PurchaseReceipt,
                        $"Developer sample catalogue '{name}': devices"),
                    cancellationToken)
                .ConfigureAwait(false);

            // Any verdict other than Executed, or a result that did not register, stops the whole
            // pass; families already registered stay registered and are reported in taken.
            if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is not { Registered: true })
            {
                // Names at most four of the refused lines, each as its verdict followed by its
                // code.
                var refusedLines = outcome.Result is null
                    ? "no outcome"
                    : string.Join(", ", outcome.Result.Lines
                        .Where(line => line.Verdict != SerialLineVerdict.Ok)
                        .Take(4)
                        .Select(line => $"{line.Verdict} {line.Code}"));

                return new DevDevicesPass(
                    taken,
                    0,
                    0,
                    0,
                    string.Empty,
                    $"the devices of {batch.First().Device.Sku} were refused ({outcome.Verdict}, {outcome.Result?.Verdict}: {refusedLines})");
            }

            // A replayed intake registered nothing new, so its rows are not counted again.
            if (!outcome.Result.Replayed)
            {
                taken += rows.Count;
            }
        }

        var sold = 0;
        var boughtBack = 0;
        var writtenOff = 0;
        var refused = string.Empty;

        // The sample customer is looked up once, the first time a fate needs one, and then
        // stands for every device after that.
        Customer? sampleCustomer = null;

        // Devices whose fate is InStock are finished once they have been received.
        foreach (var device in devices.Where(each => each.Fate != DevDeviceFate.InStock))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var product = Products.FindBySku(device.Sku)!;
            var record = SerialRecords.FindByCode(device.Codes[0]);
            if (record is null)
            {
                // A device that is still missing after intake is a hard failure and ends the pass.
                return new DevDevicesPass(taken, sold, boughtBack, writtenOff, refused, $"{device.Codes[0]} is not in the shop after it was received");
            }

            if (device.Fate == DevDeviceFate.WrittenOff)
            {
                // Only a device that is in stock is written off, so a rerun skips one that is
                // already gone.
                if (record.State != SerialState.InStock)
                {
                    continue;
                }

                var writeOff = await WriteOffDevAsync(name, actor, landed, product, record, cancellationToken)
                    .ConfigureAwait(false);
                // An empty string means the write-off went through; any text is the failure that
                // ends the pass.
                if (writeOff.Length > 0)
                {
                    return new DevDevicesPass(taken, sold, boughtBack, writtenOff, refused, writeOff);
                }

                writtenOff++;
                continue;
            }

            // The ledger tells how far an earlier run already took the device, so a second run
            // only does what is still missing.
            var ledger = StockLedger.Read(new StockLedgerQuery(SerialUid: record.Uid));
            var sales = ledger.Count(entry => entry.Reason == MovementReason.Sale);
            // Arrivals are positive movements that are neither transfers nor corrections. A fresh
            // device has one arrival from its purchase receipt, and a device that has been bought
            // back has two.
            var arrivals = ledger.Count(entry => entry.QuantityDelta.ToDecimal() > 0m
                                                 && entry.Reason is not (MovementReason.TransferIn or MovementReason.TransferOut)
                                                 && entry.Reason != MovementReason.StockCorrection);
            // Only BoughtBackAndResold expects a second sale; every other fate here stops after
            // one.
            var expectedSales = device.Fate == DevDeviceFate.BoughtBackAndResold ? 2 : 1;
            // Every fate except Sold, including a write-off that was handled earlier, would need
            // the sample customer.
            var needsCustomer = device.Fate != DevDeviceFate.Sold;
            Customer? customer = null;

            if (needsCustomer)
            {
                if (sampleCustomer is null)
                {
                    // When no customer can be had, the pass ends with the failure text that came
                    // with it.
                    var (found, failure) = await EnsureDevSampleCustomerAsync(actor, cancellationToken).ConfigureAwait(false);
                    sampleCustomer = found;
                    if (sampleCustomer is null)
                    {
                        return new DevDevicesPass(taken, sold, boughtBack, writtenOff, refused, failure);
                    }
                }

                customer = sampleCustomer;
            }

            // A failed sale is soft. Its text goes into refused, which keeps only the latest one,
            // and the loop moves on to the next device.
            if (sales == 0 && record.State == SerialState.InStock)
            {
                // The first sale uses SoldFor and falls back to Price.
                var (wasSold, failure) = await SellDevAsync(record, product, device.SoldFor ?? device.Price, landed, customer, cancellationToken)
                    .ConfigureAwait(false);
                if (!wasSold)
                {
                    refused = failure;
                    continue;
                }

                sold++;
                sales = 1;
                // The record is read again because the sale changed its state, which the next
                // steps test.
                record = SerialRecords.Find(record.Uid)!;
            }

            // Trace for a fresh BoughtBackAndResold device: the ledger shows sales 0 and arrivals
            // 1, it is sold so sales becomes 1, and here arrivals 1 < 2 with state Sold, so it is
            // bought back. On a rerun the ledger shows two arrivals and this step is skipped.
            if (needsCustomer && sales >= 1 && arrivals < 2 && record.State == SerialState.Sold)
            {
                // Unlike a failed sale, a failed buy-back ends the pass.
                var buyBack = await BuyBackDevAsync(name, actor, device, product, record, landed, country, customer, cancellationToken)
                    .ConfigureAwait(false);
                if (buyBack.Length > 0)
                {
                    return new DevDevicesPass(taken, sold, boughtBack, writtenOff, refused, buyBack);
                }

                boughtBack++;
                arrivals = 2;
                record = SerialRecords.Find(record.Uid)!;
            }

            // The device is resold only when it has been sold once, bought back and is in stock
            // again, which is exactly the state the earlier steps leave on a first run.
            if (expectedSales == 2 && sales == 1 && arrivals >= 2 && record.State == SerialState.InStock)
            {
                // The resale price is SoldAgainFor, then BackPrice, then Price, and it may be
                // null.
                var resalePrice = device.SoldAgainFor ?? device.BackPrice ?? device.Price;

                // A bought-back device has no selling price of its own yet, so it gets the
                // catalogue's resale price before it is sold again.
                if (record.SellingPrice is null && resalePrice is { } price)
                {
                    var response = await Serials.UpdateFacts.InvokeAsync(
                            actor,
                            new DeviceFactsChange(
                                Uid: record.Uid,
                                Condition: record.Condition,
                                SellingPrice: Money.FromDecimal(price, BaseCurrency),
                                MinPrice: record.MinPrice,
                                BatteryHealthPercent: record.BatteryHealthPercent,
                                BatteryCycleCount: record.BatteryCycleCount,
                                ConditionNote: record.ConditionNote,
                                Facts: record.Facts),
                            cancellationToken)
                        .ConfigureAwait(false);

                    // Saved and Unchanged both count as success; anything else is a soft failure,
                    // and this device is skipped without being resold.
                    if (response.Verdict != GuardVerdict.Executed ||
                        response.Result.Verdict is not (DeviceFactsVerdict.Saved or DeviceFactsVerdict.Unchanged))
                    {
                        refused = $"the price of {record.SerialNo} was not set ({response.Verdict}, {response.Result?.Verdict})";
                        continue;
                    }

                    record = SerialRecords.Find(record.Uid)!;
                }

                // The resale is made without a customer, unlike the first sale of this fate.
                var (resold, failure) = await SellDevAsync(record, product, resalePrice, landed, null, cancellationToken)
                    .ConfigureAwait(false);
                if (!resold)
                {
                    refused = failure;
                    continue;
                }

                sold++;
            }
        }

        // Failure is empty here; refused carries the last soft failure, if there was one.
        return new DevDevicesPass(taken, sold, boughtBack, writtenOff, refused, string.Empty);
    }

    // Moved here from .Reports.cs, .BulkEditAndLibrary.cs and .CachedLambdas.cs: the rest of the devices pass, out of the build with it.
    /// <summary>The dev seed's import pass merged with its catalogue devices pass.</summary>
    async Task<DevSeedOutcome> SeedAndMergeDevicesAsync(DevSeedOutcome import, string name, CancellationToken cancellationToken) {
        // Runs the devices pass for the same catalogue after the import, and the import's outcome
        // stays the base that the result is folded into.
        var devices = await DevDevicesPassAsync(name, cancellationToken).ConfigureAwait(false);
        return WithDevices(import, devices);
    }

    /// <summary>
    /// As the lots pass: a devices failure turns the outcome into Refused, a skip only adds a
    /// note, and with nothing written the import is returned as it is.
    /// </summary>
    static DevSeedOutcome WithDevices(DevSeedOutcome import, DevDevicesPass devices) {
        // A hard failure replaces the verdict with Refused and keeps the import's detail in front
        // of it.
        if (devices.Failure is { Length: > 0 } failure) {
            return new DevSeedOutcome(DevSeedVerdict.Refused,
                FormattableString.Invariant($"{import.Detail} The catalogue devices stopped: {failure}."));
        }
        // A skip leaves the import's verdict as it was and only appends the note.
        if (devices.Skipped.Length > 0) {
            return import with { Detail = FormattableString.Invariant($"{import.Detail} Note: {devices.Skipped}.") };
        }
        // When all four counts are zero, nothing about the devices is reported.
        if (devices.Received + devices.Sold + devices.BoughtBack + devices.WrittenOff == 0) {
            return import;
        }
        // Work was done, so the verdict becomes Applied, unless the import had already been
        // refused. Example: received 3, sold 2, bought back 1, written off 0 is appended to the
        // detail.
        return new DevSeedOutcome(
            import.Verdict == DevSeedVerdict.Refused ? DevSeedVerdict.Refused : DevSeedVerdict.Applied,
            FormattableString.Invariant($"{import.Detail} Catalogue devices: received {devices.Received}, sold {devices.Sold}, bought back {devices.BoughtBack}, written off {devices.WrittenOff}."));
    }

        /// <summary>
        /// SeedDevices fills seeded; if it is left null, the import is returned unchanged.
        /// </summary>
        private async Task<DevSeedOutcome> WithDevicesAsync(
            DevSeedOutcome import,
            string name,
            CancellationToken cancellationToken)
        {
            Task<DevSeedOutcome>? seeded = null;
            // Starts the seed-and-merge task and hands it back through the ref parameter rather
            // than returning it.
            SeedDevices(import, name, cancellationToken, ref seeded);
            return seeded is null
                ? import
                : await seeded.ConfigureAwait(false);
        }

        private void SeedDevices(
            DevSeedOutcome import,
            string name,
            CancellationToken cancellationToken,
            ref Task<DevSeedOutcome>? seeded)
        {
            seeded = SeedAndMergeDevicesAsync(import, name, cancellationToken);
        }


        /// <summary>
        /// The same family key that groups the intake batches: the parent's uid, or the product's
        /// own uid when it has no parent.
        /// </summary>
        internal Guid FamilyUid((DevCatalogueDevice, Product) each) => each.Item2.ParentUid ?? each.Item2.Uid;


        /// <summary>
        /// The same test that selects which devices the fate loop works on.
        /// </summary>
        internal bool IsChangedDevice(DevCatalogueDevice each) => each.Fate != DevDeviceFate.InStock;

}
