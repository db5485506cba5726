namespace TalroVia.Application.Catalog;

using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using System.Linq;

/// <summary>
/// Paints the product list: one screen, always, in every scope.
///
/// The catalogue is branch-free — the same shop's products at both its branches
/// — so <c>branchUid</c> only sizes the stock rows read beside it; the screen is
/// scoped by who may see what.
/// </summary>
public sealed class ViewProductListOperation : GuardedOperation<ProductListRequest, ProductListPage>
{
    private readonly IProductListSource catalogue;
    private readonly IStockListSource stock;
    private readonly Func<DateOnly> businessDay;
    private readonly bool levelsInBuild;
    private readonly Guid branchUid;

    /// <summary>Builds over the catalogue and stock read contracts.</summary>
    public ViewProductListOperation(
        IProductListSource catalogue,
        IStockListSource stock,
        Func<DateOnly> businessDay,
        bool levelsInBuild,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(catalogue);
        ArgumentNullException.ThrowIfNull(stock);
        ArgumentNullException.ThrowIfNull(businessDay);
        this.catalogue = catalogue;
        this.stock = stock;
        this.businessDay = businessDay;
        this.levelsInBuild = levelsInBuild;
        this.branchUid = branchUid;
    }

    /// <inheritdoc/>
    protected override PermissionKey RequiredPermission => Permissions.ProductEdit;

    /// <inheritdoc/>
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc/>
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc/>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    /// <inheritdoc/>
    protected override Task<ProductListPage> ExecuteAsync(
        UserActor actor,
        ProductListRequest request,
        CancellationToken cancellationToken)
    {
        // Checked here as well as by the caller, because the cached path returns before any other
        // use of the actor.
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Later hits on a page already assembled read the retained screen and
        // open neither stream.
        if (request.Basis is { } basis)
        {
            // A retained basis skips both reads entirely, so a page built this way reflects the
            // catalogue and stock as they were when the basis was prepared.
            return Task.FromResult(ProductListComputation.Page(basis, request));
        }

        // Taken from the supplied clock rather than the system date, so the business day decides
        // both the sales window and the stock rows.
        var day = businessDay();
        // The catalogue is read from ninety days before the business day, so the snapshot's
        // sold-since set covers that window; day is read once so both streams agree on it.
        var snapshot = this.catalogue.Read(day.AddDays(-90));

        // Stock rows are keyed by product, so ToDictionary throws if the stock read yields two
        // rows for one product.
        var build = ProductListComputation.Prepare(
            snapshot,
            StockListComputation
                .Rows(
                    this.stock.Read(new StockListScope(this.branchUid, this.levelsInBuild, null, null)),
                    null,
                    false,
                    day,
                    false,
                    false)
                .ToDictionary(row => row.ProductUid));

        return Task.FromResult(ProductListComputation.Page(build, request));
    }
}
