using TalroVia.Application.Customers;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Sales;

/// <summary>
/// Voids a finalised sale: the voided copy is written with its reason, and the sale's stock,
/// money and customer debt are reversed by the writer in one act.
/// </summary>
/// <remarks>
/// A sale with a live return, a sale that replaced another by exchange, or one already voided cannot be
/// voided; a void needs an open cash session and is flagged when the sale was taken in an earlier one.
/// Nothing is written while any check refuses.
/// </remarks>
public sealed class VoidSaleOperation : GuardedOperation<SaleVoid, SaleVoidOutcome>
{
    private readonly IReturnStore returns;
    private readonly IVoidDocumentWriter writer;
    private readonly ISaleHistoryStore sales;
    private readonly IPartyLedgerStore ledger;
    private readonly Func<Guid> openSession;
    private readonly IIdGenerator ids;
    private readonly IClock clock;
    private readonly Func<DateOnly> businessDay;
    private readonly Guid branch;
    private readonly Guid register;
    private readonly Currency currency;

    internal VoidSaleOperation(
        IReturnStore returns,
        IVoidDocumentWriter writer,
        ISaleHistoryStore sales,
        IPartyLedgerStore ledger,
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
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(openSession);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(businessDay);

        this.returns = returns;
        this.writer = writer;
        this.sales = sales;
        this.ledger = ledger;
        this.openSession = openSession;
        this.ids = ids;
        this.clock = clock;
        this.businessDay = businessDay;
        branch = branchUid;
        // No register is recorded as the empty uid, so the record always carries a value.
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
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Sale;

    /// <inheritdoc />
    protected override async Task<SaleVoidOutcome> ExecuteAsync(
        UserActor actor, SaleVoid request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // A null or whitespace-only reason counts as none and is refused before anything is looked up.
        var reason = (request.Reason ?? string.Empty).Trim();
        if (reason.Length == 0)
        {
            return Refused(VoidVerdict.ReasonRequired);
        }

        var sale = sales.Find(request.SaleUid);
        if (sale is null)
        {
            return Refused(VoidVerdict.UnknownSale);
        }

        // Checked in this order, so a sale that is both voided and returned reports only the void.
        if (returns.VoidOf(request.SaleUid) is not null)
        {
            return Refused(VoidVerdict.AlreadyVoided);
        }

        if (returns.LiveForSale(request.SaleUid).Count > 0)
        {
            return Refused(VoidVerdict.PartlyReturned);
        }

        // A sale that is the replacement half of an exchange is undone through the exchange's return.
        if (returns.ExchangedInto(request.SaleUid) is not null)
        {
            return Refused(VoidVerdict.IsExchange);
        }

        // The refund leaves a drawer, so a void never starts a session of its own.
        var session = openSession();
        if (session == Guid.Empty)
        {
            return Refused(VoidVerdict.NoOpenSession);
        }

        var summary = sale.Summary;
        // A sale taken outside any session is not held to the session it was taken in.
        var outsideSession = summary.SessionUid != Guid.Empty && summary.SessionUid != session;
        var record = new VoidRecord(
            ids.NewId(),
            branch,
            register,
            session,
            summary.Uid,
            summary.BusinessNumber,
            reason,
            actor.UserUid,
            request.ApprovedBy ?? Guid.Empty,
            outsideSession,
            summary.Total,
            clock.Effective,
            businessDay());

        // The customer half credits back what the bill charged the customer's khata, up to its total;
        // a walk-in carries none.
        var context = SaleCorrection.CustomerHalf(summary.CustomerUid, summary.Total);
        try
        {
            await writer.WriteAsync(record, context, cancellationToken).ConfigureAwait(false);
        }
        catch (TradeInVoidRefusedException refused)
        {
            // A traded device that cannot go back refuses the whole void; nothing was committed.
            return new SaleVoidOutcome(refused.Verdict, null, refused.Device);
        }

        // With the bill's debt taken off, a customer who had already paid it is now owed.
        Money? credit = null;
        if (summary.CustomerUid != Guid.Empty)
        {
            var balance = ledger.BalanceOf(summary.CustomerUid, PartyKind.Customer);
            if (balance.Direction == BalanceDirection.ShopOwes)
            {
                credit = balance.Amount;
            }
        }

        return new SaleVoidOutcome(VoidVerdict.Voided, record, string.Empty, credit);
    }

    /// <summary>Every refusal carries no record and no credit.</summary>
    private static SaleVoidOutcome Refused(VoidVerdict verdict) => new(verdict, null, string.Empty);
}
