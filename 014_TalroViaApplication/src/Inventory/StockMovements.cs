using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>What a caller asks of a product's movement report.</summary>
public sealed record ProductMovementsRequest
{
    /// <summary>The server's ceiling on a rendered page; a caller asking for more is clamped here, not trusted.
    /// </summary>
    public const int MaximumPageSize = 500;

    public required Guid ProductUid { get; init; }

    /// <summary>An optional narrowing to one stockroom; null is every location.</summary>
    public Guid? LocationUid { get; init; }

    /// <summary>An inclusive business-day window. Opening stock is computed up to <see cref="From"/>, so a page's window and its
    /// opening balance are one query.</summary>
    public required DateOnly From { get; init; }

    public required DateOnly To { get; init; }

    /// <summary>Null shows every reason; the filter narrows the rows, not the reconciliation.</summary>
    public MovementReason? Reason { get; init; }

    /// <summary>Zero-based; clamped into range rather than rejected.</summary>
    public int PageIndex { get; init; }

    public int PageSize { get; init; } = 100;

    /// <summary>Newest first, which is how a reviewer reads a journey; oldest first is the auditor's order. The opening balance and
    /// the running total do not care which is chosen.</summary>
    public bool OldestFirst { get; init; }
}

/// <param name="Opening">Stock at the first instant of <see cref="ProductMovementsRequest.From"/>, for the requested location or
/// every location — the figure the window's own lines are added to.</param>
/// <param name="Adjusted">The signed net of the adjusting bucket.</param>
public sealed record StockReconciliation(
    Quantity Opening,
    Quantity Received,
    Quantity Sold,
    Quantity Returned,
    Quantity Transferred,
    Quantity Adjusted,
    Quantity Closing);

/// <param name="ShowsCost">Whether the caller may see the cost the ledger carries (VIEW_COST).</param>
public sealed record ProductMovementsView(
    Guid ProductUid,
    StockReconciliation Reconciliation,
    IReadOnlyList<StockMovementRow> Rows,
    int TotalRows,
    bool ShowsCost);

/// <summary>The movement report: every movement the product has, its attribution, and the running total per line — the lines tie exactly
/// to opening plus the bucketed sums on the same page.</summary>
public sealed class ViewProductMovementsOperation : GuardedOperation<ProductMovementsRequest, ProductMovementsView>
{
    private readonly IStockLedgerQuery ledger;
    private readonly IStockedProductQuery products;
    private readonly IStockNameDirectory names;

    public ViewProductMovementsOperation(
        IStockLedgerQuery ledger,
        IStockedProductQuery products,
        IStockNameDirectory names,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid) : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(names);
        this.ledger = ledger;
        this.products = products;
        this.names = names;
    }

    protected override PermissionKey RequiredPermission => Permissions.InventoryView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockMovement;

    protected override Task<ProductMovementsView> ExecuteAsync(
        UserActor actor, ProductMovementsRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // This is read before the idle check, so even an unknown product's view states whether
        // cost would be shown.
        var showsCost = actor.Permissions.Has(Permissions.ProductViewCost);

        // A product without a catalogue row is 'idle': every bucket an honest zero.
        StockedProduct? product = products.Find(request.ProductUid);
        if (product is null)
        {
            // The product is unknown, so no base unit is available. Each figure is the default
            // Quantity.
            var zero = default(Quantity);
            var idle = new StockReconciliation(zero, zero, zero, zero, zero, zero, zero);
            return Task.FromResult(new ProductMovementsView(
                request.ProductUid, idle, Array.Empty<StockMovementRow>(), 0, showsCost));
        }

        // Every line up to To is read; the lower end is left open so the lines before From can make up the opening balance.
        IReadOnlyList<StockLedgerEntry> lines = ledger.Read(new StockLedgerQuery(
            ProductUid: request.ProductUid,
            LocationUid: request.LocationUid,
            FromBusinessDay: null,
            ToBusinessDay: request.To));

        // Opening stock is everything dated before the window opens; the window's own buckets then start from zero, so the page's
        // lines are exactly the difference between the two ends.
        long opening = 0;
        // There is one slot per MovementBucket value, indexed by the enum cast. BucketOf must
        // return a value inside this range, or the indexing throws.
        var buckets = new long[6];
        long closing = 0;
        // Window rows keep ledger order, and newest-first is produced by reversing them later.
        var window = new List<(StockLedgerEntry Entry, long Running)>();

        foreach (StockLedgerEntry line in lines)
        {
            var scaled = line.QuantityDelta.ScaledUnits;
            // The sum is checked, so a total outside the range of long throws OverflowException
            // instead of wrapping into a wrong balance.
            closing = checked(closing + scaled);

            if (line.BusinessDay < request.From)
            {
                // Lines dated before From only move the opening figure. This assumes the ledger
                // returns lines in ledger order, so the last pre-window total is the stock at the
                // first instant of From.
                opening = closing;
                continue;
            }

            var bucket = (int)MovementBuckets.BucketOf(line.Reason, line.SourceType);
            buckets[bucket] = checked(buckets[bucket] + scaled);
            // The running figure stored here is the absolute stock after this line, including
            // every line before From, not a sum that starts inside the window.
            window.Add((line, closing));
        }

        // Opening plus every bucketed line must equal the closing figure to the last unit.
        var linesTotal = checked(opening + buckets.Sum());
        // A mismatch throws instead of returning a report whose lines and totals disagree.
        if (linesTotal != closing)
        {
            throw new InvalidOperationException(FormattableString.Invariant(
                $"The movement report for product {request.ProductUid} does not tie: opening {opening} plus its lines is {linesTotal}, closing is {closing} (INV-LDG-007)."));
        }

        // Every figure is scaled in the product's base unit. Lines stored in other units are not
        // converted here.
        Unit unit = product.Value.BaseUnit;
        Quantity Qty(long scaled) => Quantity.FromScaledUnits(scaled, unit);

        var reconciliation = new StockReconciliation(
            Qty(opening),
            Qty(buckets[(int)MovementBucket.Received]),
            Qty(buckets[(int)MovementBucket.Sold]),
            Qty(buckets[(int)MovementBucket.Returned]),
            Qty(buckets[(int)MovementBucket.Transferred]),
            Qty(buckets[(int)MovementBucket.Adjusted]),
            Qty(closing));

        // The reason filter only narrows the rows shown. The buckets, opening and closing above
        // were already totalled from every window line.
        IEnumerable<(StockLedgerEntry Entry, long Running)> filtered =
            window.Where(row => request.Reason is not { } reason || row.Entry.Reason == reason);

        // The running figure was fixed in ledger order before any filter, so it reads the same whichever way the table runs.
        List<(StockLedgerEntry Entry, long Running)> ordered =
            request.OldestFirst ? filtered.ToList() : filtered.Reverse().ToList();

        // A page size of zero or less becomes 1, and anything above the ceiling becomes 500.
        var pageSize = Math.Clamp(request.PageSize, 1, ProductMovementsRequest.MaximumPageSize);
        var totalRows = ordered.Count;
        // For example, 250 rows at a page size of 100 give a last page of 2. No rows give page 0,
        // so an empty report still returns a page.
        var lastPage = totalRows == 0 ? 0 : (totalRows - 1) / pageSize;
        // An index past the end shows the last page, and a negative index shows the first.
        var page = Math.Clamp(request.PageIndex, 0, lastPage);

        List<(StockLedgerEntry Entry, long Running)> sliced = ordered.Skip(page * pageSize).Take(pageSize).ToList();

        IReadOnlyList<StockMovementRow> rows = StockMovementRows.Name(
            names,
            sliced.Select(row => (row.Entry, (Quantity?)Qty(row.Running))).ToList(),
            showsCost);

        return Task.FromResult(new ProductMovementsView(request.ProductUid, reconciliation, rows, totalRows, showsCost));
    }
}
