/*
 * Turns a list of reorder lines into saved purchase order drafts, one per preferred supplier,
 * through the guarded base class's permission and lock settings. ExecuteAsync first checks each
 * distinct product and its quantity, then groups the remaining lines by the supplier that
 * IProductSupplierStore returns. It then saves one draft per group through
 * SavePurchaseOrderDraftOperation, pricing lines from supplier line facts. Lines with no supplier
 * go onto one more draft keyed to Guid.Empty when the request asks for a demand list. Each skipped
 * or refused line ends up in the not-placed list with its reason.
 */
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Inventory;

/// <summary>Places purchase orders from reorder lines: one draft order per preferred
/// supplier, saved through <see cref="SavePurchaseOrderDraftOperation"/>. Lines without
/// a preferred supplier go on one demand list when requested; otherwise they are
/// reported as not placed.</summary>
[EditionFeature(Feature.MultiLocation)]
public sealed partial class CreateOrdersFromReorderOperation
    : GuardedOperation<CreateOrdersFromReorder, CreateOrdersFromReorderOutcome>
{
    private readonly IStockedProductQuery products;
    private readonly IProductSupplierStore preferred;
    private readonly IPurchaseOrderReads reads;
    /// <summary>
    /// Each draft is saved through this operation, so every order goes through its own guard as
    /// well as this one's.
    /// </summary>
    private readonly SavePurchaseOrderDraftOperation drafts;
    /// <summary>
    /// Used only when the demand-list draft is not executed, to build the refused result.
    /// </summary>
    private readonly Currency currency;

    /// <summary>
    /// The four collaborators are null-checked here; audit, branch and register values go to the
    /// base guard.
    /// </summary>
    public CreateOrdersFromReorderOperation(
        IStockedProductQuery products,
        IProductSupplierStore preferred,
        IPurchaseOrderReads reads,
        SavePurchaseOrderDraftOperation drafts,
        IAuditWriter audit,
        Currency currency,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(preferred);
        ArgumentNullException.ThrowIfNull(reads);
        ArgumentNullException.ThrowIfNull(drafts);
        this.products = products;
        this.preferred = preferred;
        this.reads = reads;
        this.drafts = drafts;
        this.currency = currency;
    }

    protected override PermissionKey RequiredPermission
        => Permissions.PurchaseOrderCreate;

    protected override OriginationClass Originates
        => OriginationClass.None;

    /// <summary>
    /// Returning true means the base guard refuses this operation while locked instead of running
    /// ExecuteAsync.
    /// </summary>
    protected override bool BlockedWhileLocked
        => true;

    protected override AuditEntityType RefusedEntityType
        => AuditEntityType.PurchaseOrder;

    protected override async Task<CreateOrdersFromReorderOutcome> ExecuteAsync(
        UserActor actor,
        CreateOrdersFromReorder request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        var notPlaced = new List<ReorderNotPlaced>();
        var resolvable = new List<(ReorderOrderLine Line, StockedProduct Product)>();
        // A null line list counts as empty. DistinctBy keeps only the first line for each product,
        // so a later line for the same product is dropped without being reported.
        foreach (var line in (request.Lines ?? Array.Empty<ReorderOrderLine>())
            .DistinctBy(line => line.ProductUid)
            .ToList())
        {
            // A product the query cannot find is reported as UnknownProduct and never reaches the
            // supplier lookup.
            var product = this.products.Find(line.ProductUid);
            if (product is null)
            {
                notPlaced.Add(new ReorderNotPlaced(
                    line.ProductUid, ReorderNotPlacedReason.UnknownProduct));
                continue;
            }

            // An unspecified or non-positive quantity leaves nothing to order.
            if (!line.Quantity.IsSpecified || line.Quantity.ScaledUnits <= 0)
            {
                notPlaced.Add(new ReorderNotPlaced(
                    line.ProductUid, ReorderNotPlacedReason.NothingToOrder));
                continue;
            }

            resolvable.Add((line, product.Value));
        }

        // One batch lookup covers every product that passed the checks. A product missing from the
        // returned map has no preferred supplier.
        var owners = this.preferred.PreferredFor(
            resolvable.Select(item => item.Line.ProductUid).ToList());
        // A SortedDictionary orders the suppliers by Guid, so a repeated run saves the drafts in
        // the same order.
        var byOwner = new SortedDictionary<Guid, List<(ReorderOrderLine Line, StockedProduct Product)>>();
        var unassigned = new List<(ReorderOrderLine Line, StockedProduct Product)>();
        foreach (var (line, product) in resolvable)
        {
            if (!owners.TryGetValue(line.ProductUid, out var supplier))
            {
                // The request flag decides between collecting the line for the demand list and
                // reporting it as NoPreferredSupplier.
                if (request.DemandListForUnassigned)
                {
                    unassigned.Add((line, product));
                }
                else
                {
                    notPlaced.Add(new ReorderNotPlaced(
                        line.ProductUid, ReorderNotPlacedReason.NoPreferredSupplier));
                }

                continue;
            }

            if (!byOwner.TryGetValue(supplier, out var lines))
            {
                lines = new List<(ReorderOrderLine Line, StockedProduct Product)>();
                byOwner[supplier] = lines;
            }

            lines.Add((line, product));
        }

        var orders = new List<PurchaseOrderOutcome>();
        foreach (var (supplier, group) in byOwner)
        {
            // Facts are read per supplier and location for that group's products. ToDictionary
            // throws if the facts hold two entries for one product.
            var facts = this.reads.LineFacts(
                supplier,
                request.LocationUid,
                group.Select(item => item.Line.ProductUid).ToList())
                .ToDictionary(fact => fact.ProductUid);
            var lines = group
                .Select(item =>
                {
                    var baseQuantity = item.Line.Quantity.ToBase();
                    // If there is no fact for the product, or its SuggestedCost is null, the cost
                    // falls back to the product's default cost per base unit.
                    var cost = facts.GetValueOrDefault(item.Line.ProductUid)?.SuggestedCost
                        ?? item.Product.DefaultPurchaseCostPerBaseUnit;
                    return new PurchaseOrderLine(item.Line.ProductUid, baseQuantity, cost);
                })
                .ToList();
            // Drafts are awaited one supplier at a time. A refusal for one supplier does not stop
            // the remaining groups, and drafts already saved stay in orders.
            var outcome = await this.drafts.InvokeAsync(
                actor,
                new PurchaseOrderDraft(
                    KeyFor(request.ClientKey, supplier),
                    null,
                    supplier,
                    request.LocationUid,
                    request.OrderDate,
                    null,
                    string.Empty,
                    lines),
                cancellationToken).ConfigureAwait(false);
            // An order counts as placed only when the guard executed the save and the result
            // reports Applied. Otherwise every line in the group is reported as OrderRefused with
            // the result's verdict.
            if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Applied)
            {
                orders.Add(outcome.Result);
            }
            else
            {
                foreach (var item in group)
                {
                    notPlaced.Add(new ReorderNotPlaced(
                        item.Line.ProductUid,
                        ReorderNotPlacedReason.OrderRefused,
                        outcome.Result.Verdict));
                }
            }
        }

        PurchaseOrderOutcome? demandList = null;
        if (unassigned.Count > 0)
        {
            // The demand list is costed only from product defaults, because there is no supplier
            // to read line facts for.
            var outcome = await this.drafts.InvokeAsync(
                actor,
                new PurchaseOrderDraft(
                    KeyFor(request.ClientKey, Guid.Empty),
                    null,
                    Guid.Empty,
                    request.LocationUid,
                    request.OrderDate,
                    null,
                    string.Empty,
                    unassigned.Select(item => new PurchaseOrderLine(
                        item.Line.ProductUid,
                        item.Line.Quantity.ToBase(),
                        item.Product.DefaultPurchaseCostPerBaseUnit)).ToList()),
                cancellationToken).ConfigureAwait(false);
            // When the guard does not execute the demand-list draft, its lines are reported as
            // refused for the missing numbering configuration, in this operation's currency.
            var result = outcome.Verdict == GuardVerdict.Executed
                ? outcome.Result
                : PurchaseOrderOutcome.Refused(
                    PurchaseOrderVerdict.NoNumberingSeries, this.currency);
            if (result.Applied)
            {
                demandList = result;
            }
            else
            {
                foreach (var item in unassigned)
                {
                    notPlaced.Add(new ReorderNotPlaced(
                        item.Line.ProductUid,
                        ReorderNotPlacedReason.OrderRefused,
                        result.Verdict));
                }
            }
        }

        // The unassigned count is reported only when the demand list was saved. If it was refused,
        // the count is 0 and those lines appear in notPlaced instead.
        return new CreateOrdersFromReorderOutcome(
            orders, notPlaced, demandList, demandList is null ? 0 : unassigned.Count);
    }

    // One key per draft: the client key and the supplier (Guid.Empty for the demand list) hashed
    // together, so pressing again finds the same drafts and two suppliers never share one.
    private static Guid KeyFor(Guid clientKey, Guid supplierUid)
    {
        // The client key fills bytes 0–15 and the supplier fills bytes 16–31. The first 16 bytes
        // of the SHA-256 digest become the draft key, so the same pair always yields the same key.
        Span<byte> both = stackalloc byte[32];
        clientKey.TryWriteBytes(both[..16]);
        supplierUid.TryWriteBytes(both[16..]);
        return new Guid(System.Security.Cryptography.SHA256.HashData(both)[..16]);
    }
}
