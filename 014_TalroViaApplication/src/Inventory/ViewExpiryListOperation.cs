using System.Collections.Generic;
using System.Linq;

using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// One consignment of stock on hand: a single batch held at one
/// location — or, for a product not tracked per-batch, the one
/// pool-of-stock position a product has at that location. The
/// shape the expiry list and the discounting-and-return-desk
/// worklist are built from: the batch's number, expiry date, and
/// manufacture date (absent for a product that is not tracked per
/// batch, which is never expiry-tracked), the shelf-life windows
/// in effect for the product (from its category, absent when none
/// is assigned), the quantity on hand in the product's base unit,
/// and the location the consignment is held at.
/// </summary>
/// <param name="BatchUid">The batch's own identity; equals <paramref name="ProductUid"/> for a product that is not tracked per batch (its one pool of stock, a synthetic identity in the data store).</param>
/// <param name="BatchNo">The batch number printed on the pack; empty for a product that is not tracked per batch.</param>
/// <param name="ProductUid">The product the consignment is of.</param>
/// <param name="ProductName">The product's name, for display and to search by; never blank.</param>
/// <param name="Sku">The product's SKU.</param>
/// <param name="BaseUnit">The product's base unit of stock; <paramref name="QuantityScaled"/> is in it.</param>
/// <param name="BatchTracked">Whether the product is tracked per batch; it sets the near-expiry threshold and the row's tracking kind.</param>
/// <param name="ExpiresOn">The date the batch's goods expire, when printed on the pack; absent for a batch that never expires.</param>
/// <param name="ManufacturedOn">The date the batch was manufactured, when printed on the pack.</param>
/// <param name="SupplierUid">The supplier the batch was received from, when recorded.</param>
/// <param name="LocationUid">Where the consignment is held.</param>
/// <param name="LocationName">That location's name, for display.</param>
/// <param name="QuantityScaled">How much of the product is there, in <paramref name="BaseUnit"/>.</param>
/// <param name="ReturnDays">The category's return window, in days; absent when no category is assigned.</param>
/// <param name="DiscountDays">The category's discount lead time, in days; absent when no category is assigned.</param>
/// <param name="PositionQuantityScaled">The quantity of the whole product position at the same location — every held part, not only this consignment.</param>
/// <param name="PositionValueScaled">The value of that position at its value basis, in the currency's minor units.</param>
[EditionFeature(Feature.InventoryTracking)]
public sealed record ExpiryConsignment(
    System.Guid BatchUid,
    string BatchNo,
    System.Guid ProductUid,
    string ProductName,
    string Sku,
    Unit BaseUnit,
    bool BatchTracked,
    System.DateOnly? ExpiresOn,
    System.DateOnly? ManufacturedOn,
    System.Guid? SupplierUid,
    System.Guid LocationUid,
    string LocationName,
    long QuantityScaled,
    int? ReturnDays,
    int? DiscountDays,
    long PositionQuantityScaled,
    long PositionValueScaled);

/// <summary>
/// The read behind the discounting-and-return-desk worklist — a
/// screen command over the batch's own fields and the shelf-life
/// windows on the product's category, writing nothing. Available
/// only while the edition's <see cref="Feature.InventoryTracking"/>
/// feature is licensed.
/// </summary>
[EditionFeature(Feature.InventoryTracking)]
public sealed class ViewExpiryListOperation : Security.GuardedOperation<ExpiryListRequest, ExpiryListPage>
{
    private readonly IExpiryListSource source;
    private readonly System.Func<System.DateOnly> businessDay;
    private readonly ISearchCatalogueHost? catalogue;

    /// <summary>
    /// Creates the operation over the read side of the holdings,
    /// the operator's own session's business day, the host's
    /// append-only audit writer, and the resolved branch and
    /// register the session signs in at.
    /// </summary>
    /// <param name="source">The read side of the holdings, costed at the value basis; writes nothing.</param>
    /// <param name="businessDay">The operator's own session's business day, against which the days to expiry are counted.</param>
    /// <param name="audit">The append-only audit writer; a refused attempt writes there.</param>
    /// <param name="branchUid">The operator's own session's resolved branch, recorded on a refused attempt.</param>
    /// <param name="registerUid">The operator's own session's resolved register; absent on a back office with no register.</param>
    /// <param name="catalogue">The host's in-memory catalogue view, when one is wired: name matching goes through it. When absent, rows match by plain containment of the search text.</param>
    public ViewExpiryListOperation(
        IExpiryListSource source,
        System.Func<System.DateOnly> businessDay,
        TalroVia.Core.Auditing.IAuditWriter audit,
        System.Guid branchUid,
        System.Guid? registerUid,
        TalroVia.Application.Catalog.Search.ISearchCatalogueHost? catalogue = null)
        : base(audit, branchUid, registerUid)
    {
        // The catalogue is optional and is not checked. Only the source and the business day are
        // required.
        System.ArgumentNullException.ThrowIfNull(source);
        System.ArgumentNullException.ThrowIfNull(businessDay);
        this.source = source;
        this.businessDay = businessDay;
        this.catalogue = catalogue;
    }

    /// <summary>
    /// The list window reads the inventory surface; an operator
    /// without it gets a refused attempt rather than a window.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.InventoryView;

    /// <summary>A screen read, origination none; the discount and return actions the window's rows lead to are separate, origin-bearing operations.</summary>
    protected override OriginationClass Originates => OriginationClass.None;

    /// <summary>A locked session cannot open the window.</summary>
    protected override bool BlockedWhileLocked => true;

    /// <summary>
    /// A refused attempt is recorded in the audit against stock items.
    /// </summary>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    /// <summary>
    /// Builds the window's state: one pass over the holdings in
    /// hand, each position's value split over its consignments by
    /// <see cref="StockValueShare"/>, the expired and near-expiry
    /// tiles counted (and costed when the operator may view cost),
    /// and the page the request's filter, search, location,
    /// product, and order select.
    /// </summary>
    protected override System.Threading.Tasks.Task<ExpiryListPage> ExecuteAsync(
        UserActor actor, ExpiryListRequest request, System.Threading.CancellationToken cancellationToken)
    {
        System.ArgumentNullException.ThrowIfNull(actor);
        System.ArgumentNullException.ThrowIfNull(request);

        bool canViewCost = actor.Permissions.Has(Permissions.ProductViewCost);
        // The business day is read once, so every row in one request counts its days against the
        // same date.
        var today = this.businessDay();
        var currency = source.Currency;

        // Every consignment of a product at one location shares
        // that position's value, split before any filter so a row's
        // value never depends on what else the page shows.
        var rows = new List<ExpiryListRow>();
        foreach (var position in source.Holding()
            .GroupBy(consignment => (consignment.ProductUid, consignment.LocationUid)))
        {
            var parts = position.ToList();
            // GroupBy never yields an empty group, so parts[0] exists. Every consignment in a
            // position carries the same position quantity and value, so the first one stands for
            // all of them.
            var first = parts[0];
            var positionValue = Money.FromScaledUnits(first.PositionValueScaled, currency);
            long positionQuantity = first.PositionQuantityScaled;
            // The shares come back in the same order as the parts, which lets the loop below pair
            // them by index.
            var shares = StockValueShare.Split(positionValue, positionQuantity, [.. parts.Select(part => part.QuantityScaled)]);
            for (int part = 0; part < parts.Count; part++)
            {
                // Without ProductViewCost a row carries no value at all. The value is dropped
                // here, rather than later, so it cannot leak through any row.
                rows.Add(ToRow(parts[part], today, canViewCost ? shares[part] : null));
            }
        }

        var inLocation = rows
            .Where(row =>
            {
                if (request.LocationUid is { } locationUid
                    && row.LocationUid != locationUid)
                {
                    return false;
                }

                if (request.ProductUid is { } productUid
                    && row.ProductUid != productUid)
                {
                    return false;
                }

                return true;
            })
            .ToList();

        // The tiles are counted after the location and product narrowing but before the filter and
        // search. Their figures stay the same as the operator changes the filter or types a
        // search.
        int expiredCount = inLocation.Count(row => row.IsExpired);
        Money? expiredValue = canViewCost
            ? Sum(inLocation.Where(row => row.IsExpired), currency)
            : null;
        int nearCount = inLocation.Count(row => row.IsNearExpiry);
        Money? nearValue = canViewCost
            ? Sum(inLocation.Where(row => row.IsNearExpiry), currency)
            : null;
        var tiles = new ExpiryTiles(expiredCount, expiredValue, nearCount, nearValue);

        // One name-match pass for the page, ranked once per request
        // rather than once per row.
        var search = request.Search.Trim();
        // This is null when no catalogue is wired, so the match below falls back to containment
        // alone.
        var nameRanks = StockListComputation.NameRanks(search, catalogue?.Current);

        var filtered = inLocation.Where(row =>
        {
            // The switch runs lazily, once per row, when the ordering enumerates the rows. An
            // undeclared filter therefore throws only if at least one row reaches this point.
            bool byFilter = request.Filter switch
            {
                ExpiryListFilter.NeedsAction => row.IsExpired || row.IsNearExpiry,
                ExpiryListFilter.Expired => row.IsExpired,
                ExpiryListFilter.NearExpiry => row.IsNearExpiry,
                ExpiryListFilter.All => true,
                _ => throw new System.ArgumentOutOfRangeException(
                    nameof(request), request.Filter, "Not a declared expiry-list filter."),
            };
            if (!byFilter)
            {
                return false;
            }

            // Catalogue name hits, or name, SKU, or batch
            // containment; an empty search matches every row.
            return search.Length == 0
                || (nameRanks != null && nameRanks.ContainsKey(row.ProductUid))
                || row.ProductName.Contains(search, System.StringComparison.OrdinalIgnoreCase)
                || row.Sku.Contains(search, System.StringComparison.OrdinalIgnoreCase)
                || row.BatchNo.Contains(search, System.StringComparison.OrdinalIgnoreCase);
        });
        List<ExpiryListRow> ordered;
        switch (request.Order)
        {
            case ExpiryListOrder.ByExpiry:
                // Dated rows first, earliest expiry first; rows with
                // no expiry date last; then product, batch, and
                // location so the order is total and the pages are
                // stable.
                ordered = filtered
                    .OrderBy(row => !row.ExpiresOn.HasValue)
                    .ThenBy(row => row.ExpiresOn)
                    .ThenBy(row => row.ProductName, System.StringComparer.OrdinalIgnoreCase)
                    .ThenBy(row => row.BatchNo, System.StringComparer.OrdinalIgnoreCase)
                    .ThenBy(row => row.LocationName, System.StringComparer.OrdinalIgnoreCase)
                    .ToList();
                break;
            case ExpiryListOrder.ByBatch:
                ordered = filtered
                    .OrderBy(row => row.BatchNo, System.StringComparer.OrdinalIgnoreCase)
                    .ThenBy(row => row.ProductName, System.StringComparer.OrdinalIgnoreCase)
                    .ThenBy(row => row.LocationName, System.StringComparer.OrdinalIgnoreCase)
                    .ToList();
                break;
            default:
                // An undeclared order throws even when no rows remain.
                throw new System.ArgumentOutOfRangeException(
                    nameof(request), request.Order, "Not a declared expiry-list order.");
        }

        // A page size of zero or less becomes 1 and anything above 200 becomes 200. This keeps the
        // division above and the skip below in range.
        int pageSize = System.Math.Clamp(request.PageSize, 1, 200);
        int count = ordered.Count;
        // This is the index of the last page, not a page count: 45 rows at 20 per page give (45 -
        // 1) / 20 = 2, so pages 0, 1 and 2 exist. No rows gives 0, so an empty list still returns
        // page 0.
        int pageCount = count == 0 ? 0 : (count - 1) / pageSize;
        // A request past the end lands on the last page, and a negative index lands on the first,
        // so the window always gets a real page back.
        int pageIndex = System.Math.Clamp(request.PageIndex, 0, pageCount);
        return System.Threading.Tasks.Task.FromResult(new ExpiryListPage(
            [.. ordered.Skip(pageIndex * pageSize).Take(pageSize)],
            count,
            pageIndex,
            pageSize,
            tiles,
            canViewCost,
            inLocation.Any(row => row.Tracking == TrackingKind.Batch)));
    }

    private static ExpiryListRow ToRow(ExpiryConsignment consignment, System.DateOnly today, Money? value)
    {
        // The count is negative once the expiry date has passed. For example, expiring on the 3rd
        // with today the 5th gives -2, and expiring today gives 0.
        int? remainingDays = consignment.ExpiresOn is { } expiresOn
            ? expiresOn.DayNumber - today.DayNumber
            : null;
        // Batch-tracked and untracked products use different near-expiry thresholds.
        int nearThreshold = StockListComputation.NearExpiryDaysFor(consignment.BatchTracked);
        // The status comes from the category's return and discount windows. It can disagree with
        // IsNearExpiry, which uses the tracking threshold instead.
        var status = ExpiryClassification.Classify(consignment.ExpiresOn, today, consignment.ReturnDays, consignment.DiscountDays);
        bool expired = status == ExpiryStatus.Expired;
        return new ExpiryListRow(
            consignment.BatchUid,
            consignment.BatchNo,
            consignment.ProductUid,
            consignment.ProductName,
            consignment.Sku,
            consignment.BatchTracked ? TrackingKind.Batch : TrackingKind.None,
            consignment.LocationUid,
            consignment.LocationName,
            consignment.ExpiresOn,
            consignment.ManufacturedOn,
            remainingDays,
            Quantity.FromScaledUnits(consignment.QuantityScaled, consignment.BaseUnit),
            status,
            IsExpired: expired,
            IsNearExpiry: !expired && remainingDays is { } remaining && remaining <= nearThreshold,
            NearExpiryDays: nearThreshold,
            consignment.SupplierUid,
            value);
    }

    private static Money Sum(IEnumerable<ExpiryListRow> rows, Currency currency)
    {
        // A row with no value adds zero, so the sum is zero in the currency when no row is costed
        // or the rows are empty.
        return rows.Aggregate(Money.Zero(currency), (sum, row) => sum + (row.Value ?? Money.Zero(currency)));
    }
}
