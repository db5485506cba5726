namespace TalroVia.Application.Sales;

using TalroVia.Application.Customers;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Quantities;
using TalroVia.Core.Time;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Sales;

/// <summary>
/// Plans an exchange — prepared and judged but NOT posted: every refusable condition is judged first on one
/// consistent view of the original, through the same preparation and window judgement a plain return uses.
/// </summary>
public sealed class PlanExchangeOperation : GuardedOperation<NewExchange, ExchangeOutcome>
{
    private readonly TakeReturnOperation take;
    private readonly IReturnStore returns;
    private readonly IPartyLedgerStore ledger;
    private readonly Func<Guid, Money> drawer;
    private readonly Func<(Guid DeviceUid, NumberingSeries Series)> series;
    private readonly Func<BusinessDayCalendar> calendar;
    private readonly Func<RefundMethod> cashMethod;
    private readonly Func<IReadOnlyList<RefundMethod>> refundMethods;
    private readonly Func<RefundMethod?> storeCreditMethod;
    private readonly Func<string> exchangeCreditName;
    private readonly IIdGenerator ids;
    private readonly IClock clock;
    private readonly Func<DateOnly> businessDay;
    private readonly Func<Guid> location;
    private readonly Currency currency;
    private readonly IRefundPolicySource policy;

    internal PlanExchangeOperation(
        TakeReturnOperation take,
        IReturnStore returns,
        IPartyLedgerStore ledger,
        Func<Guid, Money> drawer,
        Func<(Guid DeviceUid, NumberingSeries Series)> series,
        Func<BusinessDayCalendar> calendar,
        Func<RefundMethod> cashMethod,
        Func<IReadOnlyList<RefundMethod>> refundMethods,
        Func<RefundMethod?> storeCreditMethod,
        Func<string> exchangeCreditName,
        IIdGenerator ids,
        IClock clock,
        IAuditWriter audit,
        Func<DateOnly> businessDay,
        Func<Guid> location,
        Guid branchUid,
        Guid? registerUid,
        Currency currency,
        IRefundPolicySource policy)
        : base(audit, branchUid, registerUid)
    {
        this.take = take;
        this.returns = returns;
        this.ledger = ledger;
        this.drawer = drawer;
        this.series = series;
        this.calendar = calendar;
        this.cashMethod = cashMethod;
        this.refundMethods = refundMethods;
        this.storeCreditMethod = storeCreditMethod;
        this.exchangeCreditName = exchangeCreditName;
        this.ids = ids;
        this.clock = clock;
        this.businessDay = businessDay;
        this.location = location;
        this.currency = currency;
        this.policy = policy;
    }

    /// <inheritdoc/>
    protected override PermissionKey RequiredPermission => Permissions.SalesReturn;

    /// <inheritdoc/>
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc/>
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc/>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.ReturnDocument;

    /// <inheritdoc/>
    protected override Task<ExchangeOutcome> ExecuteAsync(
        UserActor actor, NewExchange request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        var zero = Money.Zero(currency);

        // Everything judged, in order: lines, reason, duplicates — then the whole taken set judged together.
        var judged = take.Prepare(request.SaleUid, request.Lines, request.Reason);
        if (judged.Refusal is { } stop)
        {
            return Task.FromResult(new ExchangeOutcome(stop.Verdict, null, zero, zero, zero,
                stop.RemainingOnLine, stop.DrawerHolds, default));
        }

        var original = judged.Original;
        var judgement = take.JudgeWindow(actor, original, request.WindowApprovedBy);
        if (judgement.Refusal is { } windowStop)
        {
            return Task.FromResult(new ExchangeOutcome(
                windowStop, null, zero, zero, zero,
                new(), zero, default)
            { Window = judgement.Facts });
        }

        var takenGross = judged.Goods + judged.Tax;

        // The REFUND NEVER EXCEEDS the replacement: the replacement covers as much of the taken gross as its own
        // total allows, and only what is left over is a difference to pay back.
        var combinedMinorUnits = Math.Max(0L, request.ReplacementTotal.ScaledUnits);
        var refundableGross = Money.FromScaledUnits(
            Math.Min(takenGross.ScaledUnits, combinedMinorUnits),
            currency);
        var difference = takenGross - refundableGross;

        var settings = policy.Current;

        // Money back is not always the policy: a difference the shop may not pay out is held as store credit
        // when store credit is allowed.
        var refund = request.Refund;
        if (difference.ScaledUnits > 0 && !settings.AllowMoneyBack
            && settings.AllowStoreCredit && refund != RefundMode.StoreCredit)
        {
            refund = RefundMode.StoreCredit;
        }

        RefundMethod? creditMethod = null;
        var creditHolder = request.StoreCreditCustomerUid != Guid.Empty
            ? request.StoreCreditCustomerUid
            : original.Summary.CustomerUid;

        // A difference held as store credit needs the store-credit method; without one the exchange is refused.
        if (difference.ScaledUnits > 0 && refund == RefundMode.StoreCredit)
        {
            if (storeCreditMethod() is { } found)
            {
                creditMethod = found;
            }
            else
            {
                return Task.FromResult(new ExchangeOutcome(
                    ReturnVerdict.StoreCreditUnavailable, null, takenGross,
                    zero, zero, new(), zero, default));
            }
        }

        // The original customer's outstanding balance, read once; a sale without a customer has none.
        var customerOutstanding = original.Summary.CustomerUid != Guid.Empty
            ? ledger.BalanceOf(original.Summary.CustomerUid, PartyKind.Customer).Outstanding
            : zero;

        // The refund plan for the difference, against what the sale was paid with and what was already refunded.
        var methods = refundMethods();
        var plan = RefundPlan.For(
            difference, customerOutstanding, refund,
            RefundPlan.PaidWith(original.Payments, methods),
            returns.RefundedByMethod(request.SaleUid),
            cashMethod(), ids, request.RefundMethodUid,
            creditMethod, methods);

        // The per-sale ceilings are judged on the same artefact the refund would be built from.
        if (RefundPolicyGuard.Refuse(settings, refund, plan) is { } exceeded)
        {
            return Task.FromResult(new ExchangeOutcome(
                exceeded, null, takenGross, zero, zero, new(), zero, default));
        }

        // A credit expiry is only resolved while store credit is actually being granted, and judged here rather
        // than left to arrive inside the posting operation.
        DateTimeOffset? creditExpires = null;
        if (creditMethod is not null && plan.Refunded.ScaledUnits > 0)
        {
            if (RefundPolicyGuard.ResolveExpiry(request.StoreCreditExpiry, settings,
                    businessDay(), calendar(), out creditExpires) is { } expiryRefused)
            {
                return Task.FromResult(new ExchangeOutcome(
                    expiryRefused, null, takenGross,
                    zero, zero, new(), zero, default));
            }
        }

        // A cash refund is drawn from the session's drawer, and a larger one than the drawer holds is refused.
        // Without a session there is no drawer to check.
        var drawnSoFar = judged.Session == Guid.Empty ? Money.Zero(currency) : drawer(judged.Session);
        if (judged.Session != Guid.Empty && plan.Cash.ScaledUnits > drawnSoFar.ScaledUnits)
        {
            return Task.FromResult(new ExchangeOutcome(
                ReturnVerdict.DrawerCannotCover, null, takenGross, plan.Refunded,
                plan.SettledToKhata, new(), drawnSoFar, default));
        }

        // Money back needs refund authority: without an approval the actor must hold the refund permission and
        // a limit that covers the cash paid out.
        if (plan.Refunded.ScaledUnits > 0)
        {
            if (request.ApprovedBy is null
                && !actor.Permissions.Has(Permissions.SalesRefund))
            {
                return Task.FromResult(new ExchangeOutcome(
                    ReturnVerdict.RefundNotPermitted, null, takenGross,
                    plan.Refunded, plan.SettledToKhata, new(), drawnSoFar, default));
            }

            if (request.ApprovedBy is null)
            {
                var limit = actor.Permissions is IPermissionLimits caps
                    ? caps.LimitFor(Permissions.SalesRefund)
                    : PermissionLimit.NotHeld;
                if (!limit.Permits(plan.Cash.ScaledUnits))
                {
                    return Task.FromResult(new ExchangeOutcome(
                        ReturnVerdict.RefundNeedsApproval, null, takenGross,
                        plan.Refunded, plan.SettledToKhata, new(), drawnSoFar, plan.Cash));
                }
            }
        }

        // The part of the taken value the replacement covers is settled through the exchange's own credit row.
        var settlement = new List<ReturnSettlement>();
        if (refundableGross.ScaledUnits > 0)
        {
            settlement.Add(new(ids.NewId(), 1, ExchangeCredit.MethodUid, exchangeCreditName(),
                ExchangeCredit.Class, refundableGross, string.Empty, ExchangeCredit.AccountCode));
        }

        // The plan's own settlement rows follow, numbered on.
        foreach (var part in plan.Settlement)
        {
            settlement.Add(part with { LineNo = settlement.Count + 1 });
        }

        var moment = clock.Effective;
        var keyed = series();
        var returnDocument = new ReturnDocument(
            ids.NewId(), string.Empty,
            original.Summary.Uid, original.Summary.BusinessNumber,
            original.Summary.CustomerUid, original.Summary.CustomerName,
            TakeReturnOperation.DocumentReason(judged.Lines, request.Reason),
            judged.Lines, judged.Goods, judged.Tax,
            plan.SettledToKhata,
            refundableGross + plan.Refunded, moment,
            false)
        {
            // A repeated request must replay, never take the same worth back a second time. An exchange is its
            // own document, so its key is its own.
            IdempotencyKey = request.IdempotencyKey,
        };

        var context = new ReturnWriteContext(
            judged.Session,
            location(),
            keyed.DeviceUid,
            keyed.Series,
            moment,
            calendar(),
            actor.UserUid,
            request.ApprovedBy ?? judgement.Approver ?? Guid.Empty,
            "exchange",
            businessDay(),
            creditMethod?.Uid ?? Guid.Empty,
            creditExpires,
            creditHolder);

        // Whose authority allowed the return on the record: the window's approver, or the actor when they may
        // take a return back over the window themselves.
        var overWindowApprover = judgement.Approver
            ?? (actor.Permissions.Has(Permissions.SalesReturnOverWindow) ? actor.UserUid : Guid.Empty);

        var document = new ExchangeReturn(returnDocument, settlement, judged.Restock, context, refundableGross)
        {
            WindowCheck = new ExchangeWindowCheck(
                original.Summary.BusinessDay,
                original.Summary.BusinessNumber,
                overWindowApprover,
                actor.UserUid),
        };

        return Task.FromResult(new ExchangeOutcome(
            ReturnVerdict.Recorded,
            document,
            takenGross,
            plan.Refunded,
            plan.SettledToKhata,
            new Quantity(),
            drawnSoFar - plan.Cash,
            default));
    }
}
