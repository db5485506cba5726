/*
 * Builds product variants for a parent product by crossing the values of the chosen attributes,
 * then writes them either one at a time or together in one batch call. ExecuteAsync checks the
 * parent and renders every combination as a key. It drops excluded keys, counts keys already
 * present as skipped, and derives a SKU for the rest. On a parent's first generation, if the
 * parent has moved stock, its single on-hand position may be split among the new variants, and
 * that split goes through writeAllWithStock. Each variant copies the parent's record and its pack
 * levels under new ids, and may carry an entered or issued barcode; audit entries follow each
 * successful write.
 */
using System.Runtime.CompilerServices;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Application.Security;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Catalog;

// facade: Catalog — the chosen attributes' values cross product into one
// candidate per combination, owned by the parent, under the wizard's name
// and SKU pattern; a coordinate set already present is skipped, not
// duplicated, and an excluded one is left out.
[EditionFeature(Feature.Variants)]
public sealed class GenerateVariantsOperation(
    IProductStore products,
    IVariantStore variants,
    IIdGenerator ids,
    Action<Guid, IReadOnlyList<VariantCoordinate>> writeCoordinates,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid,
    BranchRoleSource? branchRole = null,
    IPackLevelStore? packLevels = null,
    IProductMovementHistory? movements = null,
    Action<IReadOnlyList<GeneratedVariant>>? writeAll = null,
    IBarcodeStore? barcodes = null,
    IBarcodeSequenceStore? sequences = null,
    IParentStockSource? parentStock = null,
    Action<VariantStockSplit, IReadOnlyList<GeneratedVariant>>? writeAllWithStock = null)
    : GuardedOperation<GenerateVariantsRequest, VariantOutcome>(audit, branchUid, registerUid, branchRole)
{
    /// <summary>
    /// The four required collaborators throw on null at construction; the optional ones below
    /// simply stay null, and each null switches its feature off.
    /// </summary>
    private readonly IProductStore products = products
        ?? throw new ArgumentNullException(nameof(products));
    private readonly IVariantStore variants = variants
        ?? throw new ArgumentNullException(nameof(variants));
    private readonly IIdGenerator ids = ids
        ?? throw new ArgumentNullException(nameof(ids));
    private readonly Action<Guid, IReadOnlyList<VariantCoordinate>> writeCoordinates = writeCoordinates
        ?? throw new ArgumentNullException(nameof(writeCoordinates));
    private readonly IPackLevelStore? packLevels = packLevels;
    private readonly IProductMovementHistory? movements = movements;
    private readonly Action<IReadOnlyList<GeneratedVariant>>? writeAll = writeAll;
    private readonly IBarcodeStore? barcodes = barcodes;
    /// <summary>
    /// The issuer is built only when a barcode store was given; sequences is handed to it as is,
    /// null or not.
    /// </summary>
    private readonly VariantBarcodeIssuer? barcodeIssuer =
        barcodes is null ? null : new VariantBarcodeIssuer(barcodes, sequences);
    private readonly IParentStockSource? parentStock = parentStock;
    private readonly Action<VariantStockSplit, IReadOnlyList<GeneratedVariant>>? writeAllWithStock = writeAllWithStock;

    /// <summary>
    /// Creating variants needs the product-create permission; moving the parent's stock into them
    /// also needs InventoryAdjust, which is checked inside ExecuteAsync.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.ProductCreate;

    // Writing products stays a coordinator-only action.
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    protected override async Task<VariantOutcome> ExecuteAsync(
        UserActor actor,
        GenerateVariantsRequest request,
        CancellationToken cancellationToken)
    {
        // Both checks run before any store is read.
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        // An unknown parent returns UnknownProduct and a parent that is itself a variant returns
        // MandatoryFieldMissing, both with zero counts, nothing written and no audit.
        var parent = products.Find(request.ParentUid);
        if (parent is null)
        {
            return new VariantOutcome(CatalogEditVerdict.UnknownProduct, 0, 0, [], 0, false);
        }

        if (parent.IsVariant)
        {
            return new VariantOutcome(CatalogEditVerdict.MandatoryFieldMissing, 0, 0, [], 0, false);
        }

        // CrossProduct returns no candidates when no attribute was chosen or any chosen attribute
        // has no values, and the run then ends with VariantOutcome.Nothing and no audit.
        var candidates = CrossProduct(request.Chosen);
        if (candidates.Count == 0)
        {
            return VariantOutcome.Nothing;
        }

        // Existing, excluded and candidate coordinates are all rendered by VariantKey.Render with
        // this same order, so the ordinal set lookups below compare keys built the same way.
        var order = VariantNaming.AttributeOrder(variants);
        var existing = variants.CoordinatesUnder(request.ParentUid)
            .Select(each => VariantKey.Render(each.Value, order))
            .ToHashSet(StringComparer.Ordinal);
        var excluded = request.Excluded
            .Select(each => VariantKey.Render(each, order))
            .ToHashSet(StringComparer.Ordinal);
        // Whether the parent's stock is split among the variants is decided
        // before anything is built or written.
        ParentStockPosition? distribution = null;
        var stockNeedsOverride = false;
        // Distribution is considered only when no variant exists yet under the parent and the
        // movement history reports it has moved; with no movement history supplied it is never
        // considered.
        if (movements is not null && existing.Count == 0 && movements.HasMoved(request.ParentUid))
        {
            var positions = parentStock?.PositionsOf(request.ParentUid) ?? [];
            // The parent must hold exactly one position, with stock on hand, in
            // the product's own unit.
            if (writeAllWithStock is not null
                && !parent.TracksConsignments
                && !parent.SerialTracked
                && positions.Count == 1
                && positions[0].OnHand.ScaledUnits > 0L
                && string.Equals(positions[0].OnHand.Unit.Code, parent.UnitCode, StringComparison.Ordinal)
                && request.StockByKey is not null && request.StockByKey.Count > 0)
            {
                var position = positions[0];
                // With only zero shares, distribution stays null and stockNeedsOverride stays
                // false, so variants are created without stock; one positive share plus
                // InventoryAdjust selects the position.
                if (request.StockByKey.Values.Any(share => share > decimal.Zero))
                {
                    if (actor.Permissions.Has(Permissions.InventoryAdjust))
                    {
                        distribution = position;
                    }
                    else
                    {
                        // The actor cannot authorise the distribution, so the
                        // parent keeps its stock and the outcome says so.
                        stockNeedsOverride = true;
                    }
                }
            }
        }

        // This one set is passed to every FreeSku call in the loop and compares
        // case-insensitively.
        var distributed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var toCreate = new List<(string Key, IReadOnlyList<VariantCoordinate> Coordinates, string Sku)>();
        var skipped = 0;
        foreach (var coordinates in candidates)
        {
            var key = VariantKey.Render(coordinates, order);
            // Excluded combinations vanish without being counted, while existing ones add to
            // skipped, so skipped reports only coordinate sets already present.
            if (excluded.Contains(key))
            {
                continue;
            }

            if (existing.Contains(key))
            {
                skipped++;
                continue;
            }

            var sku = VariantSkuPattern.Render(
                request.SkuPattern, parent.Sku, VariantNaming.CodesOf(variants, coordinates, order));
            // An empty rendered SKU stays empty and is never passed to FreeSku.
            if (sku.Length > 0)
            {
                sku = VariantNaming.FreeSku(products, sku, distributed);
            }

            toCreate.Add((key, coordinates, sku));
        }

        // A negative share, or shares past what the parent holds, refuse the
        // whole generation rather than distribute part of the stock.
        var shares = new Dictionary<string, Quantity>(StringComparer.Ordinal);
        // Only lines still to be created are read, so shares entered for excluded or existing keys
        // are ignored; a key with no share gets zero. With 10 on hand, shares A 4 and B 5 total 9
        // and pass, while A 6 and B 5 total 11 and refuse.
        if (distribution is { } position0)
        {
            var onHand = position0.OnHand;
            var given = Quantity.Zero(onHand.Unit);
            foreach (var line in toCreate)
            {
                var whole = request.StockByKey.TryGetValue(line.Key, out var units) ? units : 0m;
                Quantity give;
                try
                {
                    give = whole < 0m
                        ? Quantity.Zero(onHand.Unit)
                        : Quantity.FromDecimal(whole, onHand.Unit);
                }
                catch (ArgumentOutOfRangeException)
                {
                    return new VariantOutcome(
                        CatalogEditVerdict.VariantStockNotDistributed, 0, skipped, [], 0, false);
                }

                if (whole < 0m)
                {
                    return new VariantOutcome(
                        CatalogEditVerdict.VariantStockNotDistributed, 0, skipped, [], 0, false);
                }

                shares[line.Key] = give;
                given += give;
            }

            // The parent cannot part with more than it holds.
            if (given > onHand)
            {
                return new VariantOutcome(
                    CatalogEditVerdict.VariantStockNotDistributed, 0, skipped, [], 0, false);
            }
        }

        // Pack levels are copied only for a stocked, non-serial-tracked parent with a pack-level
        // store; otherwise each variant gets an empty list.
        var packLevelSource = packLevels is not null && parent.Type == ProductType.Stocked && !parent.SerialTracked
            ? packLevels.ForProduct(parent.Uid, false)
            : [];

        // Rows are collected for a batch writer when one is supplied or stock
        // is distributed; otherwise each is written as it is built.
        var built = writeAll is null && distribution is null
            ? null
            : new List<GeneratedVariant>(toCreate.Count);
        // Issuing needs both the request flag and a barcode store.
        var issueBarcodes = request.IssueBarcodes && barcodes is not null;
        var assigned = request.BarcodesByKey ?? new Dictionary<string, string>();
        // Holds the entered codes accepted so far in this run, so a second row entering the same
        // code fails Add; it is also passed to the issuer.
        var assignedNow = new HashSet<string>(StringComparer.Ordinal);
        var barcodesIssued = 0;
        var created = 0;
        foreach (var line in toCreate)
        {
            var uid = ids.NewId();
            // Every parent field not named here carries over to the variant; the product code is
            // cleared and a null warranty list becomes empty.
            var generated = parent with
            {
                Uid = uid,
                ParentUid = request.ParentUid,
                VariantKey = line.Key,
                Sku = line.Sku,
                Name = VariantNaming.NameOf(variants, parent.Name, line.Coordinates, order),
                WarrantyCovers = parent.WarrantyCovers ?? [],
                ProductCode = string.Empty,
            };
            // Each copied level gets a fresh id and points at the new variant rather than at the
            // parent.
            var copiedLevels = packLevels is not null && packLevelSource.Count > 0
                ? packLevelSource.Select(level => level with { Uid = ids.NewId(), ProductUid = uid }).ToList()
                : new List<PackLevel>();

            BarcodeAssignment? barcode = null;
            // An entered code is considered only when a barcode store exists and the code is
            // non-empty.
            if (barcodes is not null && assigned.TryGetValue(line.Key, out var entered) && entered.Length > 0)
            {
                // An entered code that is held, or dealt twice inside this one
                // generation, falls through to the rule below exactly as a blank
                // one, so generation never refuses the whole build over one clash.
                if (GtinFormMatch.FindHolder(barcodes, entered, null) is null && assignedNow.Add(entered))
                {
                    barcode = new BarcodeAssignment(
                        entered, uid, BarcodeGenerator.Classify(entered), 1, null);
                    barcodesIssued++;
                }
            }

            if (issueBarcodes && barcode is null)
            {
                // Issued codes are recorded as Code128, while entered codes take the symbology
                // Classify reports.
                var issued = barcodeIssuer?.Next(request.BarcodePrefix, assignedNow);
                if (issued is not null)
                {
                    barcode = new BarcodeAssignment(
                        issued, uid, BarcodeSymbology.Code128, 1, null);
                    barcodesIssued++;
                }
            }

            // In batch mode nothing is written inside the loop; rows wait for the single call
            // after it.
            if (built is not null)
            {
                built.Add(new GeneratedVariant(generated, line.Coordinates, copiedLevels, barcode));
                continue;
            }

            // In row-by-row mode the variants written before a limit failure stay, and the outcome
            // reports how many were created.
            try
            {
                // Only this add can raise the product limit, so a failing row has written nothing
                // of its own.
                products.Add(generated);
            }
            catch (ProductLimitReachedException)
            {
                // A partial audit entry is written only when at least one variant was created
                // before the limit.
                if (created > 0)
                {
                    await AuditAsync(
                        actor,
                        AuditAction.ProductCreated,
                        AuditEntityType.Product,
                        request.ParentUid,
                        AuditValue.Absent,
                        AuditValue.FromText(string.Create(
                            System.Globalization.CultureInfo.InvariantCulture,
                            $"variants generated: {created}; pack levels copied to each: {packLevelSource.Count}")),
                        cancellationToken).ConfigureAwait(false);
                }

                // The failing row's barcode was already counted, so it is taken back out: three
                // rows created with barcodes and a fourth failing with one gives barcodesIssued 4
                // and reports 3.
                return new VariantOutcome(
                    CatalogEditVerdict.ProductLimitReached,
                    created,
                    skipped,
                    [],
                    barcode is null ? barcodesIssued : barcodesIssued - 1,
                    false);
            }

            // Coordinates, pack levels and barcode are written only after the product add
            // succeeded, and the product is saved again once its barcode exists.
            writeCoordinates(uid, line.Coordinates);
            if (copiedLevels.Count > 0)
            {
                packLevels!.Save(copiedLevels);
            }

            if (barcode is not null)
            {
                barcodes!.Add(barcode);
                products.Update(generated);
            }

            created++;
        }

        // When every candidate was excluded or skipped the batch is empty and no batch writer is
        // called, but the run still audits and returns Applied with zero created.
        if (built is { Count: > 0 } rows)
        {
            if (distribution is { } position)
            {
                // One call writes every variant together with its share of
                // the parent's stock.
                var split = new VariantStockSplit(
                    request.ParentUid,
                    position.LocationUid,
                    actor.UserUid,
                    OwnRegisterUid == Guid.Empty ? null : OwnRegisterUid,
                    [.. rows.Where(each => shares[each.Product.VariantKey].ScaledUnits > 0L)
                        .Select(each => new VariantStockShare(each.Product.Uid, shares[each.Product.VariantKey]))]);
                // Either failure returns with zero created and skips both audit entries.
                try
                {
                    writeAllWithStock!(split, rows);
                }
                catch (ProductLimitReachedException)
                {
                    return new VariantOutcome(
                        CatalogEditVerdict.ProductLimitReached, 0, skipped, [], 0, false);
                }
                catch (VariantStockSplitRefusedException)
                {
                    return new VariantOutcome(
                        CatalogEditVerdict.VariantStockNotDistributed, 0, skipped, [], 0, false);
                }

                // The stock entry records the on-hand quantity before the split and the count and
                // total given, ahead of the product-created entry.
                await AuditAsync(
                    actor,
                    AuditAction.StockAdjusted,
                    AuditEntityType.Product,
                    request.ParentUid,
                    AuditValue.FromText(string.Create(
                        System.Globalization.CultureInfo.InvariantCulture,
                        $"on hand {position.OnHand.ToDecimal()}")),
                    AuditValue.FromText(string.Create(
                        System.Globalization.CultureInfo.InvariantCulture,
                        $"given to {split.Shares.Count} variants: {split.Shares.Sum(each => each.Quantity.ToDecimal())}")),
                    cancellationToken,
                    reason: MovementReason.VariantChange.ToString()).ConfigureAwait(false);
            }
            else
            {
                try
                {
                    // A limit failure from the batch writer reports zero created, since the rows
                    // travel in one call.
                    writeAll!(rows);
                }
                catch (ProductLimitReachedException)
                {
                    return new VariantOutcome(
                        CatalogEditVerdict.ProductLimitReached, 0, skipped, [], 0, false);
                }
            }
        }

        // The count is toCreate.Count, the same figure the outcome reports as created.
        await AuditAsync(
            actor,
            AuditAction.ProductCreated,
            AuditEntityType.Product,
            request.ParentUid,
            AuditValue.Absent,
            AuditValue.FromText(string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"variants generated: {toCreate.Count}; pack levels copied to each: {packLevelSource.Count}")),
            cancellationToken).ConfigureAwait(false);

        // stockNeedsOverride is true only when shares were entered but the actor lacked
        // InventoryAdjust, so variants exist while the parent kept its stock.
        return new VariantOutcome(
            CatalogEditVerdict.Applied, toCreate.Count, skipped, [], barcodesIssued, stockNeedsOverride);
    }

    /// <summary>
    /// Starts from one empty combination and, per attribute, appends each of its values to every
    /// combination so far: two colours by three sizes gives six, with the last attribute varying
    /// fastest.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<VariantCoordinate>> CrossProduct(
        IReadOnlyList<AttributeChoice> chosen)
    {
        if (chosen.Count == 0 || chosen.Any(each => each.ValueUids.Count == 0))
        {
            return [];
        }

        var combos = new List<List<VariantCoordinate>> { new() };
        foreach (var choice in chosen)
        {
            var extended = new List<List<VariantCoordinate>>(combos.Count * choice.ValueUids.Count);
            foreach (var combo in combos)
            {
                foreach (var value in choice.ValueUids)
                {
                    extended.Add([.. combo, new VariantCoordinate(choice.AttributeUid, value)]);
                }
            }

            combos = extended;
        }

        // ToList builds a new outer list, while each inner list is the same instance typed as
        // read-only.
        return combos.Select(each => (IReadOnlyList<VariantCoordinate>)each).ToList();
    }
}
