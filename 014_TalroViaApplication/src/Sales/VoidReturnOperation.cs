using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Sales;

/// <summary>
/// Reverses a completed Return, returning nothing to the drawer.
/// </summary>
/// <remarks>
/// The refund left the till when the return was recorded; a void puts nothing back
/// into it. Stock reverses in ONE atomic act, which is what keeps it exact — a crash
/// part-way can never become a half-reversed return.
/// </remarks>
public sealed class VoidReturnOperation : GuardedOperation<ReturnVoidRequest, ReturnVoidOutcome>
{
    private readonly IReturnStore returns;
    private readonly ReturnVoidDependencies dependencies;
    private readonly IStockLedgerQuery stockLedger;
    private readonly IStockedProductQuery products;
    private readonly Func<Guid> openSession;
    private readonly IIdGenerator ids;
    private readonly IClock clock;
    private readonly Func<DateOnly> businessDay;
    private readonly Guid branch;
    private readonly Guid register;
    private readonly Currency currency;

    internal VoidReturnOperation(
        IReturnStore returns,
        ReturnVoidDependencies dependencies,
        IStockLedgerQuery stockLedger,
        IStockedProductQuery products,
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
        ArgumentNullException.ThrowIfNull(dependencies);
        ArgumentNullException.ThrowIfNull(stockLedger);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(openSession);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(businessDay);

        this.returns = returns;
        this.dependencies = dependencies;
        this.stockLedger = stockLedger;
        this.products = products;
        this.openSession = openSession;
        this.ids = ids;
        this.clock = clock;
        this.businessDay = businessDay;
        branch = branchUid;
        // No register is recorded as Guid.Empty rather than null, so the record always carries a
        // value.
        register = registerUid ?? Guid.Empty;
        this.currency = currency;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.SalesVoidSale;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.ReturnDocument;

    /// <inheritdoc />
    protected override async Task<ReturnVoidOutcome> ExecuteAsync(
        UserActor actor, ReturnVoidRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // A null or whitespace-only reason counts as none and is refused before anything is looked
        // up.
        var reason = (request.Reason ?? string.Empty).Trim();
        if (reason.Length == 0)
        {
            return Refused(ReturnVoidVerdict.ReasonRequired);
        }

        var original = returns.Find(request.ReturnUid);
        var facts = dependencies.Facts.Read(request.ReturnUid);
        // Both the stored return and its facts must exist; either one missing reads as an unknown
        // return.
        if (original is null || facts is null)
        {
            return Refused(ReturnVoidVerdict.UnknownReturn);
        }

        var session = openSession();
        // An empty session on the facts means no session to compare, so it never counts as
        // outside; otherwise any session other than the open one does.
        var outsideSession =
            facts.SessionUid != Guid.Empty && facts.SessionUid != session;

        // The record is built before the check. Nothing is written while the check refuses.
        var at = clock.Effective;
        var record = new ReturnVoidRecord(
            ids.NewId(),
            branch,
            register,
            session,
            original.Uid,
            original.BusinessNumber,
            reason,
            actor.UserUid,
            request.ApprovedBy ?? Guid.Empty,
            outsideSession,
            original.Total,
            original.Tax,
            at,
            businessDay());

        var movements = ReturnStockReversal.Of(stockLedger, original.Uid);
        // Each product is looked up once however many movements it has; products not found are
        // simply left out of the map for the check to judge.
        var stocked = new Dictionary<Guid, StockedProduct>();
        foreach (var movement in movements)
        {
            if (!stocked.ContainsKey(movement.ProductUid))
            {
                var product = products.Find(movement.ProductUid);
                if (product is { } found)
                {
                    stocked[movement.ProductUid] = found;
                }
            }
        }

        var plan = new ReturnVoidPlan(
            record,
            original,
            movements,
            stocked,
            dependencies.NegativeStock());

        // The check sees the whole plan, stock and policy included, and a refusal returns its
        // verdict and figures with no record and nothing written.
        var refusal = dependencies.Source.Check(plan);
        if (refusal is { } refused)
        {
            return new ReturnVoidOutcome(refused.Verdict, null, refused.Detail, refused.Available);
        }

        // The race can still lose after the check. Writing throws and commits
        // nothing — the refusal is the outcome, never an exception.
        try
        {
            // The write commits the record and the whole stock reversal together or not at all, so
            // a refusal caught below leaves stock untouched.
            await dependencies.Writer.WriteAsync(plan, cancellationToken).ConfigureAwait(false);
        }
        catch (ReturnVoidRefusedException race)
        {
            // A refusal raised while writing is turned into the same outcome shape as the check's,
            // never rethrown.
            return new ReturnVoidOutcome(race.Verdict, null, race.Detail, race.Available);
        }

        // What must go back to the customer, carried on the outcome so the receipt
        // stating how it is repaid never has to ask the domain a second time.
        var refundable = Money.Zero(currency);
        // Only settlements of the Refund class count: two refunds of 10.00 and 5.00 give 15.00;
        // none gives zero in the operation's currency.
        foreach (var settlement in returns.SettlementOf(original.Uid))
        {
            if (settlement.MethodClass == PaymentBehaviourClass.Refund)
            {
                refundable += settlement.Amount;
            }
        }

        // The record is returned only on success; every refusal carries null.
        return new ReturnVoidOutcome(ReturnVoidVerdict.Voided, record, string.Empty, null, refundable);
    }

    private static ReturnVoidOutcome Refused(ReturnVoidVerdict verdict) =>
        new(verdict, null, string.Empty, null);
}
