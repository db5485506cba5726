using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Procurement;

/// <summary>The rule: the <b>supplier's</b> prices/MRP win, and the computed sales price replaces the
/// product's retail price.</summary>
/// <param name="ShowBoxes">
/// The product's own "show quantity in boxes" setting, so the confirmation reads in the unit this
/// product lists in.
/// </param>
/// <param name="RoundStep">
/// The product's own "round the sale price up to a multiple of" setting, 0 = never.
/// </param>
/// <param name="SetLotMrp">Set the lots on hand to the new MRP too.</param>
/// <remarks>
/// There is no default constructor: every caller writes out its own <c>RoundStep</c> and
/// <c>SetLotMrp</c>, so the only place the assumption "true, and 5" lives is <see cref="Shipped"/>.
/// </remarks>
public sealed record PurchasePriceSettings(bool ShowBoxes, int RoundStep, bool SetLotMrp)
{
    /// <summary>What an operator gets until they change it: in boxes, rounded up to a multiple of 5,
    /// and the supplier's MRP taken into the stock on hand.</summary>
    public static PurchasePriceSettings Shipped { get; } =
        new(ShowBoxes: true, RoundStep: 5, SetLotMrp: true);
}

/// <summary>
/// Used where there is no product catalogue to write to, so a bill changes nothing there: every
/// change is answered as not on this computer.
/// </summary>
public sealed class NoPurchasePrices : IPurchasePrices
{
    /// <summary>The answer regardless of anything.</summary>
    public static NoPurchasePrices Instance { get; } = new();

    /// <inheritdoc />
    public Task<bool> ThisComputerMayChangePricesAsync(CancellationToken cancellationToken) => Task.FromResult(false);

    /// <inheritdoc />
    /// <remarks>Always empty: this site reads no lots.</remarks>
    public Task<IReadOnlyDictionary<Guid, IReadOnlyList<LotInStock>>> LotsInStockAsync(
        IReadOnlyCollection<Guid> productUids, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyDictionary<Guid, IReadOnlyList<LotInStock>>>(new Dictionary<Guid, IReadOnlyList<LotInStock>>());

    /// <inheritdoc />
    public Task<IReadOnlyList<PurchasePriceResult>> ApplyAsync(
        UserActor actor, IReadOnlyList<PurchasePriceChange> changes, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<PurchasePriceResult>>(
            [.. changes.Select(change => new PurchasePriceResult(
                change.ProductUid, PurchasePriceVerdict.NotOnThisComputer, 0, 0))]);
}

/// <summary>
/// Writes a bill's prices into the product rows and into the lots on hand, entirely through the
/// guarded product edit and the guarded lot edit, so the catalogue's own rules decide each change.
/// </summary>
public sealed class PurchasePrices : IPurchasePrices
{
    private readonly TalroVia.Core.Capabilities.IScheduler scheduler;
    private readonly IProductStore products;
    private readonly GuardedOperation<Product, CatalogEditOutcome> editProduct;
    private readonly GuardedOperation<TalroVia.Domain.Inventory.Batch, bool>? editLot;
    private readonly IBatchStore? lots;
    private readonly IProductLotStockQuery lotsInStock;
    private readonly Func<bool> thisComputerOriginates;

    /// <param name="products">The live product catalogue.</param>
    /// <param name="editProduct">The guarded product edit.</param>
    /// <param name="thisComputerOriginates">Whether this computer may change prices.</param>
    /// <param name="editLot">The guarded lot edit. <c>null</c> — together with <paramref name="lots"/> —
    /// when either of the two is missing, so both are withheld together.</param>
    /// <param name="lots">The lot store.</param>
    public PurchasePrices(
        IProductStore products,
        GuardedOperation<Product, CatalogEditOutcome> editProduct,
        GuardedOperation<TalroVia.Domain.Inventory.Batch, bool>? editLot,
        IBatchStore? lots,
        IProductLotStockQuery lotsInStock,
        Func<bool> thisComputerOriginates,
        TalroVia.Core.Capabilities.IScheduler scheduler)
    {
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(editProduct);
        ArgumentNullException.ThrowIfNull(lotsInStock);
        ArgumentNullException.ThrowIfNull(thisComputerOriginates);
        ArgumentNullException.ThrowIfNull(scheduler);

        this.scheduler = scheduler;
        this.products = products;
        this.editProduct = editProduct;
        // Lots and the lot edit are kept only as a pair: if either is null both fields become
        // null, so the lot step is either fully wired or skipped.
        this.editLot = lots is null ? null : editLot;
        // Tests the incoming editLot, not the field, so a null editLot also drops the store even
        // when lots was given.
        this.lots = editLot is null ? null : lots;
        this.lotsInStock = lotsInStock;
        this.thisComputerOriginates = thisComputerOriginates;
    }

    /// <inheritdoc />
    /// <remarks>Runs on the scheduler.</remarks>
    public Task<bool> ThisComputerMayChangePricesAsync(CancellationToken cancellationToken) =>
        scheduler.Run(_ => Task.FromResult(thisComputerOriginates()), cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyDictionary<Guid, IReadOnlyList<LotInStock>>> LotsInStockAsync(
        IReadOnlyCollection<Guid> productUids, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(productUids);
        // An empty request answers at once with an empty map and never reaches the scheduler or
        // the query.
        if (productUids.Count == 0)
        {
            return Task.FromResult<IReadOnlyDictionary<Guid, IReadOnlyList<LotInStock>>>(
                new Dictionary<Guid, IReadOnlyList<LotInStock>>());
        }

        return scheduler.Run(
            _ => Task.FromResult(lotsInStock.LotsInStock(productUids)),
            cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<PurchasePriceResult>> ApplyAsync(
        UserActor actor, IReadOnlyList<PurchasePriceChange> changes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(changes);

        var results = new List<PurchasePriceResult>(changes.Count);
        foreach (var change in changes)
        {
            // Checked between products, so cancellation stops before the next product starts;
            // changes already applied stay applied.
            cancellationToken.ThrowIfCancellationRequested();
            // Products are applied one at a time, in order, and the results keep the order of the
            // changes, one result per change.
            results.Add(await ApplyOneAsync(actor, change, cancellationToken).ConfigureAwait(false));
        }

        return results;
    }

    /// <summary>
    /// The verdict a product edit that <b>did not execute</b> reports: a permission refusal is
    /// <i>not permitted</i>, a computer that is not the coordinator is <i>not on this computer</i>,
    /// and anything else is refused.
    /// </summary>
    private static PurchasePriceVerdict FromGuard(GuardVerdict verdict) => verdict switch
    {
        GuardVerdict.PermissionDenied => PurchasePriceVerdict.NotPermitted,
        GuardVerdict.NotCoordinator => PurchasePriceVerdict.NotOnThisComputer,
        _ => PurchasePriceVerdict.Refused,
    };

    /// <summary>The wrapped edit's own verdict, read through the guard's result.</summary>
    private static PurchasePriceVerdict FromEdit(CatalogEditVerdict verdict) => verdict switch
    {
        CatalogEditVerdict.Applied => PurchasePriceVerdict.Applied,
        CatalogEditVerdict.PriceAboveMrp => PurchasePriceVerdict.PriceAboveMrp,
        CatalogEditVerdict.PriceNegative => PurchasePriceVerdict.PriceNegative,
        _ => PurchasePriceVerdict.Refused,
    };

    /// <summary>Whether a price is unchanged — two missing prices are the same.</summary>
    private static bool Same(Money? left, Money? right) =>
        left?.ScaledUnits == right?.ScaledUnits;

    /// <summary>
    /// Applies one product's change: the product row first, then, when the bill carries a new
    /// positive MRP, the lots listed for it. Any failure ends as a verdict rather than an exception;
    /// cancellation propagates.
    /// </summary>
    private async Task<PurchasePriceResult> ApplyOneAsync(
        UserActor actor, PurchasePriceChange change, CancellationToken cancellationToken)
    {
        try
        {
            // Compared against the current catalogue row, not against whatever the operator saw,
            // so a price changed elsewhere meanwhile counts as the starting point.
            var before = products.Find(change.ProductUid);
            if (before is null)
            {
                // The product can be gone by the time the operator confirms, so this is a verdict,
                // not an exception.
                return new PurchasePriceResult(change.ProductUid, PurchasePriceVerdict.ProductMissing, 0, 0);
            }

            // A missing bill price keeps the product's retail price, so a bill with only an MRP
            // still goes through the edit.
            var newRetail = change.NewPrice ?? before.RetailPrice;
            // The bill's MRP when it names a positive one; otherwise the product's own value.
            var typedMrp = MrpCeiling.Positive(change.NewMrp);
            // A bill MRP of zero, negative or null leaves the product's MRP as it is; the MRP can
            // be raised or lowered here but never cleared.
            var newMrp = typedMrp ?? before.Mrp;
            // Nothing to write when both values match, which also leaves the lots untouched even
            // if they differ from the MRP.
            if (Same(newRetail, before.RetailPrice) && Same(newMrp, before.Mrp))
            {
                return new PurchasePriceResult(change.ProductUid, PurchasePriceVerdict.Unchanged, 0, 0);
            }

            // The product is edited as a copy of the fresh row with only the two prices replaced,
            // so its other fields keep their current values.
            var outcome = await editProduct.InvokeAsync(
                actor, before with { RetailPrice = newRetail, Mrp = newMrp }, cancellationToken).ConfigureAwait(false);
            // An edit that did not execute is reported in the guard's terms, an executed one in the
            // edit's own.
            var verdict = outcome.Verdict == GuardVerdict.Executed ? FromEdit(outcome.Result.Verdict) : FromGuard(outcome.Verdict);
            // Any verdict but Applied stops here, so lots are never moved for a product whose own
            // edit did not go through.
            if (verdict != PurchasePriceVerdict.Applied)
            {
                return new PurchasePriceResult(change.ProductUid, verdict, 0, 0);
            }

            // Lots move only for a positive bill MRP that differs from the old product MRP, with
            // listed lots and a wired lot edit; otherwise the counts stay zero.
            if (typedMrp is not { } mrp || Same(mrp, before.Mrp) || change.LotsBefore.Count == 0 ||
                editLot is null || lots is null)
            {
                return new PurchasePriceResult(change.ProductUid, PurchasePriceVerdict.Applied, 0, 0);
            }

            // The old product MRP is passed because, without "set lot MRP", lots lacking their own
            // MRP are filled with it rather than with the new one.
            var (atMrp, refused) = await ApplyToLotsAsync(actor, change, before.Mrp, mrp, cancellationToken)
                .ConfigureAwait(false);
            return new PurchasePriceResult(change.ProductUid, PurchasePriceVerdict.Applied, atMrp, refused);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation escapes the catch-all below instead of becoming a refusal.
            throw;
        }
        catch (Exception fault)
        {
            // Any other failure of this product's change ends here as a refusal.
            Faults.Report(fault, "PurchasePrices.ApplyOne");
            // Counts are zero: a fault here may come after the product edit, so the product row
            // can have changed even though this reports a refusal.
            return new PurchasePriceResult(change.ProductUid, PurchasePriceVerdict.Refused, 0, 0);
        }
    }

    /// <summary>
    /// Moves the lots listed for the change, each through the guarded lot edit, and counts how many
    /// were changed and how many were refused.
    /// </summary>
    private async Task<(int, int)> ApplyToLotsAsync(
        UserActor actor, PurchasePriceChange change, Money? oldMrp, Money newMrp, CancellationToken cancellationToken)
    {
        // Without "set lot MRP", only a lot with no positive MRP of its own is given the product's
        // previous positive MRP; with it, every lot not already at the new MRP moves to it.
        var frozen = MrpCeiling.Positive(oldMrp);
        var changed = 0;
        var refused = 0;
        foreach (var lot in change.LotsBefore)
        {
            // With SetLotMrp off, a lot that has a positive MRP is left alone, and one without
            // gets the old positive MRP, or nothing if there was none. With it on, only lots not
            // already at the new MRP get a target.
            Money? target = !change.SetLotMrp
                ? MrpCeiling.Positive(lot.Mrp) is { } own ? null : frozen
                : !Same(lot.Mrp, newMrp) ? newMrp : null;

            // A null target is neither counted as changed nor as refused.
            if (target is { } toSet && await EditLotAsync(
                actor, change.ProductUid, lot.BatchUid, toSet, cancellationToken).ConfigureAwait(false))
            {
                changed++;
            }
            else if (target is not null)
            {
                // Reached only when a lot had a target but its edit returned false, so changed
                // plus refused equals the number of lots given a target.
                refused++;
            }
        }

        return (changed, refused);
    }

    /// <summary>One lot's MRP, through the guarded lot edit. A missing lot, a lot of another product,
    /// a guard failure or a refused edit is a refusal for this lot only, never a fault.
    /// Cancellation propagates.</summary>
    private async Task<bool> EditLotAsync(
        UserActor actor, Guid productUid, Guid lotUid, Money mrp, CancellationToken cancellationToken)
    {
        try
        {
            // The lot is read fresh before it is edited.
            var lot = lots!.Find(lotUid);
            // The listed lot may have been removed or reassigned since it was read; both cases are
            // refusals, not faults.
            if (lot is null || lot.ProductUid != productUid)
            {
                return false;
            }

            // Only the MRP is replaced on the freshly read lot, so its other fields are not taken
            // from the stale listing.
            var outcome = await editLot!.InvokeAsync(actor, lot with { Mrp = mrp }, cancellationToken).ConfigureAwait(false);
            // Success needs both an executed guard and a true result from the edit itself.
            return outcome.Verdict == GuardVerdict.Executed && outcome.Result;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception fault)
        {
            // Reported and counted as a refusal so one failing lot does not stop the others or
            // undo the product edit.
            Faults.Report(fault, "PurchasePrices.EditLot");
            return false;
        }
    }
}
