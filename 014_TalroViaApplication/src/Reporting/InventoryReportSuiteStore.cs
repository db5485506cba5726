namespace TalroVia.Application.Reporting;

using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

/// <summary>
/// One row of the expiry report.
/// </summary>
/// <remarks>
/// <para>
/// Carries both the batch and the <b>days remaining</b>, resolved from that batch's own
/// <c>ExpiringWarnDays</c> threshold. So the window matches the per-batch reminder: a milk batch
/// that warns at 7 days appears in a 7-, 30- or 90-day scan, and one that warns at 30 does not.
/// A single table-wide number would turn that notice into noise.
/// </para>
/// <para>
/// The row carries the <b>UIDs it needs to navigate</b>, not only the names it shows — a row the
/// operator cannot act on is a row that expired undiscarded, which is the failure this report
/// exists to prevent.
/// </para>
/// </remarks>
[EditionFeature(TalroVia.Core.Editions.Feature.InventoryReports)]
public readonly record struct ExpiringBatchRow(
    Guid BatchUid,
    string BatchNo,
    Guid ProductUid,
    string ProductName,
    Guid LocationUid,
    string LocationName,
    DateOnly ExpiresOn,
    int DaysRemaining,
    ExpiryStatus Status,
    Quantity Quantity,
    // Signed quantity × that batch's own valuation. This is the money tied up in the stock
    // *while it sits there*, so it is kept on rows that have already expired: a write-off is
    // a cost, and the report would otherwise hide it.
    Money? Value)
{
    /// <summary>True for a batch whose expiry date has passed.</summary>
    public bool HasExpired
        => Status == ExpiryStatus.Expired;

    // ─── Provenance: where the batch came from ──────────────────────────────────────────
    // These are what let the operator *act*, and they are not derivable from the batch: a
    // batch knows nothing of the receipt that created it.

    /// <summary>
    /// When the batch was received, or <see langword="null"/> for a batch with no stock-in
    /// document behind it (an adjustment, or stock brought onto the books as opening balance).
    /// A protocol-side <c>Nullable&lt;DateOnly&gt;</c> — still a <i>day</i>, never an instant.
    /// </summary>
    public DateOnly? ReceivedOn { get; init; }

    /// <summary>
    /// The stock-in's display number (<c>STI-2026-00014</c>), or <c>""</c> when the batch was
    /// not created by a stock-in. A missing code is rendered as a dash by the shell; <c>""</c>
    /// is the row's way of saying <i>no such number</i> without reaching for NullReferenceException.
    /// </summary>
    public string ReceiptNumber { get; init; } = string.Empty;

    /// <summary>
    /// The supplier on that same receipt, or <c>""</c> when there is none — which is itself a
    /// fact worth surfacing: every stock-in carries a supplier, so a batch without one did not
    /// come in through the guarded path at all, and no operator ever named a supplier for it.
    /// </summary>
    public string SupplierName { get; init; } = string.Empty;
}

/// <summary>
/// An expiry report window: the near-expiry horizon, or a single location's batches.
/// </summary>
/// <remarks>
/// <para>
/// <b>The scope travels with the result.</b> Before this existed the two scopes returned the
/// bare <c>IReadOnlyList&lt;ExpiringBatchRow&gt;</c>, so a program rendering a register had to
/// <i>remember</i> which query it had just run and re-decide whether to print a total — and the
/// two scopes sum opposite things. A horizon scope sums the money <i>at risk</i>; a register
/// scope is a truth check against the live store balance. Carrying the scope makes that choice
/// made in exactly one place.
/// </para>
/// <para>
/// <b><see cref="TotalValue"/> is deliberately absent from
/// <see cref="ExpiryScope.SingleLocation"/>.</b> The live store balance does not return a
/// valuation; summing the rows on the screen would therefore report a sum of <i>page</i>, and a
/// page that grows as you scroll. <see cref="ShowsValue"/> is, consequently
/// <see langword="false"/> there.
/// </para>
/// </remarks>
[EditionFeature(TalroVia.Core.Editions.Feature.InventoryReports)]
public readonly record struct ExpiringStockReport(
    IReadOnlyList<ExpiringBatchRow> Batches,
    ExpiryScope Scope,
    int MatchedRows,
    Money? TotalValue,
    int RowsWithoutCost,
    bool ShowsValue,
    bool ScanCeilingReached,
    // The day every row's days-remaining is counted from, so a "days remaining" column or a
    // warning banner reads the same day the report was built for.
    DateOnly AsAtDay,
    DateTimeOffset GeneratedAtUtc,
    // The report's currency, used to format its money amounts.
    Currency Currency)
{
    /// <summary>The rows the caption counts: <see cref="Batches"/>, or <b>empty</b> — never
    /// <see langword="null"/> — where none was fetched.</summary>
    //
    // It answers "null where nothing was fetched" as an EMPTY LIST rather than as null, so a
    // view does not have to guard.
    public IReadOnlyList<ExpiringBatchRow> Rows
        => Batches ?? System.Array.Empty<ExpiringBatchRow>();

    // How many rows the near-expiry horizon holds, counted past the scan ceiling.
    public int NearCount { get; init; }

    // The money held in that same population, including rows already expired.
    public Money? NearValue { get; init; }

    // How many distinct suppliers the fetched page spans, and how many rows name none.
    public int SupplierCount { get; init; }

    public int WithoutSupplier { get; init; }

    // The horizon this report scanned to, carried so a caller never has to re-derive it from
    // its own state. Zero for a scope with no days at all.
    public int HorizonDays { get; init; }

    /// <summary>True when more rows match than the scan returned — the list is a sample.</summary>
    public bool IsTruncated
        => MatchedRows > Rows.Count;

    /// <summary>True when <b>no</b> batch in scope expires soon — a reassurance, not an error.</summary>
    public bool NothingMatched
        => MatchedRows == 0;
}

/// <summary>
/// Views stock on hand per variant of a product.
/// </summary>
/// <remarks>
/// Guarded with <see cref="Permissions.ReportViewInventory" />. The cost figures in the result
/// also require <see cref="Permissions.ProductViewCost" /> — the rule
/// <c>ViewStockOperation</c> states and this operation follows: a role that cannot see cost must
/// not see a valuation computed from it.
/// </remarks>
[EditionFeature(TalroVia.Core.Editions.Feature.InventoryReports)]
public sealed class ViewStockSummaryOperation
    : GuardedOperation<InventoryReportRequest, StockSummaryReport>
{
    private readonly IInventoryReportSuiteStore reports;

    /// <summary>Builds the operation.</summary>
    public ViewStockSummaryOperation(
        IInventoryReportSuiteStore reports,
        TalroVia.Core.Auditing.IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reports);
        this.reports = reports;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission
        => Permissions.ReportViewInventory;

    /// <inheritdoc />
    protected override Core.Auditing.AuditEntityType RefusedEntityType
        => Core.Auditing.AuditEntityType.Report;

    // A pure read: nothing originated, but it still runs under the lock — it reflects live
    // stock and the operator asked for it from a screen that should not be open unattended.
    /// <inheritdoc />
    protected override OriginationClass Originates
        => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked
        => true;

    /// <inheritdoc />
    protected override Task<StockSummaryReport> ExecuteAsync(
        UserActor actor,
        InventoryReportRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        var viewerCanSeeCost = actor.Permissions.Has(Permissions.ProductViewCost);
        return Task.FromResult(reports.ReadStockSummary(request, viewerCanSeeCost));
    }
}

/// <summary>
/// Views per-product stock value and turnover — the operator's stock HISTORY with a valuation.
/// </summary>
/// <remarks>
/// Paired with <see cref="ViewStockSummaryOperation"/>: that view is a PLANNING READ (what is on
/// hand, committed, available), this one is the close-out read (value and turnover).
/// </remarks>
[EditionFeature(TalroVia.Core.Editions.Feature.InventoryReports)]
public sealed class ViewStockLevelsOperation
    : GuardedOperation<StockLevelRequest, StockLevelReport>
{
    private readonly IInventoryReportSuiteStore reports;

    /// <summary>Builds the operation.</summary>
    public ViewStockLevelsOperation(
        IInventoryReportSuiteStore reports,
        TalroVia.Core.Auditing.IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reports);
        this.reports = reports;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission
        => Permissions.ReportViewInventory;

    /// <inheritdoc />
    protected override Core.Auditing.AuditEntityType RefusedEntityType
        => Core.Auditing.AuditEntityType.Report;

    // A pure read: nothing originated, but it still runs under the lock — the valuation
    // it computes is live stock and is not for an unattended screen.
    /// <inheritdoc />
    protected override OriginationClass Originates
        => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked
        => true;

    /// <inheritdoc />
    protected override Task<StockLevelReport> ExecuteAsync(
        UserActor actor,
        StockLevelRequest request,
        CancellationToken cancellationToken)
    {
        // Unlike ViewStockSummaryOperation, this read passes no cost flag to the store.
        ArgumentNullException.ThrowIfNull(actor);
        return Task.FromResult(reports.ReadStockLevels(request));
    }
}
