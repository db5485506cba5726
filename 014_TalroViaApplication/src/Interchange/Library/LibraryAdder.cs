using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Interchange.Products;
using TalroVia.Application.Security;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
///     Puts concept-library items into a retailer's own catalog as <b>products</b> — the
///     same records retailer sheets create.
///     <para>
///         Every chosen line is checked before anything is written: prices against the MRP
///         and the minimum, pack sizes and pack prices against the library's rows, lots
///         against the opening stock, and the permissions the run needs. The value of the
///         opening stock is weighed against the actor's <c>inventory.adjust</c> limit, and
///         a run over that limit needs an honoured approval.
///     </para>
///     <para>
///         Items that were moved back into the library are restored through the catalog
///         path and re-priced; all other items are written in groups through
///         <see cref="ImportPlanner" /> and <see cref="IProductImportExecutor" />, so a product
///         that came from a library line is indistinguishable from one typed in. A family
///         the retailer already carries gains the chosen options.
///     </para>
///     <para>
///         The run is checkpointed: one import record, appending its products group by
///         group, so what got in is already recorded when a later group fails or the run is
///         cancelled. The record is completed with the opening stock and opening levels the
///         run collected.
///     </para>
/// </summary>
[EditionFeature(Feature.AdvancedImportExport)]
public sealed class LibraryAdder
{
    /// <summary>Sheet rows written per importer call, at most.</summary>
    private const int RunSize = 500;

    /// <summary>Where the library's items stand now.</summary>
    private readonly LibrarySearch search;

    /// <summary>The library's own store, read for its sources and its items' rows.</summary>
    private readonly ILibraryStore store;

    /// <summary>The merchant's snapshot, loaded once a sheet is built.</summary>
    private readonly IImportSnapshotSource snapshots;

    /// <summary>The importer that writes the products, one call per group.</summary>
    private readonly IProductImportExecutor executor;

    /// <summary>The import record's commit path.</summary>
    private readonly IImportCommit commit;

    /// <summary>The catalog editor a restored product is written through.</summary>
    private readonly CatalogAdministration catalog;

    /// <summary>The merchant's products.</summary>
    private readonly IProductStore products;

    /// <summary>Batches written for the lots of opening stock.</summary>
    private readonly IBatchWriter batches;

    /// <summary>Units, resolved when opening quantities are counted.</summary>
    private readonly IUnitStore units;

    /// <summary>The money's currency.</summary>
    private readonly Currency currency;

    /// <summary>Source for a new batch's identifier.</summary>
    private readonly IIdGenerator ids;

    /// <summary>Checks an approval that opens the stock limit for one add.</summary>
    private readonly ApprovalAttestation approvals;

    /// <summary>Pictures a newly added line shipped with, copied once the products exist.</summary>
    private readonly IProductPictureImporter pictures;

    /// <summary>What the edition allows.</summary>
    private readonly System.Func<ImportEditionView> edition;

    /// <summary>The open register's id, or <c>null</c>, read when a run completes.</summary>
    private readonly System.Func<System.Guid?> registerUid;

    public LibraryAdder(LibrarySearch search, ILibraryStore store,
        IImportSnapshotSource snapshots, IProductImportExecutor executor,
        IImportCommit commit, CatalogAdministration catalog, IProductStore products,
        IBatchWriter batches, IUnitStore units, ApprovalAttestation approvals,
        System.Func<ImportEditionView> edition,
        IProductPictureImporter pictures,
        IIdGenerator ids, Currency currency,
        System.Func<System.Guid?> registerUid)
    {
        this.search = search;
        this.store = store;
        this.snapshots = snapshots;
        this.executor = executor;
        this.commit = commit;
        this.catalog = catalog;
        this.products = products;
        this.batches = batches;
        this.units = units;
        this.approvals = approvals;
        this.edition = edition;
        this.pictures = pictures;
        this.ids = ids;
        this.currency = currency;
        this.registerUid = registerUid;
    }

    /// <summary>Adds the chosen library items through the import-products path.</summary>
    internal async System.Threading.Tasks.Task<AddFromLibraryOutcome> AddAsync(UserActor actor, AddPlan plan,
        System.Threading.CancellationToken cancellationToken)
    {
        var tracker = new Tracker(plan.Progress);
        var refusals = new System.Collections.Generic.List<AddLibraryRefusal>();
        tracker.Preparing(0, plan.Items.Count, plan.Skipped);
        System.Collections.Generic.List<Prepared> prepared;
        int skipped;
        try
        {
            (prepared, skipped) = Validate(actor, plan, refusals, tracker, cancellationToken);
        }
        catch (System.OperationCanceledException)
        {
            // Cancelled while lines were being checked: the skip count gathered so far is lost, so
            // the plan's own count is reported.
            return Stopped(plan.Skipped);
        }

        if (refusals.Count > 0)
        {
            // Any refusal stops the whole add before anything is written; no partial add follows a
            // failed check.
            return Refused(refusals, skipped);
        }

        if (prepared.Count == 0)
        {
            return Refused([], skipped);
        }

        // The opening stock is weighed here, before anything is created or moved.
        long stockValue = StockValue(prepared);
        if (stockValue > 0)
        {
            var stockLimit = actor.Permissions is IPermissionLimits limits
                ? limits.LimitFor(Permissions.InventoryAdjust)
                : PermissionLimit.NotHeld;
            if (!stockLimit.Permits(stockValue))
            {
                // An approval opens the limit for this one add.
                var approved = plan.ApprovedBy is { } approvedBy
                               && this.approvals.Check(actor, approvedBy, ApprovableOperation.StockAdjustment, Permissions.ApproveStockAdjustment, stockValue) == ApprovalAttestationVerdict.Honoured;
                if (!approved)
                {
                    // The outcome carries the stock value so the caller can seek an approval for
                    // exactly that amount.
                    return new AddFromLibraryOutcome(AddFromLibraryVerdict.NeedsApproval, [], null, 0, 0, skipped, 0, [],
                        default, stockValue, false, 0, 0, 0);
                }
            }
        }

        // Sources are looked up by id for labels and picture folders.
        var sources = this.store.Sources()
            .ToDictionary(each => each.Uid);
        BeganImportRecord? began = null;
        var label = plan.Label;
        if (plan.Kind is { } kind)
        {
            if (label.Length == 0)
            {
                // The default label names each distinct source once, ignoring case. A source that
                // cannot be found shows as an empty name.
                label = "Catalogue library: " + string.Join(", ", prepared.Select(each => each.Head.SourceUid).Distinct()
                    .Select(uid => sources.TryGetValue(uid, out var src) ? src.Name : string.Empty)
                    .Distinct(StringComparer.OrdinalIgnoreCase));
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return Stopped(skipped);
            }

            // Begun without the caller's token: once the check above has passed, the record is
            // opened whole. ClientKey lets a resubmission replay.
            began = await this.commit.BeginAsync(new BeginImportRecord(actor.UserUid, kind, label, null, plan.ClientKey), CancellationToken.None)
                .ConfigureAwait(false);
            // A replay reports Added with zero counts and writes nothing; the first submission
            // already did the work.
            if (began.Replayed)
            {
                // The work is the first submission's own: nothing moves twice.
                return new AddFromLibraryOutcome(AddFromLibraryVerdict.Added, [], null, 0, 0, skipped, 0, [],
                    default, 0L, false, 0, 0, 0);
            }
        }

        var result = new Result();
        var links = new System.Collections.Generic.List<LibraryLink>();
        // Opening stock, collected while the lines are written.
        var stock = new System.Collections.Generic.List<OpeningStockLine>();
        // Opening levels, collected while the lines are written.
        var levels = new System.Collections.Generic.List<OpeningLevelsLine>();

        var larger = prepared.Where(each => WritesThroughImporter(each)).ToList();
        var runs = RunsOf(larger).ToList();
        var moved = prepared.Where(each => each.Head.State == LibraryItemState.MovedBack).ToList();
        // From here on, progress is reported per item rather than per row, using each item's
        // running end.
        tracker.CountInProducts(ProductEnds(moved, larger));
        // The total rows: a line joining an existing family writes only its options, other
        // importer lines write one row plus their options, and each restore counts as one.
        // Progress and the stopped check below are both measured against this total.
        tracker.Creating(0, moved.Count + larger.Sum(each =>
            each.ExistingMain != null ? each.Options.Count : 1 + each.Options.Count), 0, skipped, force: true);
        var restoredAll = await RestoreAsync(actor, moved, result, links, stock, levels, refusals, tracker, skipped, cancellationToken).ConfigureAwait(false);
        var stopped = !restoredAll;
        // Links before this index are already carried by a checkpoint, so they are never sent
        // twice.
        var linked = 0; // how many of links a checkpoint already carries
        for (var index = 0; index < runs.Count && !stopped; index++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                stopped = true;
                break;
            }

            var cancelled = await WriteRunAsync(actor, runs[index], sources, began, result, links, stock,
                levels, refusals, plan.IncompleteItems ?? EmptyItems, tracker, skipped,
                cancellationToken).ConfigureAwait(false);
            // Links go on the record after each run, so a later failure or cancel still leaves the
            // earlier products linked. With no record, the links are announced instead.
            linked = await LinkNewAsync(links, linked, began == null).ConfigureAwait(false);

            tracker.Creating(result.Added + result.Restored + result.Failed, tracker.Total,
                result.Failed, skipped, force: true);
            stopped = cancelled;
        }

        // Whatever the checkpoints did not carry is carried here, once.
        await LinkNewAsync(links, linked, began == null).ConfigureAwait(false);
        // A run that got through all its work is not reported as stopped.
        stopped = stopped
                  && result.Added + result.Restored + result.Failed < tracker.Total;

        AdjustmentVerdict stockVerdict = default;
        try
        {
            if (began is not null)
            {
                tracker.Finishing(result.Added + result.Restored + result.Failed, result.Failed, skipped);
                // A location is looked up only when there is stock or levels to place. Otherwise
                // Guid.Empty goes on the record.
                var opening = stock.Count > 0 || levels.Count > 0 ? DefaultLocation() : System.Guid.Empty;
                // Completed without the caller's token, so a cancelled run still closes its record
                // with what got in.
                var completed = await this.commit.CompleteAsync(
                        new CompleteImportRecord(began.RecordUid, actor.UserUid,
                            this.registerUid(), opening,
                            [.. result.RestoredUids],
                            result.Added + result.Restored, skipped, result.Failed, stock, [], plan.ApprovedBy,
                            plan.ClientKey, levels),
                        CancellationToken.None)
                    .ConfigureAwait(false);
                stockVerdict = completed.StockVerdict;
                result.Record = completed.Record;
            }
        }
        finally
        {
            // The products already went in whether or not the finish succeeded.
            search.Refresh();
        }

        // The verdict is Stopped or Refused only when nothing got in. Any added or restored item
        // makes it Added, or PartlyAdded if there were failures.
        var verdict = result.Added + result.Restored == 0
            ? stopped ? AddFromLibraryVerdict.Stopped : AddFromLibraryVerdict.Refused
            : result.Failed > 0 ? AddFromLibraryVerdict.PartlyAdded : AddFromLibraryVerdict.Added;
        return new AddFromLibraryOutcome(verdict, refusals, result.Record, result.Added, result.Restored, skipped, result.Failed,
            result.Products, stockVerdict, 0L, stopped, 0, 0, ProductsMade(result));
    }

    /// <summary>
    ///     Appends what a run wrote that the record does not yet carry, and marks
    ///     it carried. Once per checkpoint and once more at the end.
    /// </summary>
    private async System.Threading.Tasks.Task<int> LinkNewAsync(System.Collections.Generic.List<LibraryLink> links,
        int linked, bool announce)
    {
        // Nothing new to carry means no call at all.
        if (linked >= links.Count)
        {
            return linked;
        }

        await commit.LinkAsync(
            new System.Collections.Generic.List<LibraryLink>(links.Skip(linked)), announce,
            CancellationToken.None).ConfigureAwait(false);
        // Everything in the list is now carried; this count becomes the next start.
        return links.Count;
    }

    // --- validation and the prepared items ------------------------------------

    /// <summary>Checks every chosen line and prepares the ones that pass.</summary>
    private (System.Collections.Generic.List<Prepared> Prepared, int Skipped) Validate(UserActor actor, AddPlan plan,
        System.Collections.Generic.List<AddLibraryRefusal> refusals, Tracker tracker,
        System.Threading.CancellationToken cancellationToken)
    {
        var prepared = new System.Collections.Generic.List<Prepared>();
        var seen = new System.Collections.Generic.HashSet<System.Guid>();
        // Every chosen option, gathered under its family, so the family travels once
        // with all of its chosen options.
        var carried = new System.Collections.Generic.Dictionary<System.Guid, AddLibraryItem>();
        var skipped = plan.Skipped;
        var done = 0;
        foreach (var list in plan.Items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var head = this.search.Find(list.ItemUid);
            // Lines with no parent are not merged here; they travel as chosen.
            if (head is not { ParentUid: { } parentUid })
            {
                continue;
            }

            var parent = this.search.Find(parentUid);
            if (parent is null)
            {
                continue;
            }

            var option = new AddLibraryOption(head.Uid, list.SellingPrice.GetValueOrDefault(), list.Mrp, list.Cost,
                list.MinimumPrice, list.OpeningStock, list.Levels);
            // Options chosen under the same family are merged into one item, keeping the order
            // they were picked in. The family takes its selling price and pack unit from the first
            // option seen.
            carried[parent.Uid] = carried.TryGetValue(parent.Uid, out var prior)
                ? prior with
                {
                    Options = [.. prior.Options ?? System.Array.Empty<AddLibraryOption>(), option],
                }
                : new AddLibraryItem(parent.Uid, list.SellingPrice, null, null, null, null, list.PackUnit, null,
                    [option], null, null, null);
        }

        var changesProducts = false;
        var adjusts = false;
        var replenishes = false;
        foreach (var line in plan.Items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            tracker.Preparing(++done, plan.Items.Count, skipped);
            var chosen = this.search.Find(line.ItemUid);
            if (chosen is null)
            {
                refusals.Add(new AddLibraryRefusal(line.ItemUid, AddLibraryReason.UnknownItem));
                continue;
            }

            // A chosen option travels as its family, with every option chosen under it.
            var child = chosen.ParentUid is { } parentOfChosen && carried.TryGetValue(parentOfChosen, out var kept)
                ? kept
                : line;
            var item = search.Find(child.ItemUid) ?? chosen;
            // The family is the unit that is checked. Its second appearance is skipped when
            // reached through another option, but refused when it was picked directly twice.
            if (!seen.Add(item.Uid))
            {
                // A child picked twice is ONE option; the family still travels its way.
                if (chosen.ParentUid is not null)
                {
                    continue;
                }

                refusals.Add(new AddLibraryRefusal(item.Uid, AddLibraryReason.Repeated));
                continue;
            }

            if (item is { Discontinued: true, State: LibraryItemState.InLibrary })
            {
                refusals.Add(new AddLibraryRefusal(item.Uid, AddLibraryReason.NotAddable));
                continue;
            }

            var standalone = item.IsFamily;
            System.Collections.Generic.IReadOnlyList<AddLibraryOption> options = child.Options ?? [];
            Product? existingMain = null;
            // A library item already in the shop only grows when options were chosen; otherwise it
            // counts as already in the shop.
            if (LibrarySearch.HeadProductOf(item) is { } merchantProductUid
                && options.Count > 0)
            {
                var refusal = ExistingMainRefusal(merchantProductUid, out var main);
                if (refusal is not null)
                {
                    refusals.Add(new AddLibraryRefusal(item.Uid, refusal.Value));
                    continue;
                }

                existingMain = main;
            }
            else if (item.State == LibraryItemState.InShop || item is { State: LibraryItemState.InLibrary } && search.IsInShop(item))
            {
                if (plan.SkipAlreadyInShop)
                {
                    ++skipped;
                    continue;
                }

                refusals.Add(new AddLibraryRefusal(item.Uid, AddLibraryReason.AlreadyInShop));
                continue;
            }

            if (standalone && options.Count == 0)
            {
                refusals.Add(new AddLibraryRefusal(item.Uid, AddLibraryReason.NotAddable));
                continue;
            }

            var refusalsBefore = refusals.Count;
            // A family's price is its first chosen option's.
            decimal? primary = child.SellingPrice;
            if (standalone)
            {
                // For a family, the first chosen option's price stands for the family in the price
                // checks below.
                primary = options[0].SellingPrice;
            }

            // A price of zero or none is refused unless the plan allows unpriced adds.
            if (!plan.AllowNoPrice && primary is not > 0)
            {
                refusals.Add(new AddLibraryRefusal(item.Uid, AddLibraryReason.MissingPrice));
            }

            if (Negative(child.Cost) || Negative(child.Mrp) || Negative(child.MinimumPrice) ||
                Negative(child.OpeningStock)
                || child.Lots is { } lots0 && lots0.Any(lot => lot.Quantity < 0)
                || child.Levels is { IsNegative: true }
                || options.Any(option => option.Levels is { IsNegative: true }))
            {
                refusals.Add(new AddLibraryRefusal(item.Uid, AddLibraryReason.NegativeFigure));
            }

            // The library's rows, read only when the line names packs.
            LibraryItemRows? cells = null;
            // The rows are read only for library items that name a pack. Otherwise the cells stay
            // null and any named pack can resolve only against the base unit.
            if (item.State == LibraryItemState.InLibrary
                && (child.PackUnit.Length > 0 || child.PackPrices is { Count: > 0 } || child.PackSizes is { Count: > 0 })
                && this.store.Rows([item.Uid]).TryGetValue(item.Uid, out var rows))
            {
                cells = rows;
            }

            var factor = 1;
            System.Collections.Generic.IReadOnlyDictionary<string, long>? corrected = null;
            System.Collections.Generic.IReadOnlyDictionary<string, long>? fitsCells = child.PackSizes;
            if (fitsCells is { Count: > 0 })
            {
                if (standalone || cells is null || !LibraryPackSizeRules.TryResolve(cells, fitsCells, out var resolved))
                {
                    refusals.Add(new AddLibraryRefusal(item.Uid, AddLibraryReason.PackSizeInvalid));
                }
                else
                {
                    corrected = resolved;
                }
            }

            // A pack unit names how many base units the line's figures count.
            if (child.PackUnit.Length > 0)
            {
                int? packFactor = cells is not null
                    ? LibraryPackSizeRules.FactorOf(cells, child.PackUnit, corrected, edition())
                    : null;
                // A pack unit that matches the item's own unit needs no library row and keeps
                // factor 1.
                if (packFactor is null && !string.Equals(child.PackUnit, item.UnitCode, StringComparison.OrdinalIgnoreCase))
                {
                    refusals.Add(new AddLibraryRefusal(item.Uid, AddLibraryReason.UnknownPack));
                }
                else if (packFactor is { } of)
                {
                    factor = of;
                }
            }

            // A library MRP hint is per base unit, so it is scaled by the pack factor to compare
            // with the typed price.
            var mrp = child.Mrp ?? item.MrpHint * factor;
            if (!standalone && primary is > 0 && mrp is > 0 && primary > mrp)
            {
                refusals.Add(new AddLibraryRefusal(item.Uid, AddLibraryReason.PriceAboveMrp));
            }

            if (child.MinimumPrice is { } minimum && primary.GetValueOrDefault() < minimum)
            {
                refusals.Add(new AddLibraryRefusal(item.Uid, AddLibraryReason.PriceBelowMinimum));
            }

            if (!standalone && child.PackPrices is { Count: > 0 } packsOfLine
                && PackPriceRefusal(packsOfLine, child.PackUnit.Length > 0
                        ? child.PackUnit
                        : item.UnitCode, item, cells, factor, mrp, child.MinimumPrice,
                    corrected)
                    is { } prpacks)
            {
                refusals.Add(new AddLibraryRefusal(item.Uid, prpacks));
            }

            System.Collections.Generic.HashSet<System.Guid>? dropped = null;
            foreach (var option in options)
            {
                var sub = search.Find(option.ItemUid);
                if (sub is null || sub.ParentUid != item.Uid)
                {
                    // A carried option that left its family is refused as an unknown one.
                    refusals.Add(new AddLibraryRefusal(option.ItemUid, AddLibraryReason.UnknownItem));
                    continue;
                }

                if (existingMain is not null && this.search.IsInShop(sub))
                {
                    if (plan.SkipAlreadyInShop)
                    {
                        ++skipped;
                        (dropped ??= new()).Add(option.ItemUid);
                    }
                    else
                    {
                        refusals.Add(new AddLibraryRefusal(option.ItemUid, AddLibraryReason.AlreadyInShop));
                    }

                    continue;
                }

                if (!plan.AllowNoPrice && option.SellingPrice <= 0)
                {
                    refusals.Add(new AddLibraryRefusal(option.ItemUid, AddLibraryReason.MissingPrice));
                }

                var carriedMrp = option.Mrp ?? sub.MrpHint;
                if (option.SellingPrice > 0 && carriedMrp is > 0 && option.SellingPrice > carriedMrp)
                {
                    refusals.Add(new AddLibraryRefusal(option.ItemUid, AddLibraryReason.PriceAboveMrp));
                }

                if (option.MinimumPrice is { } optionMinimum && option.SellingPrice < optionMinimum)
                {
                    refusals.Add(new AddLibraryRefusal(option.ItemUid, AddLibraryReason.PriceBelowMinimum));
                }

                // Options count toward the run-wide permission checks below even when they belong
                // to a refused line.
                adjusts |= option.OpeningStock.GetValueOrDefault() > 0;
                replenishes |= option.Levels is { IsEmpty: false };
            }

            replenishes |= !standalone && child.Levels is { IsEmpty: false };

            // Serial items open with no stock; lots state what a line holds.
            decimal? declared = item.SerialTracked ? null : child.OpeningStock;
            var lots = child.Lots ?? System.Array.Empty<AddLibraryLot>();
            if (lots.Count > 0)
            {
                // A line's lots are summed. The numeric checks above have already refused negative
                // lot quantities.
                var of = lots.Sum(lot => lot.Quantity);
                // A blank or zero opening stock takes the lots' sum; a stated one must match it.
                if (declared is null or 0m)
                {
                    declared = of;
                }
                else if (declared != of)
                {
                    refusals.Add(new AddLibraryRefusal(item.Uid, AddLibraryReason.LotsMissing));
                }
            }
            else if (item.BatchTracked || item.ExpiryTracked)
            {
                // A stated quantity with no lots has nothing to count in.
                if (declared is > 0)
                {
                    refusals.Add(new AddLibraryRefusal(item.Uid, AddLibraryReason.LotsMissing));
                }
            }

            adjusts |= declared is > 0;
            changesProducts |= standalone || item.State == LibraryItemState.MovedBack;
            // A line is kept only if it raised no refusal of its own. Refusals from earlier lines
            // do not drop it.
            if (refusals.Count == refusalsBefore)
            {
                var remaining = options;
                if (dropped is not null)
                {
                    var droppedUids = dropped;
                    remaining = [.. options.Where(option => !droppedUids.Contains(option.ItemUid))];
                }

                // A family whose options were all skipped as already in the shop writes nothing
                // and is left out.
                if (!standalone || remaining.Count != 0)
                {
                    // The opening stock is stored as resolved: the lots' sum, or the typed figure.
                    prepared.Add(new LibraryAdder.Prepared(item, child with { OpeningStock = declared }, factor,
                        standalone ? remaining : [], existingMain));
                }
            }
        }

        if (adjusts && !actor.Permissions.Has(Permissions.InventoryAdjust))
        {
            // Permission refusals are for the whole run, so they carry Guid.Empty rather than an
            // item.
            refusals.Add(new AddLibraryRefusal(System.Guid.Empty, AddLibraryReason.PermissionMissing));
        }

        if (changesProducts && !actor.Permissions.Has(Permissions.ProductEdit))
        {
            refusals.Add(new AddLibraryRefusal(System.Guid.Empty, AddLibraryReason.PermissionMissing));
        }

        if (replenishes && !actor.Permissions.Has(Permissions.InventoryReplenishmentManage))
        {
            refusals.Add(new AddLibraryRefusal(System.Guid.Empty, AddLibraryReason.PermissionMissing));
        }

        return (prepared, skipped);
    }

    /// <summary>
    ///     Checks the pack prices of a line: <c>null</c> when every priced unit names a pack
    ///     the line has and each price lies between the minimum and the MRP scaled to that
    ///     pack; otherwise the reason it is refused.
    /// </summary>
    private AddLibraryReason? PackPriceRefusal(
        System.Collections.Generic.IReadOnlyDictionary<string, decimal> packPrices,
        string typedUnit,
        LibraryItem head,
        LibraryItemRows? cells, int typedFactor, decimal? mrpTyped, decimal? minimumTyped,
        System.Collections.Generic.IReadOnlyDictionary<string, long>? corrected)
    {
        foreach (var (unit, payment) in packPrices)
        {
            // The typed unit is skipped here because its price is the line's own and is checked by
            // the caller.
            if (!string.Equals(unit, typedUnit, StringComparison.OrdinalIgnoreCase))
            {
                var found = string.Equals(unit, head.UnitCode, StringComparison.OrdinalIgnoreCase) ? 1
                    : cells is not null ? LibraryPackSizeRules.FactorOf(cells, unit, corrected, edition()) : null;
                if (found is not { } packFactor)
                {
                    return AddLibraryReason.UnknownPack;
                }

                // A price for another pack is checked against the typed MRP and minimum, scaled by
                // this pack's factor over the typed unit's factor and rounded to 4 places. For
                // example, an MRP of 120 typed for a pack of 12, checked for a pack of 6, gives a
                // ceiling of 60. The typed factor is floored at 1, so a zero factor cannot divide.
                // A price for the typed unit itself is checked elsewhere.
                if (payment <= 0)
                {
                    return AddLibraryReason.MissingPrice;
                }

                // Checked against this pack's own ceilings.
                if (mrpTyped is > 0 && payment > decimal.Round(mrpTyped.Value * packFactor / Math.Max(typedFactor, 1), 4, MidpointRounding.AwayFromZero))
                {
                    return AddLibraryReason.PriceAboveMrp;
                }

                if (minimumTyped is > 0 && payment < decimal.Round(minimumTyped.Value * packFactor / Math.Max(typedFactor, 1), 4, MidpointRounding.AwayFromZero))
                {
                    return AddLibraryReason.PriceBelowMinimum;
                }
            }
        }

        return null;
    }

    /// <summary>
    ///     Whether the line is written by the importer: a library item, or options written
    ///     into an existing merchant family.
    /// </summary>
    private static bool WritesThroughImporter(Prepared each)
    {
        return each.Head.State == LibraryItemState.InLibrary || each.ExistingMain is not null;
    }

    /// <summary>True for a figure below zero — never corrected, always refused.</summary>
    private static bool Negative(decimal? value)
    {
        return value is < 0;
    }

    /// <summary>
    ///     The refusal for adding options to the merchant family <paramref name="main" />,
    ///     or <c>null</c> when the family is there to grow.
    /// </summary>
    private AddLibraryReason? ExistingMainRefusal(System.Guid mainUid, out Product? main)
    {
        main = this.products.Find(mainUid);
        if (main is null || main.IsVariant || main.Sku.Length == 0)
        {
            main = null;
            return AddLibraryReason.NotAddable;
        }

        if (main.State != ProductState.Active)
        {
            main = null;
            return AddLibraryReason.FamilyArchived;
        }

        return null;
    }

    /// <summary>
    ///     What a run will put into the books as opening stock value, in ten-thousandths:
    ///     each line's and option's opening stock times its cost.
    /// </summary>
    private static long StockValue(System.Collections.Generic.List<Prepared> prepared)
    {
        var total = 0m;
        foreach (var each in prepared)
        {
            // Options are summed alongside the line, so a family's value includes every chosen
            // option.
            total += each.Item.OpeningStock.GetValueOrDefault() * each.Item.Cost.GetValueOrDefault();
            foreach (var option in each.Options)
            {
                total
                    += option.OpeningStock.GetValueOrDefault() * option.Cost.GetValueOrDefault();
            }
        }

        // The money is scaled to ten-thousandths and rounded away from zero, so the limit check
        // compares whole numbers. For example, 3 units at a cost of 12.3456 is 37.0368, which
        // becomes 370368. A line with no stock or no cost adds nothing.
        return (long)Math.Round(total * Money.ScaleFactor, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    ///     The running row count at which each item's writes end — the restored items in
    ///     order, then the importer items in order.
    /// </summary>
    private static int[] ProductEnds(System.Collections.Generic.List<Prepared> moved, System.Collections.Generic.List<Prepared> importerItems)
    {
        var ends = new int[moved.Count + importerItems.Count];
        var done = 0;
        var of = 0;
        foreach (var _ in moved)
        {
            ends[of++] = ++done;
        }

        foreach (var each in importerItems)
        {
            done += each.ExistingMain is not null ? each.Options.Count : 1 + each.Options.Count;
            ends[of++] = done;
        }

        return ends;
    }

    /// <summary>Products the adds made: one per item or family, plus the restores.</summary>
    private int ProductsMade(Result result)
    {
        var made = new System.Collections.Generic.HashSet<System.Guid>();
        foreach (var each in result.Products)
        {
            // Options are counted under their family, so a family with three options counts as one
            // product made.
            made.Add(this.search.Find(each.ItemUid) is { ParentUid: { } family }
                ? family
                : each.ItemUid);
        }

        return made.Count;
    }

    /// <summary>A run that wrote nothing.</summary>
    private static AddFromLibraryOutcome Refused(System.Collections.Generic.IReadOnlyList<AddLibraryRefusal> refusals, int skipped)
    {
        return new(AddFromLibraryVerdict.Refused, refusals, null, 0, 0, skipped, 0, [], default, 0L, false, 0, 0, 0);
    }

    /// <summary>The run was cancelled before it could run.</summary>
    private static AddFromLibraryOutcome Stopped(int skipped)
    {
        return new(AddFromLibraryVerdict.Stopped, [], null, 0, 0, skipped, 0, [], default, 0L, true, 0, 0, 0);
    }

    // --- the run ---------------------------------------------------------------

    /// <summary>
    ///     Consecutive items totalling at most <see cref="RunSize" /> rows: an item is one
    ///     row plus one per option.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<System.Collections.Generic.List<Prepared>> RunsOf(System.Collections.Generic.List<Prepared> items)
    {
        var current = new System.Collections.Generic.List<Prepared>();
        var count = 0;
        foreach (var item in items)
        {
            // An item's own row is counted even when it joins an existing family, which writes
            // only its options. Runs can therefore be slightly smaller than the limit.
            var size = 1 + item.Options.Count;
            // A run is closed only when it already holds something. So one item with more than 500
            // rows still gets a run of its own and is never dropped or split.
            if (current.Count > 0 && count + size > RunSize)
            {
                yield return current;
                current = [];
                count = 0;
            }

            current.Add(item);
            count += size;
        }

        if (current.Count > 0)
        {
            yield return current;
        }
    }

    /// <summary>
    ///     Writes one run through the importer, one call per library source, and collects
    ///     the products, links, opening stock and opening levels it wrote.
    ///     Returns <c>true</c> when the run was cancelled.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> WriteRunAsync(UserActor actor,
        System.Collections.Generic.List<Prepared> run,
        System.Collections.Generic.Dictionary<System.Guid, LibrarySource> sources, BeganImportRecord? began,
        Result result, System.Collections.Generic.List<LibraryLink> links,
        System.Collections.Generic.List<OpeningStockLine> stock,
        System.Collections.Generic.List<OpeningLevelsLine> levels,
        System.Collections.Generic.List<AddLibraryRefusal> refusals,
        System.Collections.Generic.IReadOnlySet<System.Guid> incompleteItems, Tracker tracker, int skipped,
        System.Threading.CancellationToken cancellationToken)
    {
        var rowsOf = this.store.Rows([.. run.Select(each => each.Head.Uid)]);
        foreach (var group in run.GroupBy(each => each.Head.SourceUid))
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return true;
            }

            var typed = new System.Collections.Generic.List<(LibraryItemRows, TypedItem)>();
            var heads = new System.Collections.Generic.Dictionary<System.Guid, Prepared>();
            var levelsOf = new System.Collections.Generic.Dictionary<System.Guid, (AddLibraryLevels Levels, int Factor)>();
            System.Collections.Generic.IReadOnlyList<string>? header = null;
            foreach (var each in group)
            {
                if (each.ExistingMain is { } main)
                {
                    // Options written into the family the merchant already carries.
                    foreach (var option in each.Options)
                    {
                        // A missing option row fails just that option; its siblings are still
                        // written.
                        if (rowsOf.TryGetValue(option.ItemUid, out var optionRows))
                        {
                            header ??= optionRows.Header;
                            NoteLevels(levelsOf, option.ItemUid, option.Levels, 1);
                            typed.Add((optionRows, new TypedItem(option.ItemUid, option.SellingPrice, option.Cost,
                                option.Mrp, option.MinimumPrice, option.OpeningStock, string.Empty, main.Sku, null, null)));
                        }
                        else
                        {
                            ++result.Failed;
                            refusals.Add(new AddLibraryRefusal(option.ItemUid, AddLibraryReason.NotWritten));
                        }
                    }

                    continue;
                }

                if (!rowsOf.TryGetValue(each.Head.Uid, out var rows))
                {
                    ++result.Failed;
                    refusals.Add(new AddLibraryRefusal(each.Head.Uid, AddLibraryReason.NotWritten));
                    continue;
                }

                header ??= rows.Header;
                heads[each.Head.Uid] = each;
                // With no typed price, a family takes its first option's price, or zero.
                var price = each.Item.SellingPrice
                            ?? (each.Options.Count > 0 ? each.Options[0].SellingPrice : 0m);
                // Stock held in lots is written with the lots, not by the importer.
                decimal? opening = each.Item.Lots is { Count: > 0 } ? null : each.Item.OpeningStock;
                // A family's levels belong to its options; only a single item notes its own.
                if (each.Options.Count == 0)
                {
                    NoteLevels(levelsOf, each.Head.Uid, each.Item.Levels, 1);
                }

                typed.Add((rows, new TypedItem(each.Head.Uid, price, each.Item.Cost, each.Item.Mrp,
                    each.Item.MinimumPrice, opening, each.Item.PackUnit, null, each.Item.PackPrices,
                    ResolvedSizes(rows, each.Item.PackSizes))));
                foreach (var option in each.Options)
                {
                    if (rowsOf.TryGetValue(option.ItemUid, out var optionRows))
                    {
                        NoteLevels(levelsOf, option.ItemUid, option.Levels, 1);
                        typed.Add((optionRows, new TypedItem(option.ItemUid, option.SellingPrice, option.Cost,
                            option.Mrp, option.MinimumPrice, option.OpeningStock, string.Empty, null, null, null)));
                    }
                }
            }

            // A group where every row was missing has nothing to build and is skipped; its
            // failures are already counted.
            if (header is null || typed.Count == 0)
            {
                continue;
            }

            var (sheet, culprit) = LibraryRowBuilder.Build(header, typed, this.edition());
            if (sheet is null)
            {
                // A sheet that cannot be built fails every item in the group. The refusal names
                // the culprit item, or Guid.Empty when none is known.
                result.Failed += group.Count();
                refusals.Add(new AddLibraryRefusal(culprit ?? System.Guid.Empty, AddLibraryReason.UnknownPack));
                continue;
            }

            var snapshot = this.snapshots.Load();
            var importPlan = ImportPlanner.Plan(sheet.Rows, snapshot, ImportProductsOperation.CapabilitiesOf(actor),
                this.edition(), null, false);
            // A plan-wide refusal fails the group as a whole; nothing from it reaches the
            // importer.
            if (importPlan.Refusal != default)
            {
                result.Failed += group.Count();
                refusals.AddRange(group.Select(each => new AddLibraryRefusal(each.Head.Uid, AddLibraryReason.NotWritten)));
                continue;
            }

            importPlan = importPlan.WithNewTaxonomy(true);
            var selection = importPlan.Select(ProductImportMode.ValidRowsOnly, true);
            if (incompleteItems.Count > 0)
            {
                selection = selection.WithIncomplete(sheet.LineToItem
                    .Where(each => incompleteItems.Contains(each.Value))
                    .Select(each => each.Key)
                    .ToHashSet());
            }

            var before = result.Added + result.Restored + result.Failed;
            var progress = new InlineProgress<ProductImportProgress>(step =>
            {
                if (step.Phase is ProductImportPhase.WritingProducts)
                {
                    // Progress is offset by what earlier groups and restores already did, so the
                    // count keeps rising across groups.
                    tracker.Creating(before + step.Done, tracker.Total, result.Failed, skipped);
                }
            });
            // With a record open, each batch the importer writes is appended as it goes. This is
            // the checkpoint that survives a later failure.
            System.Func<System.Collections.Generic.IReadOnlyList<System.Guid>, System.Threading.Tasks.Task>? append =
                began is { } record
                    ? batch => this.commit.AppendProductsAsync(record.RecordUid, batch, CancellationToken.None)
                    : null;
            var execution = await this.executor.ExecuteWithOptionsAsync(actor, selection, snapshot, progress,
                    new ProductImportExecutionOptions(true, append, true, false), cancellationToken)
                .ConfigureAwait(false);

            System.Collections.Generic.IReadOnlyDictionary<int, System.Guid> written =
                execution.Written ?? new System.Collections.Generic.Dictionary<int, System.Guid>();
            var pending = execution.PendingStock.ToDictionary(each => each.Line);
            var failedLines = execution.Cancelled
                ? new System.Collections.Generic.HashSet<int>(execution.Result.Failures.Select(each => each.Line))
                : new System.Collections.Generic.HashSet<int>();
            foreach (var (line, itemUid) in sheet.LineToItem)
            {
                // An unwritten line counts as failed unless a cancel simply never reached it.
                if (!written.TryGetValue(line, out var productUid))
                {
                    // A cancelled write leaves lines it never reached; those are not failures.
                    if (!execution.Cancelled || failedLines.Contains(line))
                    {
                        ++result.Failed;
                        refusals.Add(new AddLibraryRefusal(itemUid, AddLibraryReason.NotWritten));
                    }

                    continue;
                }

                heads.TryGetValue(itemUid, out var head);
                ++result.Added;
                result.ProductUids.Add(productUid);
                result.Products.Add(new AddedLibraryItem(itemUid, productUid,
                    head is not null && rowsOf.TryGetValue(itemUid, out var headRows)
                        ? SizeChangesOf(headRows, head.Item.PackSizes)
                        : null));
                links.Add(new LibraryLink(itemUid, productUid));
                if (head is { Item.Lots: { Count: > 0 } headLots })
                {
                    if (this.products.Find(productUid) is { } product
                        && this.units.Find(product.UnitCode)?.ToUnit(this.units.Find) is { } unit)
                    {
                        foreach (var lot in headLots.ToArray())
                        {
                            // Each lot becomes its own batch, and its quantity is scaled to base
                            // units by the pack factor.
                            var batchUid = MakeLot(productUid, lot, head.Item.Cost, head.Factor);
                            stock.Add(new OpeningStockLine(productUid,
                                Quantity.FromDecimal(lot.Quantity * head.Factor, unit), batchUid));
                        }
                    }
                }
                else if (pending.TryGetValue(line, out var openingStock))
                {
                    stock.Add(new OpeningStockLine(productUid, openingStock.Quantity, null));
                }

                if (levelsOf.TryGetValue(itemUid, out var noted)
                    && LevelsLineOf(productUid, noted.Levels, noted.Factor) is { } levelsLine)
                {
                    levels.Add(levelsLine);
                }
            }

            // Products that were partly created count as failures on top of any lines already
            // counted above.
            result.Failed += execution.Result.Failures.Count(each => each.PartlyCreated);
            // Pictures are copied only for users who may edit products. The folder is blank when
            // the source has none.
            if (this.pictures != null && actor.Permissions.Has(Permissions.ProductEdit))
            {
                var folder = sources.TryGetValue(group.Key, out var source) ? source.PictureFolder : string.Empty;
                var pictureItems = ImportPictureAssessor.BuildItems(selection, written, folder.Length == 0 ? null : folder);
                if (pictureItems.Count > 0)
                {
                    this.pictures.Start(actor, pictureItems);
                }
            }

            // A cancel stops after this group's results are recorded; later groups in the run are
            // not started.
            if (execution.Cancelled)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    ///     The pack sizes the library wrote, resolved against the merchant's corrections,
    ///     or <c>null</c> when none were typed or they do not resolve.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyDictionary<string, long>? ResolvedSizes(LibraryItemRows cells, System.Collections.Generic.IReadOnlyDictionary<string, long>? typed)
    {
        if (typed is null || typed.Count <= 0 || !LibraryPackSizeRules.TryResolve(cells, typed, out var byMerchant))
        {
            return null;
        }

        return byMerchant;
    }

    /// <summary>
    ///     The corrections a ladder applies: each pack whose resolved size differs from the
    ///     one the library wrote, ordered by size; <c>null</c> when there are none.
    /// </summary>
    private static LibraryPackSizeChange[]? SizeChangesOf(
        LibraryItemRows cells,
        System.Collections.Generic.IReadOnlyDictionary<string, long>? typed)
    {
        var effective = ResolvedSizes(cells, typed);
        if (effective is null)
        {
            return null;
        }

        var changed = LibraryRowBuilder.PacksOf(cells)
            .Where(pack => effective.TryGetValue(pack.Unit, out var corrected) && corrected != pack.Factor)
            .OrderBy(pack => pack.Factor)
            .Select(pack => new LibraryPackSizeChange(pack.Unit, pack.Factor, effective[pack.Unit]))
            .ToArray();
        // An empty set of changes is returned as null, so callers test for one state only.
        return changed.Length == 0 ? null : changed;
    }

    /// <summary>
    ///     Writes one lot of opening stock as its own <see cref="Batch" />, priced by
    ///     the item's cost.
    /// </summary>
    private System.Guid MakeLot(System.Guid productUid, AddLibraryLot lot, decimal? cost, int factor)
    {
        var uid = ids.NewId();
        // The lot number is trimmed, and the cost is spread over the pack's base units. For
        // example, a cost of 24 for a pack of 12 gives 2 per unit.
        this.batches.Add(new Batch(uid, productUid, lot.LotNumber.Trim(), null, lot.ExpiresOn,
            // A pack's cost is spread over its base units.
            cost is { } farm ? Money.FromDecimal(factor <= 1 ? farm : decimal.Round(farm / factor, 4, MidpointRounding.AwayFromZero), this.currency) : null, null,
            null, null, BatchState.Active));
        return uid;
    }

    /// <summary>
    ///     Restores the chosen items that were moved back into the library through the
    ///     catalog path, re-prices them from the chosen figures and collects their opening
    ///     stock and levels. Returns <c>false</c> when the run was cancelled.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> RestoreAsync(UserActor actor, System.Collections.Generic.List<Prepared> moved, Result result, System.Collections.Generic.List<LibraryLink> links, System.Collections.Generic.List<OpeningStockLine> stock, System.Collections.Generic.List<OpeningLevelsLine> levels, System.Collections.Generic.List<AddLibraryRefusal> refusals, Tracker tracker, int skipped, System.Threading.CancellationToken cancellationToken)
    {
        foreach (var each in moved)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            tracker.Creating(result.Added + result.Restored + result.Failed, tracker.Total, result.Failed, skipped);
            if (each.Head.ProductUid is not { } uid || this.products.Find(uid) is not { } target)
            {
                ++result.Failed;
                refusals.Add(new AddLibraryRefusal(each.Head.Uid, AddLibraryReason.NotWritten));
                continue;
            }

            // Restore and edit run without the caller's token so a started restore is not cut off
            // between steps. Cancelling is checked only between items.
            var restored = await this.catalog.Restore.InvokeAsync(actor, uid, CancellationToken.None)
                .ConfigureAwait(false);
            // A restore the guard did not run is reported as a missing permission.
            if (restored.Verdict != GuardVerdict.Executed)
            {
                ++result.Failed;
                refusals.Add(new AddLibraryRefusal(each.Head.Uid, AddLibraryReason.PermissionMissing));
                continue;
            }

            var factor = (decimal)each.Factor;
            // The product is re-read after the restore, so the edit starts from its restored
            // state.
            var restoredTarget = this.products.Find(uid) ?? target;
            var price = each.Item.SellingPrice.GetValueOrDefault();
            // Typed figures are per pack and are stored per base unit. For example, a price of 60
            // for a pack of 12 is stored as 5.
            var repriced = restoredTarget with
            {
                RetailPrice = Money.FromDecimal(PerUnit(price, factor), this.currency),
                CostPrice = each.Item.Cost is { } cost
                    ? Money.FromDecimal(PerUnit(cost, factor), this.currency)
                    : restoredTarget.CostPrice,
                Mrp = each.Item.Mrp is { } mrp
                    ? Money.FromDecimal(PerUnit(mrp, factor), this.currency)
                    : restoredTarget.Mrp,
                MinSellingPrice = each.Item.MinimumPrice is { } minimum
                    ? Money.FromDecimal(PerUnit(minimum, factor), this.currency)
                    : price > 0
                        ? restoredTarget.MinSellingPrice
                        : null,
            };
            var edited = await this.catalog.Edit.InvokeAsync(actor, repriced, CancellationToken.None)
                .ConfigureAwait(false);
            if (edited.Verdict != GuardVerdict.Executed ||
                edited.Result.Verdict is not (CatalogEditVerdict.Applied or CatalogEditVerdict.NoChange))
            {
                ++result.Failed;
                refusals.Add(new AddLibraryRefusal(each.Head.Uid, AddLibraryReason.NotWritten));
                continue;
            }

            ++result.Restored;
            result.ProductUids.Add(uid);
            result.RestoredUids.Add(uid);
            result.Products.Add(new AddedLibraryItem(each.Head.Uid, uid, null));
            links.Add(new LibraryLink(each.Head.Uid, uid));
            if (each.Item.Levels is { IsEmpty: false } restoredLevels
                && LevelsLineOf(uid, restoredLevels, 1) is { } restoreLine)
            {
                levels.Add(restoreLine);
            }

            // Stock is recorded only when the product's unit resolves; otherwise it is silently
            // left out.
            if (each.Item.OpeningStock is > 0
                && this.units.Find(restoredTarget.UnitCode)?.ToUnit(this.units.Find) is { } unit)
            {
                var lots = (each.Item.Lots ?? System.Array.Empty<AddLibraryLot>()).ToArray();
                if (lots.Length == 0)
                {
                    stock.Add(new OpeningStockLine(uid, Quantity.FromDecimal(each.Item.OpeningStock.Value * factor, unit), null));
                }
                else
                {
                    foreach (var lot in lots)
                    {
                        stock.Add(new OpeningStockLine(uid, Quantity.FromDecimal(lot.Quantity * factor, unit),
                            MakeLot(uid, lot, each.Item.Cost, each.Factor)));
                    }
                }
            }
        }

        return true;
    }

    // --- a run's own decision --------------------------------------------------

    /// <summary>
    ///     Notes the levels an item carries, with the factor they are counted in.
    ///     Nothing to write is recorded as nothing.
    /// </summary>
    private static void NoteLevels(
        System.Collections.Generic.Dictionary<System.Guid, (AddLibraryLevels Levels, int Factor)> levelsOf,
        System.Guid itemUid, AddLibraryLevels? typed, int factor)
    {
        if (typed is not null && !typed.IsEmpty)
        {
            levelsOf[itemUid] = (typed, factor);
        }
    }

    /// <summary>
    ///     The levels line of a product, expanded to its base unit, or <c>null</c> when the
    ///     product or its unit cannot be found.
    /// </summary>
    private OpeningLevelsLine? LevelsLineOf(System.Guid productUid, AddLibraryLevels typed, int factor)
    {
        var main = this.products.Find(productUid);
        var unit = main is null
            ? null
            : units.Find(main.UnitCode)?.ToUnit(units.Find);
        if (unit is null)
        {
            return null;
        }

        Quantity Of(decimal? level)
        {
            // A missing level becomes zero, and the factor is floored at 1.
            return Quantity.FromDecimal(level.GetValueOrDefault() * Math.Max(factor, 1), unit);
        }

        return new OpeningLevelsLine(productUid, Of(typed.WarnAt), Of(typed.ReorderAt), Of(typed.OrderQuantity));
    }

    /// <summary>A per-package amount, spread over the package's base units.</summary>
    private static decimal PerUnit(decimal value, decimal factor)
    {
        // Factors of 1 or less leave the value unchanged; otherwise it is rounded to 4 places,
        // away from zero.
        return factor <= 1 ? value : decimal.Round(value / factor, 4, MidpointRounding.AwayFromZero);
    }

    /// <summary>The location that receives the run's opening stock.</summary>
    private System.Guid DefaultLocation()
    {
        return snapshots.Load().DefaultLocationUid;
    }

    /// <summary>No incomplete items.</summary>
    private static readonly System.Collections.Generic.IReadOnlySet<System.Guid> EmptyItems = new System.Collections.Generic.HashSet<System.Guid>();

    // --- records ---------------------------------------------------------------

    /// <summary>
    ///     A line that will be written: the library item, the chosen figures, the factor
    ///     its figures are counted in, its chosen options and, when options join a family
    ///     the merchant already carries, that family's product.
    /// </summary>
    private sealed record Prepared(LibraryItem Head, AddLibraryItem Item, int Factor,
            System.Collections.Generic.IReadOnlyList<AddLibraryOption> Options, Product? ExistingMain = null);

    /// <summary>The run's outcome, shared by both passes.</summary>
    private sealed class Result
    {
        /// <summary>Products the run wrote.</summary>
        internal int Added { get; set; }

        /// <summary>Restores the run performed.</summary>
        internal int Restored { get; set; }

        /// <summary>Lines that were not written.</summary>
        internal int Failed { get; set; }

        /// <summary>The records row, once its products exist to be carried on it.</summary>
        internal ImportRecordSummary? Record { get; set; }

        /// <summary>Every product the run wrote or restored.</summary>
        internal System.Collections.Generic.List<System.Guid> ProductUids { get; } = [];

        /// <summary>The products the run restored.</summary>
        internal System.Collections.Generic.List<System.Guid> RestoredUids { get; } = [];

        /// <summary>The library items the run added, each with its product.</summary>
        internal System.Collections.Generic.List<AddedLibraryItem> Products { get; } = [];
    }

    /// <summary>A progress sink that runs its handler on whatever drives it.</summary>
    /// <typeparam name="T">The reported value's type.</typeparam>
    private sealed class InlineProgress<T> : IProgress<T>
    {
        private System.Action<T> handler;

        public InlineProgress(System.Action<T> handler) => this.handler = handler;
        public void Report(T value) => this.handler(value);
    }

    /// <summary>Turns the run's work counts into progress reports, throttled to a small set.</summary>
    private sealed class Tracker
    {
        private System.Action<AddLibraryProgress>? sink;
        private const int Steps = 200;
        private int last;
        private AddLibraryPhase phase;

        /// <summary>The running row count at which each item's writes end.</summary>
        private int[] productEnds;

        /// <summary>Who to report to, or <c>null</c> for a caller that asked for none.</summary>
        public Tracker(System.Action<AddLibraryProgress>? sink)
        {
            this.sink = sink;
            this.productEnds = System.Array.Empty<int>();
        }

        /// <summary>The rows the run writes.</summary>
        internal int Total { get; private set; }

        /// <summary>Reports progress per item rather than per row from now on.</summary>
        internal void CountInProducts(int[] ends)
        {
            this.productEnds = ends;
        }

        /// <summary>The total shown: items when they are known, else rows.</summary>
        private int ShownTotal => this.productEnds.Length > 0 ? this.productEnds.Length : this.Total;

        /// <summary>How many items the written rows have completed.</summary>
        private int ShownDone(int rows)
        {
            if (this.productEnds.Length == 0)
            {
                return rows;
            }

            // Binary search for the number of product ends that are at or below the rows written,
            // which is the count of finished items. For example, ends [1, 2, 5, 9] with rows = 5
            // gives 3: an item is counted only once its last row is written.
            var lo = 0;
            var hi = this.productEnds.Length;
            while (lo < hi)
            {
                var mid = (lo + hi) / 2;
                if (this.productEnds[mid] <= rows)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }

            return lo;
        }

        /// <summary>Progress while the lines are checked.</summary>
        internal void Preparing(int done, int total, int skipped)
        {
            this.Tell(
                new AddLibraryProgress(AddLibraryPhase.Preparing, done, total, 0, skipped),
                done == 0 || done == total);
        }

        /// <summary>Progress while the products are written.</summary>
        internal void Creating(int done, int total, int failed, int skipped, bool force = false)
        {
            this.Total = total;
            // Done is capped at the shown total, because a total counted in items can be passed by
            // a count of rows.
            var shown = Math.Min(this.ShownDone(done), this.ShownTotal);
            this.Tell(
                new AddLibraryProgress(AddLibraryPhase.Creating, shown, this.ShownTotal, Math.Min(failed, shown), skipped),
                force);
        }

        /// <summary>Progress while the record is completed.</summary>
        internal void Finishing(int done, int failed, int skipped)
        {
            var shown = Math.Min(this.ShownDone(done), this.ShownTotal);
            this.Tell(
                new AddLibraryProgress(AddLibraryPhase.Finishing, shown, this.ShownTotal, Math.Min(failed, shown), skipped), force: true);
        }

        /// <summary>The throttle shared by every phase; a phase change is always reported.</summary>
        private void Tell(AddLibraryProgress progress, bool force)
        {
            if (this.sink is null)
            {
                return;
            }

            // Throttle rule: within one phase, a report is dropped unless Done has moved at least
            // Total/200 (and at least 1) since the last one sent. For example, Total 1000 sends
            // about every 5 items, while Total 150 sends every item. A forced report or a phase
            // change always goes out.
            if (!force && progress.Phase == this.phase
                && progress.Done - this.last < Math.Max(1, progress.Total / Steps))
            {
                return;
            }

            this.last = progress.Done;
            this.phase = progress.Phase;
            // A failing progress sink never fails the add. Only an out-of-memory error escapes.
            try
            {
                this.sink(progress);
            }
            catch (System.Exception exception) when (exception is not System.OutOfMemoryException)
            {
                // Feedback went to a surface that is no longer listening. The add itself is
                // unaffected.
            }
        }
    }
}
