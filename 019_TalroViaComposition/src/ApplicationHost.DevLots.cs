/*
 * Seeds a developer catalogue's dated sample lots into stock. EnsureDevLotsAsync first checks that
 * the catalogue has lots, that the edition tracks batches and that a sellable location exists. It
 * then dates the lots against the current business day, groups them by SKU and hands each group to
 * SeedDevProductLotsAsync, adding up the counts and stopping at the first failure. For each SKU,
 * the product's existing batches are read once and any missing batch number is created. All of the
 * SKU's lots then go into one stock-correction adjustment, keyed so that a re-run replays it
 * instead of adding stock again.
 */
using TalroVia.Application.Interchange.Products;
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// A catalogue without lots returns None. Editions without batches return None with Skipped
    /// set. A missing location sets Failure, so callers can tell a skip from a fault.
    /// </summary>
    private async Task<DevLotsPass> EnsureDevLotsAsync(string name, CancellationToken cancellationToken)
    {
        var lots = DevCatalogueLots.Find(name);
        if (lots.Count == 0)
        {
            return DevLotsPass.None;
        }

        if (!EditionFeatures.Has(Feature.BatchTracking))
        {
            return DevLotsPass.None with { Skipped = "this edition has no batches, so the dated lots were left out" };
        }

        var sellable = SellableLocationOrNone();
        if (sellable is not { } location)
        {
            return DevLotsPass.None with { Failure = "the shop has no location for the lots to land at" };
        }

        var calendar = BusinessCalendar();
        // The business day comes from the effective clock through the calendar, and Resolve uses
        // it to produce each lot's manufacture and expiry dates.
        var day = calendar.DayOf(Clock.Effective);

        // One actor holding view, batch-manage and adjust permissions runs every batch read, batch
        // creation and adjustment made below.
        var actor = DevSeedActor(TalroVia.Application.Security.Permissions.InventoryView, TalroVia.Application.Security.Permissions.InventoryBatchManage, TalroVia.Application.Security.Permissions.InventoryAdjust);

        var created = 0;
        var stocked = 0;

        // The grouping is ordinal, so SKUs that differ only in case form separate groups, and each
        // group becomes one adjustment.
        foreach (var bySku in DevCatalogueLots.Resolve(lots!, day).GroupBy(each => each.Lot.Sku, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var pass = await SeedDevProductLotsAsync(
                name,
                actor,
                location,
                bySku.Key,
                [.. bySku],
                cancellationToken)
                .ConfigureAwait(false);

            created += pass.Created;
            stocked += pass.Stocked;

            // Counts from the failing SKU are still added in. If SKU A creates 2 batches and
            // stocks 2 lines, and SKU B creates 1 and then fails, the result is (3, 2, failure).
            if (pass.Failure.Length > 0)
            {
                return new DevLotsPass(created, stocked, string.Empty, pass.Failure);
            }
        }

        return new DevLotsPass(created, stocked, string.Empty, string.Empty);
    }

    private async Task<(int Created, int Stocked, string Failure)> SeedDevProductLotsAsync(
        string catalogue,
        UserActor actor,
        Guid location,
        string sku,
        IReadOnlyList<DatedDevCatalogueLot> lots,
        CancellationToken cancellationToken)
    {
        var product = Products.FindBySku(sku);
        if (product is null)
        {
            return (0, 0, System.FormattableString.Invariant($"a lot names {sku}, which the catalogue did not create"));
        }

        if (!product.BatchTracked && !product.ExpiryTracked)
        {
            // Stocking a quantity of a product that holds no lot would invent a lot the
            // operator never saw.
            return (0, 0, System.FormattableString.Invariant($"{sku} tracks neither batches nor expiry, so it can hold no dated lot"));
        }

        // The stocked product supplies the base unit that every line's quantity is expressed in.
        if (StockedProducts.Find(product.Uid) is not { } stocked0)
        {
            return (0, 0, System.FormattableString.Invariant($"{sku} is not a stocked product"));
        }

        // The product's lots as they stand, once, rather than one read per line: each line
        // then matches its batch by number.
        var existing = await Batches.List.InvokeAsync(actor, new BatchQuery(product.Uid, true), cancellationToken)
            .ConfigureAwait(false);
        if (existing.Verdict != GuardVerdict.Executed)
        {
            return (0, 0, System.FormattableString.Invariant($"the lots of {sku} could not be read ({existing.Verdict})"));
        }

        // Batches with an empty number are left out, so they never match a lot. If two batches
        // share a number, the later one in the list wins.
        var known = new Dictionary<string, Guid>(StringComparer.Ordinal);
        foreach (var batch in existing.Result ?? Array.Empty<Domain.Inventory.Batch>())
        {
            if (batch.BatchNo.Length > 0)
            {
                known[batch.BatchNo] = batch.Uid;
            }
        }

        var created = 0;
        var stockedLines = new List<Domain.Inventory.AdjustmentLineRequest>(lots.Count);

        foreach (var datedLot in lots)
        {
            var lot = datedLot.Lot;

            // A number that is already known, from the read or from an earlier lot in this group,
            // reuses that batch. Two lots with the same number therefore give one batch and two
            // stock lines.
            if (!known.TryGetValue(lot.BatchNo, out var batchUid))
            {
                var existed = await Batches.Create.InvokeAsync(actor, new NewBatch(
                    product.Uid,
                    lot.BatchNo,
                    datedLot.ManufacturedOn,
                    new DateOnly?(datedLot.ExpiresOn),
                    lot.ReceivedCost is { } cost ? Money.FromDecimal(cost, BaseCurrency) : null,
                    lot.Mrp is { } mrp ? Money.FromDecimal(mrp, BaseCurrency) : null,
                    null,
                    null), cancellationToken)
                    .ConfigureAwait(false);

                // Any creation verdict other than Created stops the SKU. Batches created so far
                // are reported, and nothing is stocked.
                if (existed.Verdict != GuardVerdict.Executed
                    || existed.Result is not { Verdict: BatchCreationVerdict.Created } result)
                {
                    return (created, 0, System.FormattableString.Invariant(
                        $"lot {lot.BatchNo} of {sku} was not created ({existed.Verdict}, {existed.Result.Verdict})"));
                }

                batchUid = result.Uid;
                // Recording the new batch lets later lots in the group with the same number reuse
                // it.
                known[lot.BatchNo] = batchUid;
                created++;
            }

            stockedLines.Add(new Domain.Inventory.AdjustmentLineRequest(
                product.Uid,
                Quantity.FromDecimal(lot.Quantity, stocked0.BaseUnit),
                BatchUid: batchUid));
        }

        // One positive adjustment for all of the product's lots, keyed by the catalogue and the
        // SKU, so a re-run is recognised as a replay and stocks nothing again.
        var adjusted = await Adjustments.InvokeAsync(actor, new NewAdjustment(
            location,
            MovementReason.StockCorrection,
            System.FormattableString.Invariant($"Developer sample catalogue '{catalogue}': dated lots"),
            stockedLines,
            ClientKey: LotsKeyOf(catalogue, sku)), cancellationToken)
            .ConfigureAwait(false);

        // A guard refusal here means the actor was not allowed to run the adjustment. A refused
        // line inside an allowed run is checked next.
        if (adjusted.Verdict != GuardVerdict.Executed)
        {
            return (created, 0, System.FormattableString.Invariant(
                $"the stock of {sku} was refused to the system identity ({adjusted.Verdict})"));
        }

        if (!adjusted.Result.Applied)
        {
            return (created, 0, System.FormattableString.Invariant(
                $"the stock of {sku} was refused ({adjusted.Result.Verdict}, line {adjusted.Result.RefusedLine})"));
        }

        // A pass that only found its adjustment already applied stocked nothing and is
        // counted as such.
        var newlyStocked = adjusted.Result.Replayed ? 0 : stockedLines.Count;
        // The stocked count is a number of lines, not units. Three lots stock 3 on the first run
        // and 0 on a replayed re-run.
        return (created, newlyStocked, string.Empty);
    }
}
