/*
 * Checks and saves a batch of variant-grid edits made under one parent product. ExecuteAsync loads
 * each edited product once and builds its proposed copy through Apply. It then collects refusals:
 * for unknown rows, rows under another parent, a retail below the minimum, a retail above the MRP
 * ceiling (using rates from the resolver set by UseTaxRates), SKU clashes with stored products or
 * within the batch, and levels without permission. Only when no refusal was collected does it
 * write the changed products and audit each one as Describe text. Each submitted replenishment
 * level then goes to setLevels, merged over any stored levels; a level that fails is reported as
 * noted and does not undo the product writes.
 */
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Catalog;

/// <summary>
/// Saves the Product-hub variant grid: every dirty row in one transaction.
/// An edit excludes what its row does not carry, so a save cannot erase
/// fields the grid does not show.
/// </summary>
[EditionFeature(Feature.CatalogManagement)]
public sealed class SaveVariantGridOperation
    : GuardedOperation<SaveVariantGridRequest, VariantGridOutcome>
{
    private readonly IProductStore products;
    private readonly IReplenishmentStore levels;
    private readonly SetReplenishmentLevelsOperation setLevels;
    /// <summary>
    /// Stays null until UseTaxRates is called; while it is null, RatesFor and the MRP check both
    /// use an empty rate list.
    /// </summary>
    private System.Func<Guid?, Guid?, IReadOnlyList<Core.Monetary.TaxRate>>? taxRatesOf;

    public SaveVariantGridOperation(
        IProductStore products,
        IReplenishmentStore levels,
        SetReplenishmentLevelsOperation setLevels,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        // These three are used without null tests in ExecuteAsync, so they are rejected here; the
        // audit writer and branch values go to the base class.
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(levels);
        ArgumentNullException.ThrowIfNull(setLevels);
        this.products = products;
        this.levels = levels;
        this.setLevels = setLevels;
    }

    /// <summary>
    /// The seller's tax rates for a category, to measure a hand-typed retail
    /// against its MRP ceiling.
    /// </summary>
    public void UseTaxRates(
        Func<Guid?, Guid?, IReadOnlyList<Core.Monetary.TaxRate>> resolver)
    {
        ArgumentNullException.ThrowIfNull(resolver);
        // Replaces any earlier resolver, so each later save uses the latest one.
        taxRatesOf = resolver;
    }

    /// <summary>The seller's tax rates for this product's category.</summary>
    public IReadOnlyList<Core.Monetary.TaxRate> RatesFor(Guid? taxGroupUid, Guid? categoryUid)
    {
        // Falls back to an empty list when no resolver is set or the resolver returns null.
        return taxRatesOf?.Invoke(taxGroupUid, categoryUid) ?? Array.Empty<Core.Monetary.TaxRate>();
    }

    protected override PermissionKey RequiredPermission
    {
        get { return Permissions.ProductBulkEdit; }
    }

    protected override OriginationClass Originates
    {
        get { return OriginationClass.CoordinatorOnly; }
    }

    protected override bool BlockedWhileLocked
    {
        get { return true; }
    }

    protected override AuditEntityType RefusedEntityType
    {
        get { return AuditEntityType.Product; }
    }

    protected override async Task<VariantGridOutcome> ExecuteAsync(
        UserActor actor, SaveVariantGridRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // A null Edits list is treated as empty, so a known parent with no edits returns Nothing.
        var edits = request.Edits ?? Array.Empty<VariantGridEdit>();
        // The parent test runs before the empty-edits test, so an unknown parent yields one
        // UnknownProduct refusal carrying the parent's id and an empty name, even when there are
        // no edits.
        if (products.Find(request.ParentUid) is null)
        {
            return new VariantGridOutcome(
                0, 0, Array.Empty<Guid>(),
                new[]
                {
                    new VariantGridRefusal(
                        request.ParentUid, string.Empty,
                        VariantGridRefusalReason.UnknownProduct)
                });
        }
        if (edits.Count == 0)
        {
            return VariantGridOutcome.Nothing;
        }
        // One read supplies every row: the property, the under-parent test,
        // the SKU test and the audit's before-image.
        var held = new Dictionary<Guid, Product>();
        // A product id that repeats in edits maps to one dictionary entry, but the loop below
        // still checks each occurrence.
        foreach (var edit in edits)
        {
            var found = products.Find(edit.ProductUid);
            if (found is not null)
            {
                held[edit.ProductUid] = found;
            }
        }
        var refusals = new List<VariantGridRefusal>();
        var changed = new List<(Product Before, Product After)>();
        var submitted = new List<(Guid Product, ReplenishmentLevels Levels)>();
        var noChange = 0;
        var skuCounts = new Dictionary<string, List<Guid>>(StringComparer.OrdinalIgnoreCase);
        // Each row is checked server-side: a direct call cannot push a
        // retail the client check would have refused.
        foreach (var edit in edits)
        {
            // Checks do not stop at the first problem, so the caller receives every refusal in the
            // batch at once.
            if (!held.TryGetValue(edit.ProductUid, out var stored))
            {
                refusals.Add(new VariantGridRefusal(
                    edit.ProductUid, string.Empty, VariantGridRefusalReason.UnknownProduct));
                continue;
            }
            // A product with no parent, or with a different parent, is refused; the grid may edit
            // only children of request.ParentUid.
            if (stored.ParentUid is not { } owner || owner != request.ParentUid)
            {
                refusals.Add(new VariantGridRefusal(
                    edit.ProductUid, stored.Name, VariantGridRefusalReason.NotUnderThisParent));
                continue;
            }
            var before = stored;
            // The band columns are cost-bearing: a caller without the cost
            // permission saves text it never saw, so those fields stay put.
            var edited = actor.Permissions.Has(Permissions.ProductViewCost)
                ? edit
                : edit with { Cost = null, MinPrice = null };
            var proposed = Apply(before, edited);
            // The test uses proposed values, so a row is refused when it lowers retail below a
            // stored minimum or raises the minimum above a stored retail. For example, a retail of
            // 90 against a minimum of 100 is refused. The row keeps going after this, so one row
            // can collect several refusals.
            if (proposed.RetailPrice is { } retail
                && proposed.MinSellingPrice is { } minimum
                && retail < minimum)
            {
                refusals.Add(new VariantGridRefusal(
                    edit.ProductUid, stored.Name,
                    VariantGridRefusalReason.BelowMinimumSellingPrice));
            }
            // The ceiling applies only when this row typed a price and MrpCeiling.Positive yields
            // a printed MRP; the rates come from the resolver, or an empty list when none is set.
            if (edit.Price is not null
                && proposed.RetailPrice is { } entered
                && MrpCeiling.Positive(proposed.Mrp) is { } printed
                && MrpCeiling.ExceedsAtSave(
                    entered,
                    proposed.PriceIsTaxInclusive,
                    taxRatesOf?.Invoke(proposed.TaxGroupUid, proposed.CategoryUid) ?? Array.Empty<Core.Monetary.TaxRate>(),
                    printed,
                    RoundingMode.HalfUp))
            {
                refusals.Add(new VariantGridRefusal(
                    edit.ProductUid, stored.Name, VariantGridRefusalReason.AboveMrp));
            }
            if (proposed.Sku.Length > 0)
            {
                // The lookup reads stored rows, so a SKU still held in storage by another product
                // is refused, even when this batch changes that product's SKU.
                var holder = products.FindBySku(proposed.Sku);
                if (holder is not null && holder.Uid != proposed.Uid)
                {
                    refusals.Add(new VariantGridRefusal(
                        edit.ProductUid, stored.Name,
                        VariantGridRefusalReason.SkuTaken, holder.Name));
                }
                else
                {
                    // skuCounts ignores case, so "AB-1" and "ab-1" count as the same SKU. Every
                    // row with a non-empty SKU that passed the store test is recorded here,
                    // including rows whose SKU did not change.
                    if (!skuCounts.TryGetValue(proposed.Sku, out var rows))
                    {
                        rows = new List<Guid>();
                        skuCounts[proposed.Sku] = rows;
                    }
                    rows.Add(edit.ProductUid);
                }
            }
            // Carrying levels without the replenishment permission refuses the row, even when its
            // product fields are valid.
            if (edit.Levels is not null
                && !actor.Permissions.Has(Permissions.InventoryReplenishmentManage))
            {
                refusals.Add(new VariantGridRefusal(
                    edit.ProductUid, stored.Name,
                    VariantGridRefusalReason.LevelsNotPermitted));
            }
            // Record equality decides no-change, so an edit that repeats the stored values counts
            // toward noChange and is neither written nor audited.
            if (proposed == before && edit.Levels is null)
            {
                noChange++;
                continue;
            }
            // A row that carries only levels adds nothing to changed, so it gets no product write
            // and no audit entry.
            if (proposed != before) changed.Add((before, proposed));
            if (edit.Levels is { } carried)
            {
                submitted.Add((edit.ProductUid, carried));
            }
        }
        foreach (var (sku, rows) in skuCounts)
        {
            // For example, if two rows both set "X1", both are refused, and ConflictingName
            // carries the SKU text rather than a product name.
            if (rows.Count < 2)
            {
                continue;
            }
            foreach (var row in rows)
            {
                refusals.Add(new VariantGridRefusal(
                    row,
                    held.TryGetValue(row, out var p) ? p.Name : string.Empty,
                    VariantGridRefusalReason.SkuTaken,
                    ConflictingName: sku));
            }
        }
        // Stored levels are fetched only for levels whose Minimum is specified, keyed by product
        // and base unit. A level with an unspecified Minimum finds no stored level and is passed
        // on as carried.
        IReadOnlyDictionary<Guid, ReplenishmentLevels> existing = submitted.Count != 0
            ? levels.FindMany(
                [.. submitted.Where(static each => each.Levels.Minimum.IsSpecified)
                    .Select(static each => new ProductBaseUnit(each.Product, each.Levels.Minimum.Unit.BaseUnit))],
                request.LocationUid)
            : new Dictionary<Guid, ReplenishmentLevels>();
        // Rows that had no change are still counted, so the caller can tell them apart from the
        // refused rows.
        if (refusals.Count > 0)
        {
            // All or nothing: a blocked save writes no row.
            return new VariantGridOutcome(0, noChange, Array.Empty<Guid>(), refusals);
        }
        // All changed products are written in one UpdateMany call, before any audit entry or level
        // write.
        products.UpdateMany(changed.Select(static each => each.After).ToList());
        var saved = changed.Select(static each => each.After.Uid).ToList();
        var noted = new List<Guid>();
        // Each audit entry pairs Describe of the stored row with Describe of the written row.
        foreach (var (before, after) in changed)
        {
            await AuditAsync(
                actor,
                AuditAction.ProductEdited,
                AuditEntityType.Product,
                after.Uid,
                AuditValue.FromText(Describe(before)),
                AuditValue.FromText(Describe(after)),
                cancellationToken).ConfigureAwait(false);
        }
        foreach (var (product, carried) in submitted)
        {
            var merged = carried;
            if (existing.TryGetValue(product, out var current))
            {
                // Only the three grid-edited fields replace the stored values; every other field
                // of the stored levels is kept.
                merged = current with
                {
                    Minimum = carried.Minimum,
                    ReorderPoint = carried.ReorderPoint,
                    ReorderQuantity = carried.ReorderQuantity,
                };
            }
            var fit = await setLevels.InvokeAsync(
                actor, merged, cancellationToken).ConfigureAwait(false);
            // A level that is blocked or returns false leaves the product writes in place; the
            // product id goes to noted instead.
            if (fit.Verdict != GuardVerdict.Executed || !fit.Result)
            {
                noted.Add(product);
            }
        }
        return new VariantGridOutcome(
            saved.Count, noChange, saved, Array.Empty<VariantGridRefusal>(), noted);
    }

    /// <summary>The product the edit makes of the stored row.</summary>
    private static Product Apply(Product stored, VariantGridEdit edit)
    {
        // Copying with "with" leaves the stored product unchanged, so it can still serve as the
        // audit's before-image and the no-change test. A null field in the edit keeps the stored
        // value; a grid edit can set a column but never clear it.
        return stored with
        {
            RetailPrice = edit.Price ?? stored.RetailPrice,
            CostPrice = edit.Cost ?? stored.CostPrice,
            MinSellingPrice = edit.MinPrice ?? stored.MinSellingPrice,
            Sku = edit.Sku ?? stored.Sku,
        };
    }

    /// <summary>
    /// What a changed row records: exact scaled amounts and the code, so
    /// the histories can be reconstructed from the audit record alone.
    /// </summary>
    private static string Describe(Product product)
    {
        // For example, retail units 125000, no cost, min units 100000 and SKU AB give
        // "price_e4=125000;cost_e4=none;min_price_e4=100000;sku=AB".
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"price_e4={Scaled(product.RetailPrice)};"
            + $"cost_e4={Scaled(product.CostPrice)};"
            + $"min_price_e4={Scaled(product.MinSellingPrice)};"
            + $"sku={product.Sku}");
    }

    private static string Scaled(Money? amount)
    {
        // A null amount is written as "none", so an absent price can be told apart from a zero
        // one.
        return amount?.ScaledUnits.ToString(System.Globalization.CultureInfo.InvariantCulture)
            ?? "none";
    }
}
