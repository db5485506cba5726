/*
 * Applies one batch of supplier-link and agreed-cost changes to a single stocked product.
 * ExecuteAsync loads the product's current links and their agreed costs, copies the links into a
 * working map and runs the changes in order. Each handler edits that shared map, marks the
 * suppliers it changed and queues cost writes, so later changes see the effect of earlier ones.
 * The first refusal ends the batch before anything is stored. Otherwise changed rows are checked
 * for code clashes, links and costs go to the store in one Apply call, and one audit entry is
 * written per supplier whose link or cost really changed.
 */
using System.Globalization;
using TalroVia.Application.Catalog;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Procurement;


namespace TalroVia.Application.Procurement;

/// <summary>
/// The product editor's supplier intents, applied on Save. Costs without an effective day
/// are dated today.
/// </summary>
[EditionFeature(Feature.MultiSupplierPricing)]
public sealed class ApplyProductSupplierChangesOperation : GuardedOperation<ApplyProductSupplierChanges, ProductSupplierOutcome>
{
    /// <summary>
    /// Checked after trimming, so surrounding spaces do not count; a trimmed code of 65 characters
    /// is refused with CodeInvalid.
    /// </summary>
    private const int MaxCodeLength = 64;

    private readonly IProductStore products;
    private readonly IUnitStore units;
    private readonly IPackLevelStore packs;
    private readonly ISupplierStore suppliers;
    /// <summary>
    /// Serves the current links and costs, answers code-holder checks, and receives the single
    /// combined write at the end of the batch.
    /// </summary>
    private readonly IProductSupplierStore links;
    private readonly IIdGenerator ids;

    internal ApplyProductSupplierChangesOperation(
        IProductStore products,
        IUnitStore units,
        IPackLevelStore packs,
        ISupplierStore suppliers,
        IProductSupplierStore links,
        IIdGenerator ids,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(units);
        ArgumentNullException.ThrowIfNull(packs);
        ArgumentNullException.ThrowIfNull(suppliers);
        ArgumentNullException.ThrowIfNull(links);
        ArgumentNullException.ThrowIfNull(ids);
        this.products = products;
        this.units = units;
        this.packs = packs;
        this.suppliers = suppliers;
        this.links = links;
        this.ids = ids;
    }

    protected override PermissionKey RequiredPermission => Permissions.ProductSupplierManage;
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    protected override async Task<ProductSupplierOutcome> ExecuteAsync(
        UserActor actor, ApplyProductSupplierChanges request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        Guid productUid = request.ProductUid;
        Product? product = products.Find(productUid);
        if (product is null)
        {
            return new ProductSupplierOutcome(ProductSupplierVerdict.UnknownProduct, productUid, 0, null, null);
        }
        // Only a stocked product without variants may carry supplier links; like the other early
        // refusals, this reports a count of 0 and no holder.
        if (product.Type != ProductType.Stocked || products.HasVariants(productUid))
        {
            return new ProductSupplierOutcome(ProductSupplierVerdict.ProductCannotHaveSuppliers, productUid, 0, null, null);
        }

        // A null change list is treated as empty and answered with NothingToDo.
        IReadOnlyList<ProductSupplierChange> changes = request.Changes ?? [];
        if (changes.Count == 0)
        {
            return new ProductSupplierOutcome(ProductSupplierVerdict.NothingToDo, productUid, 0, null, null);
        }

        // Seeing and writing are one decision, made here: the cost-less list carries no cost.
        bool seesCost = actor.Permissions.Has(Permissions.ProductViewCost);
        // Only non-archived links are loaded, so relinking a supplier archived in an earlier save
        // creates a new link row with a fresh id.
        Dictionary<Guid, ProductSupplier> before = links.ForProduct(productUid, includeArchived: false)
            .ToDictionary(row => row.SupplierUid);
        // Rows in this copy are only ever replaced with with-expressions, never edited in place,
        // so before keeps the stored rows for the later comparison.
        Dictionary<Guid, ProductSupplier> after = new(before);
        // This map is keyed by link Uid, whereas agreedAfter is keyed by supplier Uid; lookups
        // must use the matching key.
        IReadOnlyDictionary<Guid, AgreedCost?> agreedBefore = links.CurrentAgreed(before.Values.Select(row => row.Uid));
        Dictionary<Guid, AgreedCost?> agreedAfter = [];
        // Queued in change order; two cost changes for one supplier in the same batch give two
        // writes.
        List<AgreedCostWrite> costWrites = [];
        // Suppliers any handler modified. This can include rows that end up unchanged, so it is
        // filtered through IsChanged before auditing.
        HashSet<Guid> touched = [];

        foreach (ProductSupplierChange change in changes)
        {
            ProductSupplierVerdict? verdict;
            switch (change)
            {
                case LinkSupplier link:
                    verdict = ApplyLink(link, productUid, after, touched);
                    break;
                case UnlinkSupplier unlink:
                    verdict = ApplyUnlink(unlink, after, touched);
                    break;
                case SetPreferredSupplier prefer:
                    verdict = ApplyPreferred(prefer.SupplierUid, productUid, after, touched);
                    break;
                case ClearPreferredSupplier:
                    verdict = ApplyClearPreferred(after, touched);
                    break;
                case SetSupplierCode code:
                    verdict = ApplyCode(code, after, touched);
                    break;
                case SetAgreedCost cost:
                    verdict = ApplyCost(cost, product, request.Today, seesCost, after,
                        agreedBefore, agreedAfter, costWrites, touched);
                    break;
                case EndAgreedCost end:
                    verdict = ApplyEnd(end, request.Today, seesCost, after,
                        agreedBefore, agreedAfter, costWrites, touched);
                    break;
                // An unrecognised change type yields a non-null verdict, so it ends the batch
                // below with NothingToDo and nothing is written.
                default:
                    verdict = ProductSupplierVerdict.NothingToDo;
                    break;
            }

            // Any non-null verdict stops the batch. Edits already made to the working map are
            // dropped because nothing has been persisted yet.
            if (verdict is { } refused)
            {
                return new ProductSupplierOutcome(refused, productUid, 0, null, change.Supplier);
            }
        }

        // A supplier unlinked and then relinked in the same batch ends up equal to its stored row,
        // so it drops out here.
        List<ProductSupplier> linkChanges = after.Values
            .Where(row => !before.TryGetValue(row.SupplierUid, out ProductSupplier? prior) || prior != row)
            .ToList();
        HashSet<Guid> costLinks = [];
        // Link Uids that received a cost write. IsChanged uses them so that a cost-only change is
        // still audited.
        foreach (Guid write in costWrites.Select(write => write.LinkUid)) 
        { 
            costLinks.Add(write); 
        }

        // For example, setting a code to the value it already has leaves both lists empty.
        if (linkChanges.Count == 0 && costWrites.Count == 0)
        {
            // Every change was already true: valid, and nothing written or said.
            return new ProductSupplierOutcome(ProductSupplierVerdict.NothingToDo, productUid, 0, null, null);
        }

        // A code another product already holds with the same supplier is refused.
        foreach (ProductSupplier row in linkChanges)
        {
            // Only rows that stay linked and have a non-empty code are checked; the first clash
            // reports the holding product and the supplier.
            if (row is { IsArchived: false, SupplierCode.Length: > 0 } &&
                links.CodeHeldByAnother(row.SupplierUid, row.SupplierCode, productUid) is { } holder)
            {
                return new ProductSupplierOutcome(ProductSupplierVerdict.CodeTaken, productUid, 0, holder, row.SupplierUid);
            }
        }

        // Links and cost writes go to the store together; a false result is reported as
        // BranchNotAuthorized.
        if (!links.Apply(new ProductSupplierWrite(productUid, actor.UserUid, linkChanges, costWrites)))
        {
            return new ProductSupplierOutcome(ProductSupplierVerdict.BranchNotAuthorized, productUid, 0, null, null);
        }

        // Setting a supplier preferred and then clearing it returns the row to its stored value,
        // so that supplier gets no audit entry.
        Guid[] touchedLinks = touched.Where(supplier => IsChanged(supplier, before, after, costLinks)).ToArray();
        foreach (Guid supplier in touchedLinks)
        {
            before.TryGetValue(supplier, out ProductSupplier? priorLink);
            after.TryGetValue(supplier, out ProductSupplier? resultLink);
            agreedBefore.TryGetValue(priorLink?.Uid ?? Guid.Empty, out AgreedCost? priorCost);
            // With no cost written in this batch the prior cost is repeated. An ended cost is
            // stored as null, so TryGetValue succeeds and the entry shows none.
            AgreedCost? resultCost = resultLink is not null && agreedAfter.TryGetValue(supplier, out AgreedCost? written)
                ? written : priorCost;
            await AuditAsync(actor, AuditAction.ProductSupplierChanged, AuditEntityType.Product, productUid,
                priorLink is null ? AuditValue.Absent
                    : AuditValue.FromText(Render(supplier, priorLink, priorCost, seesCost)),
                AuditValue.FromText(Render(supplier, resultLink ?? priorLink!, resultCost, seesCost)),
                cancellationToken).ConfigureAwait(false);
        }

        // The count is the number of suppliers audited above.
        return new ProductSupplierOutcome(ProductSupplierVerdict.Applied, productUid, touchedLinks.Length, null, null);
    }

    /// <summary>
    /// Order: the supplier must exist, then the code must be clean. An active link only takes a
    /// non-empty, different code; an empty code leaves the stored one. Otherwise the supplier must
    /// be Active, and a row archived earlier in this batch is revived with its Uid. With no row at
    /// all, a new link is made that is not preferred.
    /// </summary>
    private ProductSupplierVerdict? ApplyLink(LinkSupplier link, Guid productUid,
        Dictionary<Guid, ProductSupplier> after, HashSet<Guid> touched)
    {
        Supplier? supplier = suppliers.Find(link.SupplierUid);
        if (supplier is null)
        {
            return ProductSupplierVerdict.UnknownSupplier;
        }
        ProductSupplierVerdict? codeFault = CleanCode(link.Code, out string code);
        if (codeFault is { } fault)
        {
            return fault;
        }
        after.TryGetValue(link.SupplierUid, out ProductSupplier? existing);
        if (existing is { IsArchived: false })
        {
            if (code.Length > 0 && existing.SupplierCode != code)
            {
                after[link.SupplierUid] = existing with { SupplierCode = code };
                touched.Add(link.SupplierUid);
            }
        }
        else
        {
            if (supplier.Status != SupplierStatus.Active)
            {
                return ProductSupplierVerdict.SupplierArchived;
            }
            after[link.SupplierUid] = existing is not null
                ? existing with { IsArchived = false, SupplierCode = code.Length > 0 ? code : existing.SupplierCode }
                : new ProductSupplier(ids.NewId(), productUid, link.SupplierUid, code, IsPreferred: false, IsArchived: false);
            touched.Add(link.SupplierUid);
        }
        // Preferring runs after the link exists, so its refusals also refuse the link change.
        return link.MakePreferred ? ApplyPreferred(link.SupplierUid, productUid, after, touched) : null;
    }

    private static ProductSupplierVerdict? ApplyUnlink(
        UnlinkSupplier unlink, Dictionary<Guid, ProductSupplier> after, HashSet<Guid> touched)
    {
        if (!after.TryGetValue(unlink.SupplierUid, out ProductSupplier? existing) || existing.IsArchived)
        {
            return ProductSupplierVerdict.NotLinked;
        }
        // Clearing the preferred flag keeps an archived link from staying preferred; agreed costs
        // are not touched here.
        after[unlink.SupplierUid] = existing with { IsArchived = true, IsPreferred = false };
        touched.Add(unlink.SupplierUid);
        return null;
    }

    private ProductSupplierVerdict? ApplyPreferred(Guid supplierUid, Guid productUid,
        Dictionary<Guid, ProductSupplier> after, HashSet<Guid> touched)
    {
        // Preferring a supplier that is not linked links them first.
        if (!after.TryGetValue(supplierUid, out ProductSupplier? existing) || existing.IsArchived)
        {
            // Links with no code and MakePreferred false; the false flag keeps ApplyLink from
            // calling back into this method.
            ProductSupplierVerdict? linked = ApplyLink(new LinkSupplier(supplierUid, "", false), productUid, after, touched);

            if (linked.HasValue) 
            {
                return linked;
            }

            // Read again because ApplyLink replaced the entry in the map.
            existing = after[supplierUid];
        }
        // Checked even for an existing link, so preferring a linked supplier that is no longer
        // Active is refused.
        Supplier? supplier = suppliers.Find(supplierUid);
        if (supplier is null || supplier.Status != SupplierStatus.Active)
        {
            return ProductSupplierVerdict.SupplierArchived;
        }
        // Any other preferred supplier is cleared before the target is preferred.
        foreach (ProductSupplier row in after.Values.Where(row => row.IsPreferred && row.SupplierUid != supplierUid).ToList())
        {
            after[row.SupplierUid] = row with { IsPreferred = false };
            touched.Add(row.SupplierUid);
        }
        if (!existing.IsPreferred)
        {
            after[supplierUid] = existing with { IsPreferred = true };
            touched.Add(supplierUid);
        }
        return null;
    }

    private static ProductSupplierVerdict? ApplyClearPreferred(
        Dictionary<Guid, ProductSupplier> after, HashSet<Guid> touched)
    {
        // The ToList snapshot is needed for the same reason; with no preferred supplier this
        // changes nothing and still succeeds.
        foreach (ProductSupplier preferred in after.Values.Where(row => row.IsPreferred).ToList())
        {
            after[preferred.SupplierUid] = preferred with { IsPreferred = false };
            touched.Add(preferred.SupplierUid);
        }
        return null;
    }

    private static ProductSupplierVerdict? ApplyCode(
        SetSupplierCode set, Dictionary<Guid, ProductSupplier> after, HashSet<Guid> touched)
    {
        // Unlike LinkSupplier, an empty code after trimming here clears the stored code.
        if (!after.TryGetValue(set.SupplierUid, out ProductSupplier? existing) || existing.IsArchived)
        {
            return ProductSupplierVerdict.NotLinked;
        }
        ProductSupplierVerdict? fault = CleanCode(set.Code, out string code);
        if (fault is { } why)
        {
            return why;
        }
        if (existing.SupplierCode != code)
        {
            after[set.SupplierUid] = existing with { SupplierCode = code };
            touched.Add(set.SupplierUid);
        }
        return null;
    }

    private ProductSupplierVerdict? ApplyCost(SetAgreedCost cost, Product product, DateOnly today, bool seesCost,
        Dictionary<Guid, ProductSupplier> after, IReadOnlyDictionary<Guid, AgreedCost?> agreedBefore,
        Dictionary<Guid, AgreedCost?> agreedAfter, List<AgreedCostWrite> costWrites, HashSet<Guid> touched)
    {
        // Refused before any other check, so a user without cost visibility learns nothing about
        // link state through cost changes.
        if (!seesCost)
        {
            return ProductSupplierVerdict.CostNotPermitted;
        }
        if (!after.TryGetValue(cost.SupplierUid, out ProductSupplier? existing) || existing.IsArchived)
        {
            return ProductSupplierVerdict.NotLinked;
        }
        // A missing day means today. Past days are accepted, but a day after today is refused.
        DateOnly day = cost.EffectiveDay ?? today;
        if (day > today)
        {
            return ProductSupplierVerdict.DateInFuture;
        }
        // The amount must be positive and the factor at least 1; for example, a factor of 0 is
        // refused before any unit lookup.
        if (cost.Amount.ScaledUnits <= 0 || cost.RootFactor < 1)
        {
            return ProductSupplierVerdict.CostInvalid;
        }
        if (!QuotedUnitIsValid(product, cost.PackUid, cost.RootFactor))
        {
            return ProductSupplierVerdict.QuotedUnitInvalid;
        }
        AgreedCost written;
        try
        {
            written = AgreedCost.FromQuote(cost.Amount, cost.RootFactor, cost.PackUid, day);
        }
        catch (OverflowException)
        {
            // An overflow while building the cost from the quote is reported as an invalid cost,
            // not thrown.
            return ProductSupplierVerdict.CostInvalid;
        }
        // A quote whose per-base-unit amount comes out at zero or below is refused as well.
        if (written.PerBaseUnit.ScaledUnits <= 0)
        {
            return ProductSupplierVerdict.CostInvalid;
        }
        // The write is skipped only when the stored cost already equals this one and no earlier
        // change in the batch set a cost for this supplier. After such a change, a later change
        // back to the stored value is still written.
        if (agreedBefore.TryGetValue(existing.Uid, out AgreedCost? holding) && holding == written &&
            !agreedAfter.ContainsKey(cost.SupplierUid))
        {
            return null; // Already exactly this: nothing to write, no false event.
        }

        // The write carries the link Uid, while agreedAfter records the result under the supplier
        // Uid.
        costWrites.Add(new AgreedCostWrite(ids.NewId(), existing.Uid, written, day));
        agreedAfter[cost.SupplierUid] = written;
        touched.Add(cost.SupplierUid);
        return null;
    }

    private ProductSupplierVerdict? ApplyEnd(EndAgreedCost end, DateOnly today, bool seesCost,
        Dictionary<Guid, ProductSupplier> after, IReadOnlyDictionary<Guid, AgreedCost?> agreedBefore,
        Dictionary<Guid, AgreedCost?> agreedAfter, List<AgreedCostWrite> costWrites, HashSet<Guid> touched)
    {
        if (!seesCost)
        {
            return ProductSupplierVerdict.CostNotPermitted;
        }
        if (!after.TryGetValue(end.SupplierUid, out ProductSupplier? existing) || existing.IsArchived)
        {
            return ProductSupplierVerdict.NotLinked;
        }
        DateOnly day = end.EffectiveDay ?? today;
        if (day > today)
        {
            return ProductSupplierVerdict.DateInFuture;
        }
        // Uses the latest known state: a cost set or ended earlier in this batch takes priority
        // over the stored one. Ending when no cost is current succeeds without a write.
        bool narrowing = agreedAfter.TryGetValue(end.SupplierUid, out AgreedCost? current)
            ? current is not null
            : agreedBefore.TryGetValue(existing.Uid, out AgreedCost? loaded) && loaded is not null;
        if (!narrowing)
        {
            return null;
        }
        costWrites.Add(new AgreedCostWrite(ids.NewId(), existing.Uid, null, day));
        agreedAfter[end.SupplierUid] = null;
        touched.Add(end.SupplierUid);
        return null;
    }

    /// <summary>
    /// The quoted pack must belong to this product, be active, and yield exactly
    /// <paramref name="rootFactor"/> base units; without a pack the factor must be
    /// the product's own unit factor.
    /// </summary>
    private bool QuotedUnitIsValid(Product product, Guid? packUid, long rootFactor)
    {
        // A base-unit quote needs no lookups.
        if (rootFactor == 1 && packUid is null)
        {   
            return true; // the base unit itself
        }
        UnitDefinition? rootish = units.Find(product.UnitCode);
        if (rootish is null)
        {
            return false;
        }
        Unit root;
        try
        {
            // ToUnit resolves through units.Find. These two exception types make the quote
            // invalid; any other exception propagates.
            root = rootish.ToUnit(units.Find);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            return false;
        }
        if (packUid is null)
        {
            // For example, a product unit with FactorToBase 12 requires a quoted factor of 12 when
            // no pack is given.
            return rootFactor == root.FactorToBase; // the product's own unit
        }
        PackLevel? pack = packs.Find(packUid.Value);
        // The pack must exist, not be archived and belong to this product, and its factor
        // converted through the root unit must equal the quoted factor.
        return pack is { IsArchived: false } && pack.ProductUid == product.Uid &&
            PackLevel.TryGetRootFactor(pack.Factor, root, out long reads) && reads == rootFactor;
    }

    private static ProductSupplierVerdict? CleanCode(string? raw, out string code)
    {
        // Null becomes empty and "  AB-12 " becomes "AB-12"; the trimmed value is returned even
        // when the code is refused.
        code = (raw ?? string.Empty).Trim();
        return code.Length > MaxCodeLength || code.Any(char.IsControl) ? ProductSupplierVerdict.CodeInvalid : null;
    }

    private static bool IsChanged(
        Guid supplierUid,
        Dictionary<Guid, ProductSupplier> before,
        Dictionary<Guid, ProductSupplier> after,
        HashSet<Guid> costLinks)
    {
        // True when the supplier's row is new or differs from the stored one, or its link Uid
        // received a cost write. row is null only when the supplier is absent from after, and then
        // both parts are false.
        return (after.TryGetValue(supplierUid, out ProductSupplier? row) && (!before.TryGetValue(supplierUid, out ProductSupplier? prior) || prior != row)) ||
               (row is not null && costLinks.Contains(row.Uid));
    }

    /// <summary>
    /// Renders a supplier link as audit text; the agreed cost is included only when the
    /// actor may see costs.
    /// </summary>
    private static string Render(Guid supplierUid, ProductSupplier link, AgreedCost? agreed, bool includeCost)
    {
        // Invariant culture keeps the output independent of the server culture; the N format
        // writes the supplier Uid as 32 hex digits without hyphens.
        var text = string.Create(CultureInfo.InvariantCulture,
            $"supplier={supplierUid:N};linked={(link.IsArchived ? 0 : 1)};preferred={(link.IsPreferred ? 1 : 0)};code={link.SupplierCode}");
        if (!includeCost)
        {
            return text;
        }
        // none marks a missing agreed cost and a missing quote; the effective day is written as
        // its DayNumber.
        return agreed is null
            ? text + ";agreed_e4=none"
            : text + string.Create(CultureInfo.InvariantCulture,
                $";agreed_e4={agreed.PerBaseUnit.ScaledUnits};quoted_e4={(agreed.Quoted?.Amount.ScaledUnits.ToString(CultureInfo.InvariantCulture) ?? "none")};quoted_factor={(agreed.Quoted?.RootFactor.ToString(CultureInfo.InvariantCulture) ?? "none")};from={agreed.EffectiveDay.DayNumber}");
    }
}
