/*
 * Decides whether a stored sale may be corrected and, if so, builds the in-memory reopening that a
 * retake starts from. `ExecuteAsync` runs a fixed chain of checks: the reason, then the sale's
 * existence, any void or live returns, whether it is an exchange, store-credit use, a trade-in,
 * the open session, and whether its lines can be mapped. The first check that fails returns its
 * verdict with no reopening. When every check passes, the sale's total, customer half, void
 * record, customer group and invoice discount are assembled into a `Ready` outcome.
 */
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;
using TalroVia.Application.Security;

namespace TalroVia.Application.Sales;

/// <summary>
/// Checks whether a stored sale can be corrected and, if so, prepares the reopening its retake
/// starts from. Nothing is written here.
/// </summary>
public sealed class PrepareSaleCorrectionOperation : GuardedOperation<SaleCorrectionRequest, SaleCorrectionOutcome>
{
    private readonly IReturnStore returns;
    private readonly ISaleCorrectionSource source;
    /// <summary>
    /// Called once per execution. Its result is compared with the sale's session and stamped on the
    /// void record.
    /// </summary>
    private readonly Func<Guid> openSession;
    private readonly IIdGenerator ids;
    private readonly IClock clock;
    private readonly Func<DateOnly> businessDay;
    private readonly Guid branch;
    private readonly Guid register;
    private readonly Currency currency;

    internal PrepareSaleCorrectionOperation(
        IReturnStore returns,
        ISaleCorrectionSource source,
        Func<Guid> openSession,
        IIdGenerator ids,
        IClock clock,
        IAuditWriter audit,
        Func<DateOnly> businessDay,
        Guid branchUid,
        Guid? registerUid,
        Currency currency)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(returns);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(openSession);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(businessDay);

        this.returns = returns;
        this.source = source;
        this.openSession = openSession;
        this.ids = ids;
        this.clock = clock;
        this.businessDay = businessDay;
        branch = branchUid;
        // With no register, the void record carries `Guid.Empty` for it.
        register = registerUid ?? Guid.Empty;
        this.currency = currency;
    }

    protected override PermissionKey RequiredPermission => Permissions.SalesCorrectDocument;
    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Sale;

    protected override Task<SaleCorrectionOutcome> ExecuteAsync(
        UserActor actor, SaleCorrectionRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Trimming means a reason made only of whitespace counts as missing.
        var reason = request.Reason.Trim();
        if (reason.Length == 0) return Done(SaleCorrectionVerdict.ReasonRequired);

        var sale = source.Read(request.SaleUid);
        if (sale is null) return Done(SaleCorrectionVerdict.UnknownSale);

        // Only the first failing check is reported, so a voided sale that also has returns yields
        // `AlreadyVoided`.
        if (returns.VoidOf(request.SaleUid) is not null) return Done(SaleCorrectionVerdict.AlreadyVoided);
        if (returns.LiveForSale(request.SaleUid).Count > 0) return Done(SaleCorrectionVerdict.HasReturns);
        if (sale.IsExchangeReplacement) return Done(SaleCorrectionVerdict.IsExchange);
        if (sale.UsedStoreCredit) return Done(SaleCorrectionVerdict.UsedStoreCredit);
        if (sale.HasTradeIn) return Done(SaleCorrectionVerdict.HasTradeIn);

        // A sale taken in a work session can only be corrected while that session is the open one.
        var heldSession = openSession();
        // A sale stored with `Guid.Empty` as its session passes this check whatever session is
        // open.
        if (sale.SessionUid != Guid.Empty && sale.SessionUid != heldSession)
            return Done(SaleCorrectionVerdict.SessionClosed);

        // Mapping fails when a tax-inclusive line without a promotion carried an invoice or group
        // discount.
        if (!SaleCorrectionLines.TryMap(sale, currency, out var lines))
            return Done(SaleCorrectionVerdict.NotReopenable);

        var total = Money.FromScaledUnits(sale.TotalScaled, currency);
        var half = SaleCorrection.CustomerHalf(sale.CustomerUid, total);
        // The record holds the trimmed reason, the acting user, the held session, the clock's
        // effective time and the current business day, and is only built here.
        var record = new VoidRecord(
            ids.NewId(), branch, register, heldSession, sale.Uid,
            sale.BusinessNumber, reason, actor.UserUid, Guid.Empty, false,
            total, clock.Effective, businessDay());

        var correction = new SaleCorrection(record, half);
        var group = SaleCorrectionLines.GroupOf(sale);
        // The stored invoice discount is taken by magnitude. For example, a stored value of -500
        // becomes a manual amount of 500 scaled units, and zero gives `None`.
        var manual = Math.Abs(sale.InvoiceDiscountScaled) is { } cut and > 0
            ? ManualDiscount.OfAmount(Money.FromScaledUnits(cut, currency))
            : ManualDiscount.None;

        var reopening = new SaleCorrectionReopening(
            correction, lines, sale.CustomerUid, sale.CustomerName, group, manual,
            sale.BusinessNumber, total, sale.SalespersonUid);

        return Task.FromResult(new SaleCorrectionOutcome(SaleCorrectionVerdict.Ready, reopening));
    }

    /// <summary>
    /// Every refusal carries a null reopening. Only the `Ready` path supplies one.
    /// </summary>
    private static Task<SaleCorrectionOutcome> Done(SaleCorrectionVerdict verdict) =>
        Task.FromResult(new SaleCorrectionOutcome(verdict, null));
}
