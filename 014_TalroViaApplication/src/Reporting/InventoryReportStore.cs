using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Reporting;

/// <summary>
/// One leg that has not arrived, already worked out from the branches it
/// connects. Nobody should have to subtract to read it off a list.
/// </summary>
[EditionFeature(Feature.StockMovement)]
public readonly record struct InTransitTransfer(
    Guid TransferUid,
    string DocumentNumber,
    Guid SourceLocationUid,
    Guid DestinationLocationUid,
    int DaysOut,
    int Lines,
    Money Value);

/// <summary>
/// One route's totals. Discrepancy is dispatched against received by quantity,
/// which is what the warehouse looks at, and by value, which is what the money
/// moved or didn't.
/// </summary>
[EditionFeature(Feature.StockMovement)]
public readonly record struct TransferRouteTotal(
    Guid SourceLocationUid,
    Guid DestinationLocationUid,
    int Transfers,
    long DispatchedScaledUnits,
    long ReceivedScaledUnits,
    Money Value,
    Money ShortfallValue,
    int Completed,
    decimal TransitDays)
{
    /// <summary>
    /// Share of dispatched quantity that never arrived. Dispatched 200 and received 190 gives 10 /
    /// 200 = 0.05. Nothing dispatched reads as zero rather than dividing by zero.
    /// </summary>
    public decimal DiscrepancyRate => DispatchedScaledUnits > 0
        ? (decimal)(DispatchedScaledUnits - ReceivedScaledUnits) / DispatchedScaledUnits
        : 0m;

    /// <summary>
    /// Shortfall over value shipped, both in scaled units, so the scale cancels out. A shortfall of
    /// 500 on a value of 10000 gives 0.05. A route with no value reads as zero.
    /// </summary>
    public decimal ValueDiscrepancyRate => Value.ScaledUnits > 0
        ? (decimal)ShortfallValue.ScaledUnits / Value.ScaledUnits
        : 0m;

    /// <summary>
    /// Only completed transfers carry transit days, so the average divides by Completed and not by
    /// Transfers. Eight days over four completed gives 2.
    /// </summary>
    public decimal AverageTransitDays => Completed > 0
        ? TransitDays / Completed
        : 0m;
}

/// <summary>
/// The window in question and the day it falls on. "Still travelling, for how
/// long" cannot be answered without the day, and the clock is never read
/// inside the query.
/// </summary>
[EditionFeature(Feature.StockMovement)]
public readonly record struct TransferSummaryRequest(ReportRange Range, DateOnly Today);

/// <summary>
/// What is still on the road, the totals per route, and the value still open.
/// </summary>
[EditionFeature(Feature.StockMovement)]
public readonly record struct TransferSummary(
    IReadOnlyList<InTransitTransfer> OnTheRoad,
    IReadOnlyList<TransferRouteTotal> Routes,
    Money OpenValue)
{
    /// <summary>
    /// A default struct leaves both lists null. These accessors let callers count and enumerate
    /// without checking for null.
    /// </summary>
    public IReadOnlyList<InTransitTransfer> InTransit => OnTheRoad ?? Array.Empty<InTransitTransfer>();
    public IReadOnlyList<TransferRouteTotal> ByRoute => Routes ?? Array.Empty<TransferRouteTotal>();

    /// <summary>
    /// True only when there is nothing in transit and no route totals. This also covers a default
    /// value.
    /// </summary>
    public bool NothingMoved => InTransit.Count == 0 && ByRoute.Count == 0;
}

/// <summary>
/// The terminal transfer summary. Money values are scaled integers,
/// <em>never floats</em>; value discrepancy is the shortfall divided by the
/// value shipped.
/// </summary>
[EditionFeature(Feature.StockMovement)]
public sealed class ViewTransferSummaryOperation
    : TalroVia.Application.Security.GuardedOperation<TransferSummaryRequest, TransferSummary>
{
    private readonly ITransferReportStore _reports;

    public ViewTransferSummaryOperation(
        ITransferReportStore reports,
        TalroVia.Core.Auditing.IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        // The audit writer is checked here as well as being handed to the base constructor.
        ArgumentNullException.ThrowIfNull(reports);
        ArgumentNullException.ThrowIfNull(audit);
        _reports = reports;
    }

    protected override TalroVia.Application.Security.PermissionKey RequiredPermission
        => TalroVia.Application.Security.PermissionKey.For("report.view.inventory");

    // A report reads and changes nothing.
    protected override TalroVia.Application.Security.OriginationClass Originates
        => TalroVia.Application.Security.OriginationClass.None;

    /// <summary>
    /// The report is refused while the terminal is locked, even though it changes nothing.
    /// </summary>
    protected override bool BlockedWhileLocked => true;

    protected override TalroVia.Core.Auditing.AuditEntityType RefusedEntityType
        => TalroVia.Core.Auditing.AuditEntityType.Report;

    /// <summary>
    /// The store is read synchronously and the token is not passed through, so cancellation cannot
    /// interrupt the read.
    /// </summary>
    protected override Task<TransferSummary> ExecuteAsync(
        TalroVia.Application.Security.UserActor actor,
        TransferSummaryRequest request,
        CancellationToken cancellationToken)
        => Task.FromResult(_reports.Read(request));
}
