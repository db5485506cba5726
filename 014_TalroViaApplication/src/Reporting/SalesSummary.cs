using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The first report TalroVia ships: everything that sold between <see cref="ReportRange.From"/> and
/// <see cref="ReportRange.To"/> at a branch.
///
/// It reads the <b>sale</b>, not the tender: two lines, one of them a return, are one transaction adding up to
/// zero; a split pays at two registers and is one sale. The cost comparison stands on its own - a shop that will
/// not show you whether it made money has not decided the question, it has declined to ask it.
/// </summary>
[EditionFeature(Feature.Reporting)]
public readonly record struct SalesSummary(
    SalesSummaryVerdict Verdict,

    ReportRange Range,

    /// <summary>Completed sales; a quote sells nothing and is not here.</summary>
    int Transactions,

    /// <summary>Units of goods out the door (and back in, on <see cref="Returns"/>' side): the answer a bare line
    /// count gets wrong the minute someone sells three of a thing.</summary>
    int Items,

    Money Gross,

    Money Discounts,

    Money Tax,

    Money Net,

    /// <summary>Clawed back by returns closed in the range (other days' sales).</summary>
    Money Returns,

    /// <summary>The cost of what moved, by the prices in force when it moved; <c>null</c> when the actor may not see
    /// it, or there were no stock facts to cost (a quote-only range has none).</summary>
    Money? Cost,

    CostAvailability CostStatus,

    /// <summary>Older days still unfolded at the closed cut-off; they are not in this report, and a live month's
    /// sales are, so a figure quotes what it left out rather than silently understating.</summary>
    int UnfoldedDays,

    /// <summary>Movements in the range no purchase ever priced, so the cost line is short by design and says so.</summary>
    int UncostedMovements,

    /// <summary>One share per tender method, largest first; money on account and change are not includable, so they
    /// are not here and <see cref="Net"/> less their sum is what the till must reconcile to.</summary>
    IReadOnlyList<PaymentMethodTotal> ByMethod,

    /// <summary>The products that sold most, by what the range was <i>made</i> - net of returns.</summary>
    IReadOnlyList<ProductSaleTotal> TopProducts,

    /// <summary>More products sold than fit in <see cref="TopProducts"/>; the rest are in no list.</summary>
    bool ProductsTruncated,

    DateTimeOffset GeneratedAtUtc,

    Currency Currency)
{
    /// <summary>
    /// A default-constructed struct leaves both lists null, so these accessors hand callers an
    /// empty list instead.
    /// </summary>
    public IReadOnlyList<PaymentMethodTotal> Methods => ByMethod ?? Array.Empty<PaymentMethodTotal>();
    public IReadOnlyList<ProductSaleTotal> Products => TopProducts ?? Array.Empty<ProductSaleTotal>();

    /// <summary>
    /// A refused summary carries only the verdict and range: every count is zero, cost is null and
    /// marked Withheld, both lists are empty and no product list is truncated.
    /// </summary>
    public static SalesSummary Refused(SalesSummaryVerdict verdict, ReportRange range)
        => new(verdict, range, 0, 0, default, default, default, default, default, null, CostAvailability.Withheld,
            0, 0, Array.Empty<PaymentMethodTotal>(), Array.Empty<ProductSaleTotal>(), false, default, default);

    /// <summary>Nothing in the books for a window that was not refused is the <i>answer</i>, not a blank page waiting
    /// for a spinner.</summary>
    public bool NothingHappened => Verdict != SalesSummaryVerdict.StaffPerformanceRefused && Transactions == 0;

    /// <summary>
    /// Zero transactions gives zero in the report's currency instead of dividing by zero; otherwise
    /// net is split per sale with banker's rounding.
    /// </summary>
    public Money AverageTransaction => Transactions == 0
        ? Money.Zero(Currency)
        : Net.Divide(Transactions, RoundingMode.BankersRounding);
}

/// <summary>What to report and how much of it to list: the filter, and how many top products to return.</summary>
[EditionFeature(Feature.Reporting)]
public readonly record struct SalesSummaryRequest(ReportFilter Filter, int ProductLimit)
{
    /// <summary>
    /// Both For overloads use this limit; a caller wanting a different number of top products
    /// builds the request directly.
    /// </summary>
    public const int ShippedProductLimit = 10;

    public ReportRange Range => Filter.Range;

    public static SalesSummaryRequest For(ReportRange range)
        => new(ReportFilter.Unfiltered(range), ShippedProductLimit);

    public static SalesSummaryRequest For(ReportFilter filter)
        => new(filter, ShippedProductLimit);
}

/// <summary>
/// Open a sales report: <see cref="Permissions.ReportViewSales"/>; reading a cashier's performance has authority on
/// top, is refused without it, and is an audited read with it. Cost appears only where the viewer may see it. A
/// report cannot sell because the link is down - it originates nothing - but a locked till says nothing it has.
/// </summary>
[EditionFeature(Feature.Reporting)]
public sealed class ViewSalesSummaryOperation(
    ISalesReportStore reports,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid)
    : GuardedOperation<SalesSummaryRequest, SalesSummary>(audit, branchUid, registerUid)
{
    private readonly ISalesReportStore reports = reports ?? throw new ArgumentNullException(nameof(reports));

    private readonly IAuditWriter audit = audit ?? throw new ArgumentNullException(nameof(audit));

    private readonly Guid branchUid = branchUid;

    protected override PermissionKey RequiredPermission => Permissions.ReportViewSales;

    protected override OriginationClass Originates => OriginationClass.None;

    /// <summary>
    /// The report originates nothing, so a dropped link does not stop it, but a locked till still
    /// may not open it.
    /// </summary>
    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    protected override async Task<SalesSummary> ExecuteAsync(
        UserActor actor, SalesSummaryRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Cost visibility is decided once here and passed to every read path below, refused
        // requests aside.
        var includeCost = actor.Permissions.Has(Permissions.ReportViewProfit);

        // Narrowing the report to a cashier is reading staff performance, which is past ReportViewSales.
        var filter = request.Filter;
        if (!filter.NarrowsByCashier)
        {
            // An unnarrowed report is not a sensitive read, so it goes straight to the store with
            // no audit entry; cost is included only when the actor holds ReportViewProfit.
            return reports.Read(request, includeCost);
        }

        // Without ReportViewStaffPerformance the cashier narrowing is refused outright rather than
        // silently widened, and the refusal is audited naming the missing permission before the
        // empty summary is returned.
        if (!actor.Permissions.Has(Permissions.ReportViewStaffPerformance))
        {
            await AuditAsync(actor, AuditAction.OperationRefused, AuditEntityType.Report, null,
                    AuditValue.Absent, AuditValue.FromText(Permissions.ReportViewStaffPerformance.Name), cancellationToken)
                .ConfigureAwait(false);

            return SalesSummary.Refused(SalesSummaryVerdict.StaffPerformanceRefused, request.Range);
        }

        // Reading a cashier's records is a sensitive read, stamped with who and, where known, the actor's own register.
        return SensitiveReads.Record(audit, new SensitiveRead(
            SensitiveReadKind.StaffPerformance, actor.UserUid, branchUid, AuditEntityType.Report, null)
            {
                RegisterUid = OwnRegisterUid == Guid.Empty ? null : OwnRegisterUid,

                Reason = FormattableString.Invariant($"sales-summary by-cashier {request.Range.From:yyyy-MM-dd}..{request.Range.To:yyyy-MM-dd}")
            },
            () => reports.Read(request, includeCost));
    }
}
