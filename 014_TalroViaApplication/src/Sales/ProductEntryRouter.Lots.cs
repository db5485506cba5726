using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Application.Tax;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

public sealed partial class ProductEntryRouter
{
    /// <summary>The manager's confirmation replays the held pick; an empty approver drops the line.</summary>
    private ProductEntryOutcome PickApprovedBatch(Guid approver, string reason)
    {
        // Only a pick parked by NeedsApproval can be replayed; with nothing parked the
        // confirmation has nothing to act on.
        if (pendingOverride is not { } waiting)
        {
            return ProductEntryOutcome.Ignored;
        }

        // Cleared before the replay so the replayed pick starts with no parked override, and a
        // second confirmation finds nothing to replay.
        pendingOverride = null;
        // An empty approver stands for a declined confirmation: the held line and every open
        // prompt are dropped, not kept for another try.
        if (approver == Guid.Empty)
        {
            ClearPending();
            return ProductEntryOutcome.Unresolved;
        }

        // The replay carries the approver, so the override operation can now answer Executed
        // instead of NeedsApproval.
        return PickBatch(waiting.BatchUid, reason, approver);
    }

    /// <summary>Offers the product's lots on hand — a product that is not batch-tracked takes its lot at once.</summary>
    private ProductEntryOutcome OfferBatches(UserActor actor, Product product)
    {
        // Runs the stock query synchronously; a refused guard leaves no held line behind, so a
        // later pick returns Ignored.
        GuardedOutcome<IReadOnlyList<BatchChoice>> settled = Settle(
            batches!.Stock.InvokeAsync(actor, StockQueryFor(product)));
        if (settled.Verdict != GuardVerdict.Executed)
        {
            Refusal = settled.Permission;
            held = null;
            return ProductEntryOutcome.Unavailable;
        }

        // A null result counts as no lots, the same as an empty list.
        IReadOnlyList<BatchChoice> choices = settled.Result ?? [];
        if (choices.Count == 0)
        {
            held = null;
            PricingRefusal = LinePricingVerdict.NoBatchAvailable;
            return ProductEntryOutcome.Unresolved;
        }

        // The offer is stored before the automatic pick, because PickBatch returns Ignored unless
        // PendingBatch is set.
        PendingBatch = new PendingBatchChoice(product.Name, choices);
        // An automatic pick passes automatic: true, which skips the FEFO check; otherwise the
        // prompt stays open for the cashier. A lot the cart has already taken refuses the line,
        // and the pick goes on to the next unexpired lot with the held line and offer put back.
        HeldResolution? holding = held;
        List<Guid> taken = [];
        ProductEntryOutcome outcome = ProductEntryOutcome.AwaitingInput;
        BatchChoice? next = AutomaticPick(product, choices);
        while (next is { } automatic)
        {
            outcome = PickBatch(automatic.Batch.Uid, string.Empty, automatic: true);
            taken.Add(automatic.Batch.Uid);
            next = CartRefusal == CartEntryVerdict.RefusedNegativeStock ? AutomaticPick(product, choices, taken) : null;
            if (next is not null)
            {
                (held, PendingBatch, CartRefusal) = (holding, new PendingBatchChoice(product.Name, choices), null);
            }
        }

        return outcome;
    }

    /// <summary>Adds the held line from the picked lot, asking for the expiry or FEFO override where the lot needs one.</summary>
    private ProductEntryOutcome PickBatch(Guid batchUid, string overrideReason, Guid? approvedBy = null, bool automatic = false)
    {
        // Both the held line and the lot offer must still be open; a late or repeated pick after
        // either cleared is ignored.
        if (held is not { } resolution || PendingBatch is not { } offer)
        {
            return ProductEntryOutcome.Ignored;
        }

        // BatchChoice is a struct, so FirstOrDefault returns a default value with a null Batch on
        // a miss, never null itself.
        BatchChoice choice = offer.Choices.FirstOrDefault(each => each.Batch.Uid == batchUid);
        // A uid outside the offer leaves every prompt open so the cashier can pick again.
        if (choice.Batch is null || choice.Batch.Uid != batchUid)
        {
            return ProductEntryOutcome.Unresolved;
        }

        UserActor actor = actors.BeginActionAs();
        // Only an expired lot goes through the product's expiry rule; any OnExpiry value not
        // listed here sells it without an override.
        if (choice.Status == ExpiryStatus.Expired)
        {
            switch (resolution.Product.OnExpiry)
            {
                case ExpiryAction.Block:
                    // Block closes the whole entry, held line included, so a new scan starts
                    // clean.
                    ClearPending();
                    PricingRefusal = LinePricingVerdict.BatchExpired;
                    return ProductEntryOutcome.Unresolved;
                case ExpiryAction.WarnAndAllow:
                    // The expiry date falls back to today when the lot carries none, so the
                    // override record always has a date.
                    GuardedOutcome<BatchOverrideVerdict> expiry = Settle(expiryOverride!.InvokeAsync(
                        actor,
                        new ExpiredSaleAttempt(
                            batchUid,
                            resolution.Product.Uid,
                            resolution.Product.Name,
                            choice.Batch.ExpiresOn ?? calendar!.DayOf(clock.Effective),
                            overrideReason,
                            approvedBy)));
                    if (expiry.Verdict != GuardVerdict.Executed)
                    {
                        ClearPending();
                        Refusal = expiry.Permission;
                        return ProductEntryOutcome.Unavailable;
                    }

                    // The pick is parked for a manager and the lot prompt stays open;
                    // PickApprovedBatch later replays it with the approver.
                    if (expiry.Result == BatchOverrideVerdict.NeedsApproval)
                    {
                        Refusal = Permissions.SalesOverrideExpiry;
                        pendingOverride = new PendingBatchOverride(
                            batchUid, Permissions.SalesOverrideExpiry, overrideReason, resolution.Product.Name);
                        return ProductEntryOutcome.AwaitingInput;
                    }

                    // A missing reason leaves both prompts open so the cashier can pick again with
                    // a reason.
                    if (expiry.Result == BatchOverrideVerdict.ReasonRequired)
                    {
                        PricingRefusal = LinePricingVerdict.OverrideReasonRequired;
                        return ProductEntryOutcome.Unresolved;
                    }

                    // An executed override with no other answer falls through, so an approved
                    // expired lot still goes through the FEFO check.
                    break;
            }
        }

        // A lot picked past the earliest-expiring one needs the FEFO override; an automatic pick never does.
        if (!automatic && FefoSuggestion.Departure(offer.Choices, choice) is { } suggested)
        {
            // The attempt records both the picked lot's expiry and the suggested earlier lot,
            // handed over as the tuple's two items.
            GuardedOutcome<BatchOverrideVerdict> fefo = Settle(fefoOverride!.InvokeAsync(
                actor,
                new FefoOverrideAttempt(
                    batchUid,
                    choice.Batch.ExpiresOn,
                    suggested.Item1,
                    suggested.Item2,
                    resolution.Product.Uid,
                    resolution.Product.Name,
                    approvedBy)));
            // A guard refusal here closes the entry, the same as on the expiry override.
            if (fefo.Verdict != GuardVerdict.Executed)
            {
                ClearPending();
                Refusal = fefo.Permission;
                return ProductEntryOutcome.Unavailable;
            }

            // Held the same way as the expiry approval, but under the FEFO permission.
            if (fefo.Result == BatchOverrideVerdict.NeedsApproval)
            {
                Refusal = Permissions.SalesOverrideFefo;
                pendingOverride = new PendingBatchOverride(
                    batchUid, Permissions.SalesOverrideFefo, overrideReason, resolution.Product.Name);
                return ProductEntryOutcome.AwaitingInput;
            }
        }

        // A successful pick clears any refusal left from the approval round trip.
        Refusal = null;
        // Only lots due for a discount or a return raise the near-expiry notice; a plain or
        // expired lot clears it.
        NearExpiry = choice.Status is ExpiryStatus.InDiscountWindow or ExpiryStatus.InReturnWindow ? choice : null;
        // The lot's own MRP, converted to the line's unit, replaces the product-level ceiling that
        // was stamped when the line was priced.
        CartEntryRequest request = resolution.Request!.Value with
        {
            BatchUid = batchUid,
            BatchNo = choice.Batch.BatchNo,
            Mrp = LotCeiling(
                resolution.Product,
                resolution.Request.Value.Quantity.Unit,
                choice.Batch,
                resolution.Request.Value.Mrp),
        };
        string? code = resolution.Code;
        // Both prompts are cleared before Complete, so a refusal from the cart cannot leave a
        // stale pick open.
        held = null;
        PendingBatch = null;
        return Complete(actor, request, code);
    }

    /// <summary>Weighs every line of a restored basket against the shelf, returning the basket as it may now stand.</summary>
    public RestoredLotReview ReviewRestoredLots(CartStateProjection basket)
    {
        ArgumentNullException.ThrowIfNull(basket);
        // With no lot layer wired or no lines, the same basket instance comes back with no
        // notices.
        if (batches is null || basket.Lines.Count == 0)
        {
            return new RestoredLotReview(basket, [], []);
        }

        UserActor actor = actors.BeginActionAs();
        // One stock read per product, shared by every line of that product.
        Dictionary<Guid, LotOffer> offers = [];
        List<RestoredLotNotice> notices = [];
        List<CartLineInput> toChoose = [];
        List<CartLineInput>? kept = null;
        for (int index = 0; index < basket.Lines.Count; index++)
        {
            CartLineInput line = basket.Lines[index];
            CartLineInput? reviewed = ReviewLot(actor, basket, line, offers, notices, toChoose);
            // Copy on write: while every line comes back unchanged, nothing is copied; the first
            // change copies the lines before it.
            if (kept is null && reviewed is not null && reviewed.Equals(line))
            {
                continue;
            }

            kept ??= [.. basket.Lines.Take(index)];
            // A null review means the line was removed from the basket or set aside for a pick.
            if (reviewed is not null)
            {
                kept.Add(reviewed);
            }
        }

        // An untouched basket is returned as the same instance, so callers can test it by
        // reference.
        if (kept is null)
        {
            return new RestoredLotReview(basket, notices, toChoose);
        }

        // The selection is clamped to the shorter list, or set to -1 when no line is left.
        // Example: index 4 with 3 lines kept becomes 2.
        return new RestoredLotReview(
            basket with
            {
                Lines = kept,
                SelectedLineIndex = kept.Count == 0 ? -1 : Math.Min(basket.SelectedLineIndex, kept.Count - 1),
            },
            notices,
            toChoose);
    }

    /// <summary>Queues the restored lines that wait for a lot pick and opens the first one.</summary>
    public bool StartRestoredLots(IReadOnlyList<CartLineInput> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        // A new run replaces any queue left over from an earlier restore.
        restoredLotQueue.Clear();
        foreach (CartLineInput line in lines)
        {
            restoredLotQueue.Enqueue(line);
        }

        return OpenNextRestoredLot();
    }

    /// <summary>Moves on to the next queued restored line once the current pick has settled.</summary>
    private void ContinueRestoredLots(ProductEntryOutcome outcome)
    {
        // Waits while a lot prompt or a manager override is still open; the next queued line opens
        // only after the current one settles.
        if (restoredLotQueue.Count == 0 || PendingBatch is not null || pendingOverride is not null)
        {
            return;
        }

        // A guard refusal stops the whole run rather than asking the same refused question for
        // each remaining line.
        if (outcome == ProductEntryOutcome.Unavailable)
        {
            restoredLotQueue.Clear();
            return;
        }

        OpenNextRestoredLot();
    }

    /// <summary>Opens the lot prompt for the next queued line that still has lots on hand.</summary>
    private bool OpenNextRestoredLot()
    {
        while (restoredLotQueue.Count > 0)
        {
            CartLineInput stale = restoredLotQueue.Dequeue();
            // A line whose product is gone, or with no lot layer wired, is skipped without a
            // notice.
            if (batches is null || products.Find(stale.ProductUid) is not { } product)
            {
                continue;
            }

            GuardedOutcome<IReadOnlyList<BatchChoice>> settled = Settle(
                batches.Stock.InvokeAsync(actors.BeginActionAs(), StockQueryFor(product)));
            // Refusal clears the rest of the queue, the same rule ContinueRestoredLots applies.
            if (settled.Verdict != GuardVerdict.Executed)
            {
                restoredLotQueue.Clear();
                Refusal = settled.Permission;
                return false;
            }

            IReadOnlyList<BatchChoice> choices = settled.Result ?? [];
            if (choices.Count == 0)
            {
                // With no lots on hand the line is skipped, but the refusal stays for the
                // feedback.
                PricingRefusal = LinePricingVerdict.NoBatchAvailable;
                continue;
            }

            // QuantityGiven is true because the restored quantity stands and must not be asked
            // again; no code, so no duplicate-scan memory.
            held = new HeldResolution(product, RestoredRequest(stale, product), null, 1m, true);
            PendingBatch = new PendingBatchChoice(product.Name, choices);
            return true;
        }

        return false;
    }

    /// <summary>The request a restored line is added back with, its MRP read again from the product.</summary>
    private CartEntryRequest RestoredRequest(CartLineInput stale, Product product) =>
        new(
            stale.ProductUid,
            stale.ProductName,
            stale.Sku,
            stale.Quantity,
            stale.UnitPrice,
            stale.PriceIsTaxInclusive,
            false,
            true)
        {
            TaxComponentRates = stale.TaxComponentRates,
            WarrantyMonths = stale.WarrantyMonths,
            ImageHash = stale.ImageHash,
            TileColour = stale.TileColour,
            Promotion = stale.Promotion,
            MinimumUnitPrice = stale.MinimumUnitPrice,
            DiscountProhibited = stale.DiscountProhibited,
            Mrp = MrpPerLineUnit(product, stale.Quantity.Unit, product.Mrp),
            PriceSource = stale.PriceSource,
            HasNote = stale.HasNote,
            Fired = stale.Fired,
            FiredAtUtc = stale.FiredAtUtc,
        };

    /// <summary>The stock query for a product's lots at this terminal's location, as of today.</summary>
    private BatchStockQuery StockQueryFor(Product product) =>
        new(
            product.Uid,
            sellFromLocation(),
            calendar!.DayOf(clock.Effective),
            product.ExpiryReturnDays,
            product.ExpiryDiscountDays);

    /// <summary>Reads the lot offer for a stale line, once per product — empty when the product does not track lots.</summary>
    private LotOffer ReadLotOffer(UserActor actor, Guid productUid)
    {
        // A product that is gone or does not track lots gets an empty offer, and its lines pass
        // through unchanged.
        Product? product = products.Find(productUid);
        if (product is null || !product.TracksConsignments)
        {
            return new LotOffer(null, null);
        }

        GuardedOutcome<IReadOnlyList<BatchChoice>> settled = Settle(
            batches!.Stock.InvokeAsync(actor, StockQueryFor(product)));
        // A refused stock query gives null choices, which also lets the line through unchanged
        // rather than removing it.
        return new LotOffer(
            product,
            settled.Verdict == GuardVerdict.Executed
                ? settled.Result ?? []
                : null);
    }

    /// <summary>Weighs one restored line against the shelf — carried on the same lot, or set aside with a reason.</summary>
    private CartLineInput? ReviewLot(
        UserActor actor,
        CartStateProjection basket,
        CartLineInput line,
        Dictionary<Guid, LotOffer> offers,
        List<RestoredLotNotice> notices,
        List<CartLineInput> toChoose)
    {
        // An informal or a device line has no lot to carry.
        if (line.ProductUid == Guid.Empty || line.SerialUid is not null ||
            !offers.TryGetValue(line.ProductUid, out LotOffer offer))
        {
            // A line is read only on the first miss for its product; informal lines (empty uid)
            // and device lines are never read.
            if (line.ProductUid != Guid.Empty && line.SerialUid is null)
            {
                offer = ReadLotOffer(actor, line.ProductUid);
                offers[line.ProductUid] = offer;
            }
            else
            {
                return line;
            }
        }

        Product? product = offer.Product;
        IReadOnlyList<BatchChoice>? choices = offer.Choices;
        // Lines of a product that does not track lots, or whose stock read was refused, are kept
        // as they are.
        if (product is null || choices is null)
        {
            return line;
        }

        Unit unit = line.Quantity.Unit;
        Money? perUnit = MrpPerLineUnit(product, unit, product.Mrp);
        // Without a stored lot, the reason is that the product has no lot now; with one, the
        // default is that the lot has gone.
        RestoredLotReason reason = line.BatchUid is null
            ? RestoredLotReason.NoLotNamed
            : RestoredLotReason.Unavailable;

        if (line.BatchUid is { } lotUid)
        {
            foreach (BatchChoice choice in choices)
            {
                if (choice.Batch.Uid != lotUid)
                {
                    continue;
                }

                // The same lot is kept with its number and ceiling refreshed from stock.
                if (LotMaySell(product, choice))
                {
                    return line with
                    {
                        BatchNo = choice.Batch.BatchNo,
                        Mrp = LotCeiling(product, unit, choice.Batch, perUnit),
                    };
                }

                // The lot is still there but may not be sold; the line goes on to a replacement
                // lot.
                reason = RestoredLotReason.Expired;
                break;
            }
        }

        // With no lots at all the line is dropped, and a notice names it.
        if (choices.Count == 0)
        {
            notices.Add(new RestoredLotNotice(
                line.ProductName, line.BatchNo, reason, RestoredLotAction.Removed));
            return null;
        }

        // A batch-tracked product's line waits for the cashier's pick; any other takes the first unexpired
        // lot automatically.
        BatchChoice? picked = AutomaticPick(product, choices);
        if (picked is not { } automatic)
        {
            notices.Add(new RestoredLotNotice(
                line.ProductName, line.BatchNo, reason, RestoredLotAction.Choose,
                string.Empty, false, null, null, !line.Discount.IsNone));
            toChoose.Add(line);
            return null;
        }

        CartLineInput chosen = line with
        {
            BatchUid = automatic.Batch.Uid,
            BatchNo = automatic.Batch.BatchNo,
            Mrp = LotCeiling(product, unit, automatic.Batch, perUnit),
        };

        // The MRP the basket holds is restamped from the batch this unit now carries, and a line whose
        // price or discount would now breach that MRP is set aside rather than silently violating it.
        if (chosen.Mrp is { } mrp && chosen.PriceSource != PriceSource.ReturnCredit &&
            ExceedsCeiling(chosen, basket))
        {
            notices.Add(new RestoredLotNotice(
                line.ProductName, line.BatchNo, reason, RestoredLotAction.Replaced,
                automatic.Batch.BatchNo, PriceLowered: true,
                Mrp: mrp, Price: line.UnitPrice));
            return MrpCeiling.PricedAtMrp(chosen);
        }

        notices.Add(new RestoredLotNotice(
            line.ProductName, line.BatchNo, reason, RestoredLotAction.Replaced, automatic.Batch.BatchNo));
        return chosen;
    }

    /// <summary>Whether the line breaches its MRP; a line the cart cannot calculate counts as no breach.</summary>
    private static bool ExceedsCeiling(CartLineInput line, CartStateProjection basket)
    {
        try
        {
            // A calculation failure is read as no breach, so the line keeps its price rather than
            // the review failing.
            return MrpCeiling.Exceeds(line, basket.Currency, basket.RoundingMode);
        }
        catch (CartCalculationException)
        {
            return false;
        }
    }

    /// <summary>The first unexpired lot of a product that is not batch-tracked; null when the cashier must choose.</summary>
    private static BatchChoice? AutomaticPick(Product product, IReadOnlyList<BatchChoice> choices, List<Guid>? taken = null)
    {
        // A batch-tracked product always needs the cashier's pick; a product that only tracks
        // consignments can take one automatically.
        if (product.BatchTracked)
        {
            return null;
        }

        // Takes the first lot in the order stock listed them that has not expired, past any the
        // cart has taken.
        foreach (BatchChoice choice in choices)
        {
            if (choice.Status != ExpiryStatus.Expired && taken?.Contains(choice.Batch.Uid) != true)
            {
                return choice;
            }
        }

        return null;
    }

    /// <summary>Whether the lot may still be sold — unexpired, or the product allows selling expired stock.</summary>
    private static bool LotMaySell(Product product, BatchChoice choice) =>
        choice.Status != ExpiryStatus.Expired || product.OnExpiry is ExpiryAction.WarnAndAllow or ExpiryAction.Allow;

    /// <summary>The lot's MRP per line unit, else what the product carried without it.</summary>
    private Money? LotCeiling(Product product, Unit lineUnit, Batch batch, Money? withoutLot) =>
        MrpCeiling.Positive(batch.Mrp) is { } lotMrp ? MrpPerLineUnit(product, lineUnit, lotMrp) : withoutLot;

    /// <summary>Wires device sale.</summary>
    public void UseSerials(SerialAdministration serials, Func<string>? country = null)
    {
        ArgumentNullException.ThrowIfNull(serials);
        this.serials = serials;
        // Without a country reader the country is an empty string, which DeviceFactsPolicy decides
        // on.
        shopCountry = country ?? (static () => string.Empty);
    }

    /// <summary>Wires the lookup a restored basket uses when one of its units has since left.</summary>
    public void UseDeviceTail(FindDevicesByTailOperation operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        deviceTail = operation;
    }

    /// <summary>The query that prices a line into a condition-banded customer group — absent, the price keeps its settings default.</summary>
    public Func<CustomerGroupDiscount>? SearchGroup { get; set; }

    /// <summary>The deferred lookup of the devices whose code ends in the tail — null when no lookup is wired.</summary>
    private Func<IReadOnlyList<DeviceTailMatch>>? DeviceTailFinder(UserActor actor, string tail)
    {
        // The lookup is copied to a local so the deferred call uses the operation that was wired
        // when the finder was made.
        FindDevicesByTailOperation? lookup = deviceTail;
        return lookup is null
            ? null
            : () => Settle(lookup.InvokeAsync(actor, new DeviceTailRequest(tail, 20))) is
                { Verdict: GuardVerdict.Executed } settled
                    ? settled.Result ?? []
                    : [];
    }

    /// <summary>
    /// Re-ties one restored device line to its own stock, by the code the line carries. Quiet on a miss —
    /// the caller settles the line by what it already knows.
    /// </summary>
    public bool AddRestoredDevice(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        // Without a serial layer the restored device cannot be re-tied, and false lets the caller
        // keep the line as it stands.
        if (serials is null)
        {
            return false;
        }

        // No duplicate-scan arming: a restored unit is not a gun reading.
        ProductEntryOutcome? outcome = null;
        // The code is trimmed, and no scan memory is set, so a later gun scan of the same code is
        // not read as a duplicate press.
        ResolveDeviceByCode(actors.BeginActionAs(), code.Trim(), ref outcome, armsDuplicateWindow: false);
        bool resolved = outcome == ProductEntryOutcome.Added;
        if (!resolved)
        {
            // A miss must not leave refusal prompts or open pickers on the screen for a line the
            // caller is settling itself.
            ClearLastSubmission();
        }

        return resolved;
    }

    /// <summary>
    /// Asks stock about the typed code: a unit found for sale is priced and added, a unit that cannot be
    /// sold is refused with its reason, and a code stock does not know leaves the outcome unset.
    /// </summary>
    private void ResolveDeviceByCode(
        UserActor actor,
        string typed,
        ref ProductEntryOutcome? outcome,
        bool armsDuplicateWindow = true)
    {
        GuardedOutcome<SerialScanResult> settled = Settle(
            serials!.FindForSale.InvokeAsync(actor, new SerialScanQuery(typed, sellFromLocation())));
        // A refused guard or an unknown code leaves the outcome null, so the caller moves on to
        // the next stage.
        if (settled.Verdict != GuardVerdict.Executed || settled.Result.Serial is not { } serial)
        {
            return;
        }

        if (settled.Result.Verdict != SerialScanVerdict.Found)
        {
            outcome = RefuseDevice(settled.Result, typed);
            return;
        }

        // A product that is gone also leaves the outcome null and the code falls through.
        Product? deviceProduct = products.Find(serial.ProductUid);
        if (deviceProduct is null)
        {
            return;
        }

        if (NeedsPrice(serial, deviceProduct))
        {
            outcome = RefuseUnpricedDevice(serial, deviceProduct, typed);
            return;
        }

        // Priced for one unit, quantity given, and remembered as the scanned code only when
        // duplicate scans are armed.
        outcome = Commit(
            actor, deviceProduct, PriceFor(deviceProduct, 1m),
            armsDuplicateWindow ? typed : null, false, 1m, serial);
    }

    /// <summary>The serial the cashier ticked underneath the line.</summary>
    private ProductEntryOutcome PickSerial(string code, string secondImei)
    {
        if (held is not { } resolution || PendingSerial is not { } offer)
        {
            return ProductEntryOutcome.Ignored;
        }

        // Null inputs are read as empty, and both codes are trimmed before checking.
        string typed = (code ?? string.Empty).Trim();
        string second = (secondImei ?? string.Empty).Trim();
        if (typed.Length == 0)
        {
            return ProductEntryOutcome.Ignored;
        }

        // Each try answers for itself, so a serial taken after a refused one carries no refusal.
        PricingRefusal = null;

        // A dual-SIM model that requires the second IMEI keeps the prompt open until it is given.
        if (offer.RequiresSecondImei && second.Length == 0)
        {
            PricingRefusal = LinePricingVerdict.SecondImeiRequired;
            return ProductEntryOutcome.Unresolved;
        }

        UserActor actor = actors.BeginActionAs();
        GuardedOutcome<SerialScanResult> settled = Settle(
            serials!.FindForSale.InvokeAsync(actor, new SerialScanQuery(typed, sellFromLocation())));
        if (settled.Verdict != GuardVerdict.Executed)
        {
            // A guard refusal closes the capture and the held line.
            ClearPending();
            Refusal = settled.Permission;
            return ProductEntryOutcome.Unavailable;
        }

        SerialScanResult scanned = settled.Result;
        if (scanned.Verdict == SerialScanVerdict.NotRegistered)
        {
            // An unknown code keeps the capture open so the cashier can try another sticker.
            PricingRefusal = LinePricingVerdict.SerialNotRegistered;
            return ProductEntryOutcome.Unresolved;
        }

        if (scanned.Verdict != SerialScanVerdict.Found)
        {
            // The prompt stays open on a sold box or one out for repair, so the cashier can see what was
            // shown and go for another — the basket would refuse it now and at sale.
            return RefuseDevice(scanned, typed);
        }

        Serial unit = scanned.Serial!;

        // A second IMEI must be one of the unit's own codes.
        if (second.Length > 0 && !unit.Codes.Any(each =>
            string.Equals(each.Code, DeviceCodes.Canonical(each.Kind, second), StringComparison.Ordinal)))
        {
            PricingRefusal = LinePricingVerdict.SerialNotRegistered;
            return ProductEntryOutcome.Unresolved;
        }

        // A unit of another product is added as that product's own line.
        if (unit.ProductUid != resolution.Product.Uid)
        {
            // The ticked unit belongs to another product; it is priced as that product's own line,
            // keeping the held scanned code.
            Product? unitProduct = products.Find(unit.ProductUid);
            if (unitProduct is not null)
            {
                if (NeedsPrice(unit, unitProduct))
                {
                    ClearPending();
                    return RefuseUnpricedDevice(unit, unitProduct, typed);
                }

                ClearPending();
                return Commit(
                    actor, unitProduct, PriceFor(unitProduct, 1m),
                    resolution.Code, false, 1m, unit);
            }

            // Also refused when the unit's product is gone; the capture stays open.
            PricingRefusal = LinePricingVerdict.SerialNotRegistered;
            return ProductEntryOutcome.Unresolved;
        }

        if (NeedsPrice(unit, resolution.Product))
        {
            ClearPending();
            return RefuseUnpricedDevice(unit, resolution.Product, typed);
        }

        // The held request keeps its quantity and tax, and takes on the unit's own terms.
        CartEntryRequest request = WithUnit(resolution.Request!.Value, unit, second, resolution.Product);
        string? pendingCode = resolution.Code;
        // Cleared before Complete so a cart refusal leaves no capture open.
        held = null;
        PendingSerial = null;
        return Complete(actor, request, pendingCode);
    }

    /// <summary>The request, made a line for one device.</summary>
    private CartEntryRequest WithUnit(CartEntryRequest priced, Serial unit, string second, Product? product)
    {
        // The unit's own terms — its price, its floor, its promotion — replace what the product
        // carried.
        LinePromotion? promotion = PromotionForUnit(priced, unit, product);
        return priced with
        {
            SerialUid = unit.Uid,
            SerialNo = unit.SerialNo,
            // The line keeps the unit's serial number and its IMEI, the codes a return is checked against.
            Imei2 = second.Length > 0 ? second : unit.OtherCodes.FirstOrDefault(each => each.Kind == DeviceCodeKind.Imei).Code ?? string.Empty,
            UnitPrice = unit.SellingPrice ?? priced.UnitPrice,
            MinimumUnitPrice = unit.MinPrice ?? priced.MinimumUnitPrice,
            Promotion = promotion,
            Device = DeviceOf(unit, product),
        };
    }

    /// <summary>The promotion that covers the unit's condition, read again only when the line carries one.</summary>
    private LinePromotion? PromotionForUnit(CartEntryRequest priced, Serial unit, Product? product)
    {
        // The stored promotion is kept when there is no promotion reader or business day, or when
        // the line had none to re-read.
        return priced.Promotion is null || product is null || businessDay is null
            || ReferenceEquals(promotions, NoPromotions.Instance)
            ? priced.Promotion
            : promotions.ResolveForUnit(product.Uid, businessDay(), unit.Condition);
    }

    /// <summary>The unit's facts, as the line keeps them.</summary>
    private LineDevice DeviceOf(Serial unit, Product? product)
    {
        // Only a shop whose country asks for PTA approval records it.
        bool? precheck = DeviceFactsPolicy.AsksForPta(shopCountry())
            ? unit.Facts.PtaApproved
            : null;

        return new LineDevice(
            Code: ShownCode(unit),
            Condition: unit.Condition is { } state ? (int)state : null,
            BatteryHealthPercent: unit.BatteryHealthPercent,
            BatteryCycleCount: unit.BatteryCycleCount,
            Note: (unit.ConditionNote ?? string.Empty).Trim(),
            CarrierLocked: unit.Facts.CarrierLocked,
            PtaApproved: precheck,
            LocksCleared: unit.Facts.LocksCleared,
            MinimumPrice: unit.MinPrice,
            Covers: [.. CoversOf(unit, product)],
            Codes: [.. unit.Codes.Select(code => new LineDeviceCode(code.Code, (int)code.Kind))]);
    }

    /// <summary>The warranty covers the unit still carries, each with its end date.</summary>
    private List<LineDeviceCover> CoversOf(Serial unit, Product? product)
    {
        // With no product covers and no end dates on the unit, there is nothing to resolve.
        IReadOnlyList<WarrantyCover> overrides = product?.WarrantyCovers ?? [];
        if (overrides.Count == 0 && unit.Facts.CoverEnds.Count == 0)
        {
            return [];
        }

        // Without a business-day source, the UTC date of the effective clock is used.
        DateOnly day = businessDay is null
            ? DateOnly.FromDateTime(clock.Effective.UtcDateTime)
            : businessDay();
        List<LineDeviceCover> copy = [];
        foreach (WarrantyCopy read in DeviceWarranty.Resolve(overrides, true, unit.Condition, unit.Facts, day))
        {
            // Covers with no end date are left off the line.
            if (read.EndsOn is { } endsOn)
            {
                copy.Add(new LineDeviceCover(read.Name, endsOn));
            }
        }

        return copy;
    }

    /// <summary>The shown code — the first IMEI, else the serial number.</summary>
    private static string ShownCode(Serial unit)
    {
        // The first IMEI in the unit's code order; a unit with none shows its serial number.
        foreach (DeviceCode screen in unit.Codes)
        {
            if (screen.Kind == DeviceCodeKind.Imei)
            {
                return screen.Code;
            }
        }

        return unit.SerialNo;
    }

    /// <summary>The honest wording for a refused device code.</summary>
    private ProductEntryOutcome RefuseDevice(SerialScanResult scanned, string typed)
    {
        // Any verdict not listed, including not-registered, reads as not in stock here.
        PricingRefusal = scanned.Verdict switch
        {
            SerialScanVerdict.Sold => LinePricingVerdict.DeviceSold,
            SerialScanVerdict.ToCheck => LinePricingVerdict.DeviceToCheck,
            SerialScanVerdict.WithSupplier => LinePricingVerdict.DeviceWithSupplier,
            SerialScanVerdict.LeftTheShop => LinePricingVerdict.DeviceLeftTheShop,
            _ => LinePricingVerdict.SerialNotInStockHere,
        };
        DeviceRefusal = new DeviceRefusalFacts(
            scanned.Sale?.BusinessDay, scanned.Sale?.CustomerName ?? string.Empty, ImeiNumberOf(scanned.Serial, typed));
        return ProductEntryOutcome.Unresolved;
    }

    /// <summary>A device in hand that this shop cannot sell until it is priced.</summary>
    private static bool NeedsPrice(Serial unit, Product product) =>
        DeviceCompleteness.NeedsPrice(unit.BoughtFromCustomer, unit.SellingPrice, product.RetailPrice);

    /// <summary>The edit the cashier is steered to for a trade-in still to be priced — naming the product and the code.</summary>
    private ProductEntryOutcome RefuseUnpricedDevice(Serial unit, Product product, string typed)
    {
        PricingRefusal = LinePricingVerdict.DeviceNotPriced;
        // The typed code and the unit uid are kept so the cashier can be taken to price that unit.
        DeviceRefusal = new DeviceRefusalFacts(null, string.Empty, ImeiNumberOf(unit, typed))
        {
            ProductName = product.Name,
            Code = typed,
            SerialUid = unit.Uid,
        };
        return ProductEntryOutcome.Unresolved;
    }

    /// <summary>Where in the IMEI pair a typed code stood, so a refusal's notice does not name both ends; zero on a single-code device.</summary>
    private static int ImeiNumberOf(Serial unit, string typed)
    {
        List<DeviceCode> imeis = unit.Codes.Where(each => each.Kind == DeviceCodeKind.Imei).ToList();
        // A unit with fewer than two IMEIs gives 0, so the notice does not number it.
        if (imeis.Count < 2)
        {
            return 0;
        }

        // Spaces and dashes are stripped and digits folded, so a typed "35-1234…" matches the
        // stored code. A code matching neither IMEI gives FindIndex -1 + 1 = 0.
        string folded = InputText.FoldDigits(typed.Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal));
        return imeis.FindIndex(each => string.Equals(each.Code, folded, StringComparison.Ordinal)) + 1;
    }

    /// <summary>Whether the typed text has the shape of a device code — a valid code of its kind, or a run of 14 to 16 digits.</summary>
    private static bool LooksLikeDeviceCode(string typed)
    {
        if (typed.Length == 0)
        {
            return false;
        }

        // A null from Check means the text is a valid code of its detected kind.
        if (DeviceCodes.Check(DeviceCodes.KindOf(typed), typed) is null)
        {
            return true;
        }

        // Otherwise only digits, spaces and dashes may appear; any other character means the text
        // is not device-shaped.
        if (!typed.All(static character => char.IsAsciiDigit(character) || character is ' ' or '-'))
        {
            return false;
        }

        // Example: "3512 3456 7890 123" has 15 digits and counts as a device code.
        int digits = typed.Count(char.IsAsciiDigit);
        return digits is >= 14 and <= 16;
    }
}
