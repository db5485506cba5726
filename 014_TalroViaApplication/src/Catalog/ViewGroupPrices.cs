using TalroVia.Application.Customers;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Catalog;

/// <summary>
/// The <c>ViewGroupPrices</c> operation — the prices a
/// customer group actually pays, joined to the gross retail the bill refuses to
/// go under. Read-only and, like <see cref="ViewGroupOperation"/>, re-reads the
/// group at apply time and reports a deletion-race no-op as <c>GroupFound =
/// false</c> rather than an exception.
/// </summary>
/// <remarks>
/// <para>
/// Branch-agnostic by design: the group table is the chain's, the prices are the
/// group's, and the minimum a price is judged against is `m1_min_price` —
/// neither is branch-scoped, and every branch must price a customer walking into
/// it identically. So nothing here reads the branch slot <c>GroupPriceStamper</c>
/// stamps.
/// </para>
/// <para>
/// Every row's gross <c>Mrp</c> rides along so the caller renders the customer's
/// price against the same bar the bill computes it on — one row, two readings, as
/// with <see cref="CatalogListOperation.UseTaxRates"/>.
/// </para>
/// </remarks>
[EditionFeature(Feature.PricingTiers)]
public sealed class ViewGroupPricesOperation : GuardedOperation<GroupPriceQuery, GroupPricePage>
{
    private readonly IGroupPriceStore store;
    private readonly ICustomerGroupStore groups;
    private readonly RoundingMode mode;
    /// <summary>
    /// Stays null until UseTaxRates is called; rows then carry no rates.
    /// </summary>
    private Func<Guid?, Guid?, IReadOnlyList<TaxRate>>? taxRatesOf;

    public ViewGroupPricesOperation(
        IGroupPriceStore store,
        ICustomerGroupStore groups,
        RoundingMode mode,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        // Store and group lookup are required; the rounding mode is a value and needs no check.
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(groups);
        this.store = store;
        this.groups = groups;
        this.mode = mode;
    }

    /// <summary>
    /// Wires the tax rates a tax-exclusive row's gross ceiling is judged through.
    /// Optional, and the same seam and shape as
    /// <see cref="CatalogListOperation.UseTaxRates"/>: left unwired, rows carry
    /// no rates and every tax-inclusive row is unchanged.
    /// </summary>
    /// <param name="resolver">
    /// The caller's <c>(TaxGroupUid, CategoryUid) → rates</c> resolver.
    /// </param>
    public void UseTaxRates(
        Func<Guid?, Guid?, IReadOnlyList<TaxRate>> resolver)
    {
        // A null resolver is refused rather than silently leaving rates unwired; a later call
        // replaces an earlier resolver.
        ArgumentNullException.ThrowIfNull(resolver);
        taxRatesOf = resolver;
    }

    protected override PermissionKey RequiredPermission => Permissions.PricingManage;

    /// <summary>
    /// Read-only, so it originates no document.
    /// </summary>
    protected override OriginationClass Originates => OriginationClass.None;

    /// <summary>
    /// The view is refused while the till is locked, even though it writes nothing.
    /// </summary>
    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.PriceList;

    protected override Task<GroupPricePage> ExecuteAsync(
        UserActor actor, GroupPriceQuery request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The group is looked up at apply time; a missing group returns an empty page with
        // GroupFound false instead of throwing, so a deletion between listing and opening reads as
        // a no-op.
        CustomerGroup? group = groups.Find(request.GroupUid);
        if (group is null)
        {
            return Task.FromResult(new GroupPricePage(
                GroupFound: false, DiscountScaledPercentage: 0,
                Rows: Array.Empty<GroupPriceRow>(), Matching: 0));
        }

        // Limit is held to 1..200, so zero or negative requests still return one row and oversized
        // requests are capped; e.g. Limit 500 reads 200 rows, Limit 0 reads 1.
        int limit = Math.Clamp(request.Limit, 1, 200);
        // A negative offset is treated as the first row rather than rejected.
        int offset = Math.Max(0, request.Offset);
        // Read once, here, and stamped on the page as well, so a single fetch's
        // rows can never be judged against two different discounts;
        // and so the caller can print the same over-cost note the minimum grid
        // prints, without holding a TillState of its own.
        long percentage = group.DiscountScaledPercentage;

        // A null search is passed to the store as an empty string, so the store never sees null
        // for the search term.
        string search = request.Search ?? string.Empty;

        // Held at minimum is judged here, in
        // the presenter, against the minimum the bill would floor at — not the
        // stored `m1_min_price`, which carries no price-include flag and would
        // leave a tax-inclusive row reading "free" while the cashier is lowering
        // it. So the toggle fetches an unpaged page, narrows in the presenter,
        // and pages what is left: the default list stays server-paged, unchanged.
        if (request.Filter == GroupPriceFilter.HeldAtMinimum)
        {
            // The minimum filter is applied after resolution, so the store is asked for every
            // candidate row and the held-at-minimum test is re-applied here; FilteredCount is then
            // the count of rows that survive that test, not the store's count.
            GroupPriceRow[] all = store
                .Page(group.Uid, search, GroupPriceFilter.HeldAtMinimum,
                    int.MaxValue, 0,
                    request.CategoryUids, request.BrandUid).Item1
                .Select(product => ToRow(product, percentage))
                .Where(row => row.HeldAtMinimum)
                .ToArray();
            // Paging happens in memory on the narrowed set, so offset and limit are applied after
            // filtering; an offset past the end yields an empty Rows with the true FilteredCount.
            return Task.FromResult(new GroupPricePage(
                GroupFound: true, DiscountScaledPercentage: percentage,
                Rows: all.Skip(offset).Take(limit).ToArray(),
                Matching: all.Length));
        }

        (IReadOnlyList<GroupPriceProduct> page, int filteredCount) = store.Page(
            group.Uid,
            search,
            request.Filter, limit, offset, request.CategoryUids, request.BrandUid);

        // Every row uses the same percentage read above, so one page never mixes two discounts
        // even if the group changes mid-request.
        GroupPriceRow[] rows = page.Select(product => ToRow(product, percentage)).ToArray();

        return Task.FromResult(new GroupPricePage(
            GroupFound: true,
            DiscountScaledPercentage: percentage,
            Rows: rows,
            Matching: filteredCount));
    }

    /// <summary>
    /// One assignment against the group's discount, judged through
    /// <see cref="GroupPricing"/> — the same resolver the checkout applies, so
    /// the figure cannot drift from what the group will be billed. The
    /// gross <c>Mrp</c> rides along so the caller computes the ceiling with
    /// <c>MrpCeiling</c> — through the same tax resolution the bill uses.
    /// </summary>
    private GroupPriceRow ToRow(GroupPriceProduct product, long percentage)
    {
        // The price, its source and the held-at-minimum flag all come from the checkout's resolver
        // with the configured rounding mode, so the row shows what the bill would charge.
        GroupPrice price = GroupPricing.Resolve(product, percentage, mode);
        // A missing or non-positive Mrp yields null here, and a null Mrp also means no tax rates
        // are fetched for the row.
        Money? mrp = MrpCeiling.Positive(product.Mrp);
        // Rates are looked up only for tax-exclusive rows with a ceiling; tax-inclusive rows and
        // rows without an Mrp carry null, as do all rows when no resolver was wired.
        IReadOnlyList<TaxRate>? rates = mrp is not null && !product.PriceIsTaxInclusive
            ? taxRatesOf?.Invoke(product.TaxGroupUid, product.CategoryUid)
            : null;
        return new GroupPriceRow(
            product.ProductUid,
            product.Name,
            product.Sku,
            product.Retail,
            price.Price,
            price.Source,
            price.HeldAtMinimum,
            product.SetPrice,
            product.Minimum,
            product.PriceIsTaxInclusive,
            mrp,
            rates);
    }
}

/// <summary>
/// The product read the group-price operations are built from: the columns
/// <c>GroupPricing.Resolve</c> judges on (Set,
/// Minimum, the tax-inclusive flag, <c>product_m1_p_in</c>) joined to the
/// assignment's own columns. Products is an external catalog, so every column
/// is nullable on read — an unpriced product reads as null and is skipped.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Minimum"/> is <c>product_m1_min_price</c>, not
/// <c>product_m3_min_price</c>, and is deliberately left unsubtracted: tax is
/// resolved at sale time on the register (<c>SaleDocument.ResolvedTaxRate</c>),
/// not here, and <c>GroupPricing.RoundedDown</c> strips the tax a tax-inclusive
/// item carries before the clamp — so the of-cost floor is taken on the same
/// side of tax as the price it clamps, and a tax-inclusive floor cannot
/// under-recover. It rides along on every view so
/// the caller can flag a group price that falls below cost (a reportable condition, never a refusal).
/// </para>
/// <para>
/// <see cref="Mrp"/> is the gross posted MRP every surface's cut-out judges a
/// price against — the same bar <c>SaleCommit</c> enforces — so the
/// group's price, its wholesale minimum and its pre-type samples are all read
/// against one figure rather than being taken at three.
/// </para>
/// <para>
/// <see cref="TaxGroupUid"/> and <see cref="CategoryUid"/> are the two inputs
/// <c>ProductTaxResolver</c> keys a product's VAT on — tax group first, the
/// category as fallback — and the same inputs the register keys on when it
/// totals the line, so the price view converts through the same resolution.
/// </para>
/// </remarks>
[EditionFeature(Feature.PricingTiers)]
public sealed record GroupPriceProduct(
    Guid ProductUid,
    string Name,
    string Sku,
    Money? Retail,
    Money? Minimum,
    bool PriceIsTaxInclusive,
    bool IsParent,
    ProductState State,
    Money? SetPrice,
    bool DiscountProhibited = false,
    Money? Mrp = null,
    Guid? TaxGroupUid = null,
    Guid? CategoryUid = null);

/// <summary>
/// One product's group-price data: the resolved price the bill charges and the
/// tag that explains it (<see cref="HeldAtMinimum"/> is the resolver's negative
/// answer — no price, the line charges retail — not a further source, so it
/// rides as the flag rather than another <see cref="Source"/> value).
/// </summary>
[EditionFeature(Feature.PricingTiers)]
public readonly record struct GroupPrice(
    Money? Price,
    GroupPriceSource Source,
    bool HeldAtMinimum);

/// <summary>
/// The group's full tinted-product set keyed by product uid — the one-fetch
/// answer the pre-type hooks read. A second
/// surface over the same <see cref="GroupPriceProduct"/> the list paginates,
/// not a second resolver: presence is tint presence, and the price a product
/// carries is <c>GroupPricing.Resolve</c> over the same read.
/// </summary>
/// <param name="GroupFound">
/// False when the group is unknown at apply time (a deletion race), in which
/// case <paramref name="Products"/> is empty — the shape
/// <c>ViewGroupPrices</c> gives on a missing group.
/// </param>
/// <param name="GroupScaledPercentage">
/// The group's <c>discount_pc</c> as one fetch read it, stamped on the sheet
/// so the two hooks of one pre-type judge the same discount.
/// </param>
[EditionFeature(Feature.PricingTiers)]
public sealed record GroupPriceSheet(
    bool GroupFound,
    long GroupScaledPercentage,
    IReadOnlyDictionary<Guid, GroupPriceProduct> Products);

/// <summary>
/// One intent in a bulk write: the product and
/// its non-negative set price, or <c>null</c> for removal. A value the price
/// parser cannot produce is not constructible —
/// <c>GroupPricing.ParseWholeSatang</c> is the only producer and refuses
/// negatives, blanks and non-whole input — so a bad intent collides with no
/// valid kind rather than with one of them.
/// </summary>
[EditionFeature(Feature.PricingTiers)]
public readonly record struct GroupPriceWrite(Guid ProductUid, Money? Price);
