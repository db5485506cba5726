/*
 * Validates and prices a customer return made without a receipt, then assembles the return
 * document, settlement rows, restock entries and write context that a later step persists. Prepare
 * checks the request in a fixed order and stops at the first failure with an outcome carrying a
 * verdict, and for line-level failures the offending line index. Controls compares the totals and
 * quantities against the no-receipt policy and the products sold in a lookback window, and both
 * Prepare and StaleApproval use it to work out which approvals are needed. A review-only call
 * stops after the line checks and returns just those approval facts. Replay looks up an already
 * stored return by its client key.
 */
using System.Collections.ObjectModel;
using TalroVia.Application.Customers;
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Quantities;
using TalroVia.Core.Sync;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

internal sealed class NoReceiptPreparation
{
    /// <summary>
    /// With no original sale, the refund plan is built from an empty payment list and an empty map
    /// of earlier refunds.
    /// </summary>
    private static readonly IReadOnlyList<RefundSource> NoPayments = Array.Empty<RefundSource>();
    private static readonly IReadOnlyDictionary<Guid, long> NothingRefundedBefore =
        ReadOnlyDictionary<Guid, long>.Empty;

    private readonly IReturnStore returns;
    private readonly IPartyLedgerStore ledger;
    private readonly IStockedProductQuery products;
    private readonly IStockPositionQuery positions;
    private readonly IProductNameQuery names;
    /// <summary>
    /// Returns the money held in the drawer of the given session; it is only called when a session
    /// is open.
    /// </summary>
    private readonly Func<Guid, Money> drawer;
    private readonly Func<Guid> openSession;
    private readonly Func<(Guid, NumberingSeries)> series;
    private readonly Func<BusinessDayCalendar> calendar;
    private readonly Func<RefundMethod> cashMethod;
    private readonly Func<string> reasons;
    private readonly Func<Guid> quarantineLocation;
    private readonly IIdGenerator ids;
    private readonly IClock clock;
    private readonly Func<DateOnly> businessDay;
    private readonly Func<Guid> location;
    private readonly Currency currency;

    private readonly IRefundPolicySource policy;
    private readonly NoReceiptDependencies extra;

    internal NoReceiptPreparation(IReturnStore returnStore, IPartyLedgerStore partyLedger,
        IStockedProductQuery stockedProducts, IStockPositionQuery stockPositions,
        IProductNameQuery productNames, Func<Guid, Money> drawerHolds, Func<Guid> session,
        Func<(Guid, NumberingSeries)> numbering, Func<BusinessDayCalendar> businessCalendar,
        Func<RefundMethod> cash, Func<string> returnReasons, Func<Guid> quarantine,
        IIdGenerator idGenerator, IClock effectiveClock, Func<DateOnly> today,
        Func<Guid> sellableLocation, Currency businessCurrency, IRefundPolicySource refundPolicy,
        NoReceiptDependencies dependencies)
    {
        returns = returnStore;
        ledger = partyLedger;
        products = stockedProducts;
        positions = stockPositions;
        names = productNames;
        drawer = drawerHolds;
        openSession = session;
        series = numbering;
        calendar = businessCalendar;
        cashMethod = cash;
        reasons = returnReasons;
        quarantineLocation = quarantine;
        ids = idGenerator;
        clock = effectiveClock;
        businessDay = today;
        location = sellableLocation;
        currency = businessCurrency;
        policy = refundPolicy;
        extra = dependencies;
    }

    /// <summary>
    /// Aggregates the wanted quantity per product and checks it against sales in the lookback
    /// window. It combines that with the actor's permission, the return total and the actor's
    /// running no-receipt value for the day to produce the approval reasons and the facts shown to
    /// an approver.
    /// </summary>
    internal (NoReceiptApprovalReasons Reasons, NoReceiptApprovalFacts Facts, List<NoReceiptWanted> Wanted)
        Controls(UserActor actor, IReadOnlyList<(NoReceiptLine Line, string Name)> lines, Money total,
            NoReceiptPolicy rules)
    {
        var facts = extra.Facts;
        var day = businessDay();
        // The actor's no-receipt value and count already recorded for the current business day.
        var (dayValue, count) = facts.DayOf(actor.UserUid, day);
        var wanted = new Dictionary<Guid, long>();
        var named = new Dictionary<Guid, string>();
        foreach (var (line, name) in lines)
        {
            // Quantities are summed per product in base scaled units, so two lines of 2 and 3 base
            // units for one product give 5.
            wanted[line.ProductUid] =
                wanted.GetValueOrDefault(line.ProductUid) + line.Quantity.ToBase().ScaledUnits;
            named[line.ProductUid] = name;
        }

        var excess = new List<NoReceiptOverSold>();
        if (rules.SoldCheck && wanted.Count > 0)
        {
            // The window starts LookbackDays before the business day. With SoldCheck off or no
            // lines, the excess list stays empty.
            var since = day.AddDays(-rules.LookbackDays);
            var sold = facts.SoldNotReturned(wanted.Keys.ToArray(), since);
            foreach (var (product, quantity) in wanted)
            {
                // A negative sold figure counts as zero. For example, wanted 5 against 3 sold adds
                // an entry recording 5 wanted and 3 sold.
                var already = Math.Max(0L, sold.GetValueOrDefault(product));
                if (quantity > already)
                {
                    excess.Add(new NoReceiptOverSold(product, named[product], quantity, already));
                }
            }
        }

        // An empty excess list leaves only the permission, limit and day-value tests to decide the
        // reasons.
        var reasonsFound = NoReceiptControls.Needed(
            actor.Permissions.Has(Permissions.SalesReturnNoInvoice), rules, total, dayValue, excess.Count > 0);
        var checkedFacts = new NoReceiptApprovalFacts(
            reasonsFound, total, dayValue, count, rules.PerReturnLimit, rules.PerDayLimit, excess);
        return (reasonsFound, checkedFacts,
            wanted.Select(pair => new NoReceiptWanted(pair.Key, pair.Value)).ToList());
    }

    internal NoReceiptPrepared Prepare(UserActor actor, NoInvoiceReturn request,
        Money? replacementTotal, bool reviewOnly = false)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var zero = Money.Zero(currency);

        // Builds a refusal outcome with zero amounts, no document or rows, and optionally the
        // failing line index and today's price.
        NoReceiptPrepared Refuse(ReturnVerdict verdict, int lineIndex = -1, Money todays = default) =>
            new(new ReturnOutcome(verdict, null, default, zero, default)
                {
                    LineIndex = lineIndex,
                    TodaysPrice = todays,
                },
                null, Array.Empty<ReturnSettlement>(), Array.Empty<ReturnRestock>(),
                default, zero, zero, zero, null, null);

        // Without the no-receipt dependencies the feature is treated as not offered.
        if (extra is null)
        {
            return Refuse(ReturnVerdict.NoReceiptNotOffered);
        }

        // This local no-receipt policy hides the refund-policy field, which is read further down
        // as this.policy.
        var policy = extra.Policy.Current;
        if (!policy.IsOffered)
        {
            return Refuse(ReturnVerdict.NoReceiptNotOffered);
        }

        // Null and empty line lists are both refused.
        if (request.Lines is not { Count: > 0 })
        {
            return Refuse(ReturnVerdict.NothingSelected);
        }

        // The customer must exist and have a non-blank name. A phone number is required and is
        // checked separately.
        if (request.CustomerUid == Guid.Empty
            || extra.Customer(request.CustomerUid) is not { } party
            || party.Name.Trim().Length == 0)
        {
            return Refuse(ReturnVerdict.CustomerRequired);
        }

        if (party.Phone.Trim().Length == 0)
        {
            return Refuse(ReturnVerdict.CustomerNeedsPhone);
        }

        // Any refund mode other than Cash is treated as store credit.
        var mode = request.Refund == RefundMode.Cash
            ? RefundMode.Cash
            : RefundMode.StoreCredit;
        // Review-only calls skip the cash and store-credit availability checks, so creditMethod
        // stays null for them.
        if (!reviewOnly && mode == RefundMode.Cash && !policy.AllowsCash)
        {
            return Refuse(ReturnVerdict.MoneyBackNotOffered);
        }

        RefundMethod? creditMethod = null;
        if (!reviewOnly && mode == RefundMode.StoreCredit)
        {
            if (extra.StoreCredit() is not { } credit)
            {
                return Refuse(ReturnVerdict.StoreCreditUnavailable);
            }

            creditMethod = credit;
        }

        // The configured return reasons are used to map each line's reason to a disposition.
        var reason = reasons();
        var holder = openSession();
        var restockLocation = location();

        var restock = new List<ReturnRestock>(request.Lines.Count);
        var byLine = new List<ReturnLine>(request.Lines.Count);
        var named = new List<(NoReceiptLine Line, string Name)>(request.Lines.Count);
        Money net = zero;
        var day = businessDay();
        Guid? quarantine = null;
        // The quarantine location is fetched at most once, on first need, and then cached.
        Guid QuarantineId() => quarantine ??= quarantineLocation();

        for (var i = 0; i < request.Lines.Count; i++)
        {
            var entered = request.Lines[i];

            if (entered.Reason is null || entered.Reason.Trim().Length == 0)
            {
                return Refuse(ReturnVerdict.ReasonRequired, i);
            }

            if (SaleReturnReasons.DispositionFor(reason, entered.Reason) is not { } disposition)
            {
                return Refuse(ReturnVerdict.ReasonNotConfigured, i);
            }

            // A zero or negative quantity is refused with ExceedsRemaining.
            if (entered.Quantity.ScaledUnits <= 0)
            {
                return Refuse(ReturnVerdict.ExceedsRemaining, i);
            }

            // The stated price must be positive and in the business currency.
            if (entered.UnitPrice.Currency != currency || entered.UnitPrice.ScaledUnits <= 0)
            {
                return Refuse(ReturnVerdict.PriceNotStated, i);
            }

            if (products.Find(entered.ProductUid) is not { } product)
            {
                return Refuse(ReturnVerdict.UnknownProduct, i);
            }

            // Products that capture serial numbers are refused here.
            if (product.SerialCaptureMode != SerialCaptureMode.Off)
            {
                return Refuse(ReturnVerdict.SerialNeedsBuyback, i);
            }

            // Today's price for the product, pack level and customer is the ceiling for the stated
            // price.
            var fee = extra.Pricing.Quote(entered.ProductUid, entered.PackLevelUid, request.CustomerUid);
            if (fee.Verdict != LinePricingVerdict.Priced)
            {
                return Refuse(ReturnVerdict.NoPriceToday, i);
            }

            if (entered.UnitPrice.ScaledUnits > fee.TodaysUnitPrice.ScaledUnits)
            {
                return Refuse(ReturnVerdict.PriceAboveToday, i, fee.TodaysUnitPrice);
            }

            // Service and non-stocked products, and write-off dispositions, carry no stock value.
            // They get no restock row, and their line's location stays empty.
            var service = product.Type is ProductType.Service or ProductType.NonStocked;
            var valued = !service && disposition != ReturnDisposition.WriteOff;
            Guid? batchUid = null;
            var location = Guid.Empty;

            if (valued)
            {
                location = disposition == ReturnDisposition.Quarantine ? QuarantineId() : restockLocation;

                // For consignment-tracked products, a given batch must exist and belong to this
                // product. An expired batch, or no batch at all, sends the goods to quarantine.
                if (product.TracksConsignments)
                {
                    if (entered.BatchUid is { } batchGiven)
                    {
                        if (extra.Batches?.Find(batchGiven) is not { } batch
                            || batch.ProductUid != entered.ProductUid)
                        {
                            return Refuse(ReturnVerdict.UnknownLot, i);
                        }

                        batchUid = batch.Uid;
                        if (batch.ExpiresOn is { } expires && expires < day)
                        {
                            location = QuarantineId();
                            disposition = ReturnDisposition.Quarantine;
                        }
                    }
                    else
                    {
                        location = QuarantineId();
                        disposition = ReturnDisposition.Quarantine;
                    }
                }
            }

            Money restockValue = zero;
            if (valued)
            {
                // The unit cost is read at the sellable location even when the goods go to
                // quarantine. A missing or non-positive cost refuses the line.
                if (AdjustmentValuation.UnitCostOf(products, positions, entered.ProductUid, restockLocation)
                        is not { } unit
                    || unit.ScaledUnits <= 0)
                {
                    return Refuse(ReturnVerdict.CostUnknown, i);
                }

                restockValue = unit.Multiply(entered.Quantity.Unit.FactorToBase);
            }

            // The amount owed follows the unit price entered for the line.
            var proportion = ReturnProportion.OfStatedPrice(entered.Quantity, entered.UnitPrice);
            // The tax is indicative and is computed from the stated unit price and quantity.
            var tax = extra.Pricing.IndicativeTax(
                entered.ProductUid, entered.PackLevelUid, entered.Quantity, entered.UnitPrice);
            var productName = names.NameOf(entered.ProductUid);

            // Lines are numbered from 1 and reference no original sale line. The line counts as in
            // a pack when the entered unit's factor to the product unit is above 1.
            byLine.Add(new ReturnLine(
                ids.NewId(), i + 1, Guid.Empty, entered.ProductUid, productName,
                entered.Quantity, entered.UnitPrice, zero, zero, proportion, proportion,
                valued, disposition, valued ? location : Guid.Empty)
            {
                Reason = entered.Reason.Trim(),
                InPack = PackFactor.Of(entered.Quantity.Unit, product.ProductUnit) > 1,
                UnitFactor = PackFactor.Of(entered.Quantity.Unit, product.ProductUnit),
                PriceCap = fee.TodaysUnitPrice,
                TaxGroupUid = fee.TaxGroupUid,
                TaxRateBasisPoints = fee.TaxRateBasisPoints,
                IndicativeTax = tax,
                BatchUid = batchUid,
            });

            if (valued)
            {
                restock.Add(new ReturnRestock(
                    entered.ProductUid, location, entered.Quantity, restockValue, batchUid, null));
            }

            named.Add((entered, productName));
            // The return total is the sum of each line's amount at its stated price.
            net += proportion;
        }

        var total = net;

        // A review reports only the approval facts for the total. No refund plan, approvals or
        // document are produced.
        if (reviewOnly)
        {
            var reviewFacts = Controls(actor, named, total, policy).Facts;
            return new NoReceiptPrepared(
                null, null, Array.Empty<ReturnSettlement>(), Array.Empty<ReturnRestock>(),
                default, zero, total, zero, null, reviewFacts);
        }

        // The replacement total is clamped to zero or more and then capped at the return total.
        // For a total of 500, a replacement of 300 applies 300 and refunds 200. A replacement of
        // 800 applies 500 and refunds 0.
        var intended = replacementTotal is { } replacingWith
            ? Math.Max(0L, replacingWith.ScaledUnits)
            : 0L;
        var applied = Money.FromScaledUnits(Math.Min(total.ScaledUnits, intended), currency);
        var toRefund = total - applied;

        // The customer's outstanding balance goes into the plan, and the plan's SettledToKhata
        // amount is later recorded on the document.
        var position = ledger.BalanceOf(request.CustomerUid, PartyKind.Customer);
        var outstanding = position.Outstanding;

        var refundMethod = cashMethod();
        var plan = RefundPlan.For(
            toRefund, outstanding, mode, NoPayments, NothingRefundedBefore, refundMethod, ids,
            Guid.Empty, creditMethod, null);
        // The separate refund policy may refuse the planned mode or amounts.
        var refundPolicy = this.policy.Current;
        if (RefundPolicyGuard.Refuse(refundPolicy, mode, plan) is { } refused)
        {
            return Refuse(refused);
        }

        DateTimeOffset? expiresAt = null;
        // A credit expiry is resolved only when store credit is actually paid out.
        if (creditMethod is not null && plan.Refunded.ScaledUnits > 0)
        {
            if (RefundPolicyGuard.ResolveExpiry(
                    request.StoreCreditExpiry, refundPolicy, day, calendar(), out expiresAt) is { } expired)
            {
                return Refuse(expired);
            }
        }

        // Without an open session the held amount is zero and the drawer check is skipped.
        // Otherwise, planned cash above the held amount is refused and the held amount is
        // reported.
        var held = holder == Guid.Empty ? zero : drawer(holder);
        if (holder != Guid.Empty && plan.Cash.ScaledUnits > held.ScaledUnits)
        {
            return new NoReceiptPrepared(
                new ReturnOutcome(ReturnVerdict.DrawerCannotCover, null, default, held, default), null,
                Array.Empty<ReturnSettlement>(), Array.Empty<ReturnRestock>(), default, zero, zero, zero,
                null, null);
        }

        var controls = Controls(actor, named, total, policy);
        var approval = controls.Reasons;
        var facts = controls.Facts;
        var wanted = controls.Wanted;

        bool approved = false;
        // When approval reasons exist, a missing approver returns the facts to show. A named
        // approver must be attested, and approving one's own request gets its own verdict.
        if (approval != NoReceiptApprovalReasons.None)
        {
            if (request.ApprovedBy is not { } granter)
            {
                return new NoReceiptPrepared(
                    new ReturnOutcome(ReturnVerdict.NoReceiptNeedsApproval, null, default, held, default)
                    {
                        NoReceipt = facts,
                    },
                    null, Array.Empty<ReturnSettlement>(), Array.Empty<ReturnRestock>(),
                    default, zero, zero, zero, null, null);
            }

            var attested = extra.Approvals.Check(
                actor, granter, ApprovableOperation.ReturnWithoutReceipt,
                Permissions.ApproveReturnNoInvoice, 0L);
            if (attested != ApprovalAttestationVerdict.Honoured)
            {
                return Refuse(attested == ApprovalAttestationVerdict.SelfApproval
                    ? ReturnVerdict.ApproverIsRequester
                    : ReturnVerdict.ApproverNotEntitled);
            }

            approved = true;
        }

        // Without an attested approval, a positive refund needs the SalesRefund permission with a
        // limit that covers the cash amount. Actors without explicit limits are treated as not
        // holding it. A request naming an approver skips this branch.
        if (plan.Refunded.ScaledUnits > 0 && !approved)
        {
            if (request.ApprovedBy is null)
            {
                if (!actor.Permissions.Has(Permissions.SalesRefund))
                {
                    return new NoReceiptPrepared(
                        new ReturnOutcome(ReturnVerdict.RefundNotPermitted, null, default,
                            held, default),
                        null, Array.Empty<ReturnSettlement>(), Array.Empty<ReturnRestock>(),
                        default, zero, zero, zero, null, null);
                }

                var limit = actor.Permissions is IPermissionLimits exact
                    ? exact.LimitFor(Permissions.SalesRefund)
                    : PermissionLimit.NotHeld;
                if (!limit.Permits(plan.Cash.ScaledUnits))
                {
                    return new NoReceiptPrepared(
                        new ReturnOutcome(
                            ReturnVerdict.RefundNeedsApproval, null, default, held, plan.Cash),
                        null, Array.Empty<ReturnSettlement>(), Array.Empty<ReturnRestock>(),
                        default, zero, zero, zero, null, null);
                }
            }
        }

        // Any exchange credit comes first as row 1. The plan's rows are then renumbered after it,
        // so one exchange row and two plan rows become rows 1, 2 and 3.
        var lines = new List<ReturnSettlement>();
        if (applied.ScaledUnits > 0)
        {
            lines.Add(new ReturnSettlement(
                ids.NewId(), 1, ExchangeCredit.MethodUid,
                extra.ExchangeCreditName(), ExchangeCredit.Class,
                applied, string.Empty, ExchangeCredit.AccountCode));
        }

        foreach (var owed in plan.Settlement)
        {
            lines.Add(owed with { LineNo = lines.Count + 1 });
        }

        var now = clock.Effective;
        var (seriesUid, numbering) = series();
        // The paid figure is the exchange credit plus the planned refund.
        var document = new ReturnDocument(
            ids.NewId(), string.Empty, Guid.Empty, string.Empty, request.CustomerUid, party.Name.Trim(),
            TakeReturnOperation.DocumentReason(byLine, string.Empty), byLine, total, zero,
            plan.SettledToKhata, applied + plan.Refunded, now, true)
        {
            // No receipt means no invoice to reference.
            TaxTreatment = "no_reference_invoice",
            IdempotencyKey = request.IdempotencyKey,
        };

        OpenOperation? entry = null;
        // A journal entry is opened only for a pure return whose settlement pays into store
        // credit. A missing journal leaves it null.
        if (replacementTotal is null
            && creditMethod is { } credited
            && plan.Settlement.Any(row => row.MethodUid == credited.Uid))
        {
            entry = extra.Journal?.Open(extra.DeviceOrdinal, OplogEntityKind.SalesReturn, now);
        }

        // The operation code is "exchange" when a replacement total is given. Otherwise it is the
        // mode's refund code when something is refunded, else empty.
        var context = new ReturnWriteContext(
            holder, restockLocation, seriesUid, numbering, now, calendar(), actor.UserUid,
            request.ApprovedBy ?? Guid.Empty,
            replacementTotal is not null ? "exchange" : plan.Refunded.ScaledUnits > 0 ? RefundPlan.CodeFor(mode) : string.Empty,
            day, creditMethod?.Uid ?? Guid.Empty, expiresAt, request.CustomerUid, entry)
        {
            NoReceipt = new NoReceiptWrite(policy, actor.Permissions.Has(Permissions.SalesReturnNoInvoice), approved, wanted),
        };

        // The drawer figure returned is what remains after the planned cash leaves it.
        return new NoReceiptPrepared(
            null, document, lines, restock, context,
            held - plan.Cash, total, applied, entry, null);
    }

    /// <summary>
    /// Rebuilds the approval facts for an already prepared return, using the current no-receipt
    /// policy and fresh product names, and reports that approval is needed.
    /// </summary>
    internal ReturnOutcome StaleApproval(UserActor actor, NoInvoiceReturn request,
        NoReceiptPrepared prepared, Money held)
    {
        var policy = extra.Policy.Current;
        var named = new List<(NoReceiptLine Line, string Name)>();
        named.AddRange(request.Lines.Select(line => (line, names.NameOf(line.ProductUid))));
        var facts = Controls(
            actor, new ReadOnlyCollection<(NoReceiptLine, string Name)>(named),
            prepared.Total, policy).Facts;
        return new ReturnOutcome(ReturnVerdict.NoReceiptNeedsApproval, null, default, held, default)
        {
            NoReceipt = facts,
        };
    }

    /// <summary>
    /// An empty key never matches a stored return.
    /// </summary>
    internal ReturnDocument? Replay(Guid key) =>
        key == Guid.Empty ? null : returns.FindByClientKey(key);
}
