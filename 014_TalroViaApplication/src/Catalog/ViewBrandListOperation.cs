/*
 * Serves one page of the brand list to callers holding ProductEdit, and is refused while locked.
 * ExecuteAsync normalises the request and drops archived brands when asked. It then keeps brands
 * whose either name contains the search, ignoring case, and sorts them by name, then uid. Finally
 * it slices out the page and pairs each brand with its product and category spread.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

// Brand list (read). A pure read. The request names a slice and the result
// carries that slice, the number of matching brands, and the number of brands
// in the whole list.

public sealed record BrandListRequest
{
    public const int MaximumPageSize = 200;

    public string Search { get; init; } = string.Empty;

    public int PageIndex { get; init; }

    public int PageSize { get; init; } = 50;

    public bool IncludeArchived { get; init; } = true;
}

// Brand plus the number of catalogue products carrying it and the number of
// categories those products span.
public sealed record BrandRow(Brand Brand, int ProductCount, int CategoryCount);

public sealed record BrandPage(
    IReadOnlyList<BrandRow> Rows,
    int TotalRows,
    int AllBrands,
    int PageIndex,
    int PageSize);

public sealed class ViewBrandListOperation : GuardedOperation<BrandListRequest, BrandPage>
{
    private readonly IBrandStore brands;
    private readonly ICatalogueCountSource counts;

    internal ViewBrandListOperation(
        IBrandStore brands,
        ICatalogueCountSource counts,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid, null)
    {
        this.brands = brands;
        this.counts = counts;
    }

    protected override PermissionKey RequiredPermission => Permissions.ProductEdit;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Brand;

    protected override Task<BrandPage> ExecuteAsync(
        UserActor actor,
        BrandListRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        string search = (request.Search ?? string.Empty).Trim();
        // Out-of-range sizes are pulled into 1..MaximumPageSize, so 0 becomes 1 and 500 becomes
        // 200; a negative index on the next line becomes 0.
        int pageSize = Math.Clamp(request.PageSize, 1, BrandListRequest.MaximumPageSize);
        int pageIndex = Math.Max(request.PageIndex, 0);

        // Archived brands are dropped before the search, so AllBrands then counts only unarchived
        // ones.
        IReadOnlyList<Brand> all = request.IncludeArchived
            ? this.brands.List()
            : new List<Brand>(this.brands.List().Where(brand => !brand.IsArchived)).AsReadOnly();

        // Ordered by name, then uid.
        IReadOnlyDictionary<Guid, BrandSpread> spreads = this.counts.BrandSpreads();
        List<Brand> matching = all
            .Where(brand => search.Length == 0
                       || brand.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                       || brand.NameUrdu.Contains(search, StringComparison.OrdinalIgnoreCase))
            .OrderBy(brand => brand.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(brand => brand.Uid, Uuid7Comparer.Instance)
            .ToList();

        var rows = new List<BrandRow>();
        // With index 2 and size 50, this skips 100 matches and takes up to 50; an index past the
        // end yields no rows.
        foreach (Brand brand in matching.Skip(pageIndex * pageSize).Take(pageSize))
        {
            // A brand missing from the spreads shows zero products and zero categories.
            rows.Add(spreads.TryGetValue(brand.Uid, out BrandSpread spread)
                ? new BrandRow(brand, spread.Products, spread.Categories)
                : new BrandRow(brand, 0, 0));
        }

        // TotalRows counts every match, not just this page, and the returned index and size are
        // the normalised ones.
        return Task.FromResult(new BrandPage(
            new List<BrandRow>(rows).AsReadOnly(),
            matching.Count,
            all.Count,
            pageIndex,
            pageSize));
    }
}
