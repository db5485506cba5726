using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Application.Security;

namespace TalroVia.Application.Inventory;

/// <summary>One worst negative position, with the movement sequence that put it there.</summary>
/// <param name="Movements">The position's ledger rows from the last crossing below zero onward, chronological; empty when no row crossed.</param>
/// <param name="Value">The position's value at its stock method's current rate; null without the cost permission.</param>
public sealed record BelowZeroRow(
    Guid ProductUid,
    string ProductName,
    string Sku,
    Guid LocationUid,
    string LocationName,
    Quantity OnHand,
    DateTimeOffset? WentNegativeAt,
    StockMovementRow Cause,
    IReadOnlyList<StockMovementRow> Movements,
    Money? Value);

/// <summary>The headline: the worst positions, most negative first.</summary>
/// <param name="ShowsCost">Echoes the right that produced this answer.</param>
public sealed record BelowZeroView(
    IReadOnlyList<BelowZeroRow> Rows,
    bool MoreThanReported,
    bool ShowsCost);

/// <summary>
/// The owner's negative-stock headline, backing the design's dashboard
/// tile and its filtered report. Read-only, under the same <c>inventory.view</c> gate as
/// the report it links to. Opening writes no audit row: an answer to an owner naming which
/// products oversold is not a record to justify afterwards, while a block under a lock is
/// (the shared finance-licence invariant).
/// </summary>
public sealed class ViewBelowZeroOperation : GuardedOperation<int, BelowZeroView>
{
    private readonly INegativePositionQuery positions;
    private readonly IStockPositionQuery values;
    private readonly IStockLedgerQuery ledger;
    private readonly IStockedProductQuery products;
    private readonly IStockNameDirectory names;

    public ViewBelowZeroOperation(
        INegativePositionQuery positions,
        IStockPositionQuery values,
        IStockLedgerQuery ledger,
        IStockedProductQuery products,
        IStockNameDirectory names,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(positions);
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(names);
        this.positions = positions;
        this.values = values;
        this.ledger = ledger;
        this.products = products;
        this.names = names;
    }

    protected override PermissionKey RequiredPermission => Permissions.InventoryView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockMovement;

    /// <param name="request">The tile asks for a few; the report keeps the design's 50.</param>
    protected override Task<BelowZeroView> ExecuteAsync(
        UserActor actor, int request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var showsCost = actor.Permissions.Has(Permissions.ProductViewCost);
        // Zero, negative or anything above 50 falls back to 50, so the tile can ask for 5 and get
        // 5, but asking for 200 still gets 50.
        var limit = request is > 0 and <= 50
            ? request
            : 50;

        // One row past the cap turns a literal cap into a knowable "more than N".
        var asked = positions.BelowZero(limit + 1);
        // The extra row fetched past the cap is only counted, never shown.
        var shown = asked.Take(limit).ToArray();

        // One directory round trip each, never one per position.
        var productNames = names.Products([.. shown.Select(row => row.ProductUid).Distinct()]);
        // Locations are resolved only for the shown positions, not the extra probe row.
        var locationNames = names.Locations([.. shown.Select(row => row.LocationUid).Distinct()]);

        var rows = new List<BelowZeroRow>();
        foreach (var position in shown)
        {
            var product = products.Find(position.ProductUid);
            // A position whose product is no longer found is dropped, so Rows can hold fewer than
            // limit entries while MoreThanReported still reflects the probe.
            if (product is null)
            {
                continue;
            }

            // The full ledger for this product and location is read, since the crossing is found
            // by replaying every row from the start.
            var ledgerRows = ledger.Read(new StockLedgerQuery(
                position.ProductUid, position.LocationUid, null, null, null, null, null, null));
            var crossing = NegativeStockCrossing.Last(ledgerRows);

            // With no crossing the window is empty; otherwise it starts at the crossing row, so
            // the row that took the balance below zero is first.
            var window = crossing < 0
                ? Array.Empty<StockMovementRow>()
                : StockMovementRows.Name(
                    names,
                    ledgerRows.Skip(crossing)
                        .Select(entry => (entry, (Quantity?)null))
                        .ToArray(),
                    showsCost);

            productNames.TryGetValue(position.ProductUid, out var name);
            locationNames.TryGetValue(position.LocationUid, out var location);

            // Empty strings stand in when a name or location is missing from the directory.
            rows.Add(new BelowZeroRow(
                position.ProductUid,
                name?.Name ?? string.Empty,
                name?.Sku ?? string.Empty,
                position.LocationUid,
                location ?? string.Empty,
                Quantity.FromScaledUnits(position.ScaledUnits, product.Value.BaseUnit),
                crossing >= 0 ? ledgerRows[crossing].OccurredAt : null,
                window.Count > 0 ? window[0] : null!,
                window,
                showsCost
                    ? values.At(position.ProductUid, position.LocationUid, product.Value.BaseUnit).TotalValue
                    : null));
        }

        // True exactly when the probe returned more than limit rows, e.g. limit 10 and 11
        // returned.
        return Task.FromResult(new BelowZeroView(rows, asked.Count > limit, showsCost));
    }
}
