/*
 * Takes a return against a completed sale and either refuses it with a verdict or writes a return
 * document. Prepare checks each requested line's reason, serial and remaining quantity, works out
 * each line's share of money, and collects restock rows. ExecuteCoreAsync runs Prepare first, then
 * the window rule, the refund plan, the refund policy, the drawer check and the caller's refund
 * limit, and then the write. A correction goes through the same path with a ReturnCorrectionBasis.
 * In that case the original return is left out of the quantity and refund figures, and only the
 * amount above what was already refunded needs approval. When store credit is settled, a journal
 * claim is opened before the write and abandoned on every failure path.
 */
using TalroVia.Application.Customers;
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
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
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>Takes a return against a completed sale: validates the returned lines
/// and their reasons, prorates the credit, plans the refund across payment
/// methods, applies the refund policy and the caller's limits, and writes the
/// return document with its restock and settlement. A return is a new document;
/// the original sale is untouched.</summary>
/// <remarks>Rules that depend on concurrent state (quantities already returned,
/// a void on the sale, the drawer balance) are read at execute time. If those
/// facts changed, the return is refused with a verdict, not an exception.</remarks>
public sealed class TakeReturnOperation : GuardedOperation<NewReturn, ReturnOutcome>
{
    private readonly IReturnStore returns;
    private readonly IReturnDocumentWriter writer;
    private readonly ISaleHistoryStore sales;
    private readonly IPartyLedgerStore ledger;
    private readonly IStockedProductQuery products;
    private readonly IStockLedgerQuery stockLedger;
    /// <summary>
    /// Takes a session uid and gives that session's drawer figure, which caps the cash a refund may
    /// draw.
    /// </summary>
    private readonly Func<Guid, Money> drawer;
    private readonly Func<Guid> openSession;
    /// <summary>
    /// Gives the numbering series uid and its value together; both are passed into the write
    /// context.
    /// </summary>
    private readonly Func<(Guid Series, NumberingSeries Value)> series;
    private readonly Func<BusinessDayCalendar> calendar;
    private readonly Func<RefundMethod> cashMethod;
    private readonly Func<IReadOnlyList<RefundMethod>> refundMethods;
    /// <summary>
    /// Gives the configured reason list that SaleReturnReasons.DispositionFor maps to a
    /// disposition.
    /// </summary>
    private readonly Func<string> reasons;
    private readonly Func<Guid> quarantineLocation;
    private readonly IIdGenerator ids;
    private readonly IClock clock;
    private readonly Func<DateOnly> businessDay;
    private readonly Func<Guid> location;
    private readonly Currency currency;
    /// <summary>
    /// Gives null when store credit cannot be built; a store-credit refund is then refused.
    /// </summary>
    private readonly Func<RefundMethod?> storeCreditMethod;
    private readonly IRefundPolicySource policy;
    /// <summary>
    /// Optional; when null, no claim is opened even for a store-credit settlement.
    /// </summary>
    private readonly OperationJournal? journal;
    private readonly int deviceOrdinal;
    /// <summary>
    /// Optional; when null, the window rule always passes and a named refund approver cannot be
    /// attested.
    /// </summary>
    private readonly ReturnWindowDependencies? returnWindow;
    /// <summary>
    /// Sets judged to true and sets matches by what ReturnSerialMatch decides. A line that IsDevice
    /// does not flag matches whatever serial is presented.
    /// </summary>
    private static void MatchReturnedUnit(SaleHistoryLine line, string presented, ref bool judged, ref bool matches)
    {
        judged = true;
        matches = !ReturnSerialMatch.IsDevice(line) || ReturnSerialMatch.Matches(line, presented);
    }

    /// <summary>
    /// Several parameters are stored under other field names: cash as cashMethod, methods as
    /// refundMethods, returnReasons as reasons, quarantine as quarantineLocation, and storeCredit
    /// as storeCreditMethod. The audit writer, branch and register go only to the base class.
    /// </summary>
    internal TakeReturnOperation(
        IReturnStore returns,
        IReturnDocumentWriter writer,
        ISaleHistoryStore sales,
        IPartyLedgerStore ledger,
        IStockedProductQuery products,
        IStockLedgerQuery stockLedger,
        Func<Guid, Money> drawer,
        Func<Guid> openSession,
        Func<(Guid Series, NumberingSeries Value)> series,
        Func<BusinessDayCalendar> calendar,
        Func<RefundMethod> cash,
        Func<IReadOnlyList<RefundMethod>> methods,
        Func<string> returnReasons,
        Func<Guid> quarantine,
        IIdGenerator ids,
        IClock clock,
        IAuditWriter audit,
        Func<DateOnly> businessDay,
        Func<Guid> location,
        Guid branchUid,
        Guid? registerUid,
        Currency currency,
        Func<RefundMethod?> storeCredit,
        IRefundPolicySource policy,
        OperationJournal? journal,
        int deviceOrdinal,
        ReturnWindowDependencies? returnWindow = null)
        : base(audit, branchUid, registerUid)
    {
        this.returnWindow = returnWindow;
        this.storeCreditMethod = storeCredit;
        this.policy = policy;
        this.journal = journal;
        this.deviceOrdinal = deviceOrdinal;
        this.returns = returns;
        this.writer = writer;
        this.sales = sales;
        this.ledger = ledger;
        this.products = products;
        this.stockLedger = stockLedger;
        this.drawer = drawer;
        this.openSession = openSession;
        this.series = series;
        this.calendar = calendar;
        cashMethod = cash;
        refundMethods = methods;
        reasons = returnReasons;
        quarantineLocation = quarantine;
        this.ids = ids;
        this.clock = clock;
        this.businessDay = businessDay;
        this.location = location;
        this.currency = currency;
    }

    protected override PermissionKey RequiredPermission => Permissions.SalesReturn;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.ReturnDocument;

    /// <summary>
    /// Builds everything a return needs without writing anything. A refusal comes back inside the
    /// ReturnPreparation, not as an exception. excludingReturnUid is handed to ReturnedScaledUnits,
    /// so a correction can leave its own earlier return out of the count.
    /// </summary>
    internal ReturnPreparation Prepare(
        Guid saleUid,
        IReadOnlyList<ReturnedLine> requestedLines,
        string reason,
        Guid excludingReturnUid = default)
    {
        Money zero = Money.Zero(currency);
        // A null header reason becomes empty, so the Trim call in the loop below has a string to
        // work on.
        reason ??= string.Empty;

        // Each refusal built here carries zero money in the operation's currency.
        ReturnPreparation Refused(ReturnVerdict verdict) => Refuse(new ReturnOutcome(verdict, null, default, zero));

        if (requestedLines is null || requestedLines.Count == 0)
        {
            return Refused(ReturnVerdict.NothingSelected);
        }

        // Validated before the write transaction: every line needs a reason (its
        // own or the header's) that the configured reason list maps to a
        // disposition.
        var configured = reasons();
        var reasonsByLine = new string[requestedLines.Count];
        var dispositions = new ReturnDisposition[requestedLines.Count];
        for (var i = 0; i < requestedLines.Count; i++)
        {
            var id = requestedLines[i];
            var own = id.Reason.Trim();
            // The line's own reason wins, and the header reason is the fallback. For example, a
            // line reason of "  " with a header of "Damaged" gives "Damaged".
            var trimmed = own.Length > 0 ? own : reason.Trim();
            if (trimmed.Length == 0) return Refused(ReturnVerdict.ReasonRequired);
            // A null disposition means the trimmed reason is not in the configured list.
            if (SaleReturnReasons.DispositionFor(configured, trimmed) is not { } disposition)
            {
                return Refused(ReturnVerdict.ReasonNotConfigured);
            }

            reasonsByLine[i] = trimmed;
            dispositions[i] = disposition;
        }

        // Each location is fetched only when at least one line needs it; otherwise it stays
        // Guid.Empty.
        var needsGoodStock = dispositions.Contains(ReturnDisposition.Sellable);
        var needsQuarantine = dispositions.Contains(ReturnDisposition.Quarantine);
        var receivingAt = needsGoodStock ? location() : Guid.Empty;
        var quarantineAt = needsQuarantine ? quarantineLocation() : Guid.Empty;

        // A Guid.Empty session later skips the drawer check and gives a receipt of zero.
        var session = openSession();
        var original = sales.Find(saleUid);
        if (original is null) return Refused(ReturnVerdict.UnknownSale);
        if (returns.VoidOf(saleUid) is not null) return Refused(ReturnVerdict.SaleVoided);

        // The stock movements the sale booked: the restock takes the cost that was
        // actually applied, falling back to the product's default purchase cost.
        var movements = stockLedger.Read(new StockLedgerQuery(null, null, null, null, null, saleUid, null, null));
        var lines = new List<ReturnLine>();
        var restock = new List<ReturnRestock>();
        var goodsTotal = zero;
        var taxTotal = zero;
        var sequence = 0;
        // Scaled units this request returns on each original line so far; added
        // to what earlier returns of the same line already recorded.
        var pending = new Dictionary<Guid, long>();
        for (var index = 0; index < requestedLines.Count; index++)
        {
            var wanted = requestedLines[index];
            var action = dispositions[index];
            // Lines that are neither sellable nor quarantined get no target location.
            var target = action switch { ReturnDisposition.Sellable => receivingAt, ReturnDisposition.Quarantine => quarantineAt, _ => Guid.Empty };
            var line = original.Lines.FirstOrDefault(each => each.Uid == wanted.SaleLineUid);
            // A line uid that is not on the sale is refused as UnknownSale.
            if (line is null) return Refused(ReturnVerdict.UnknownSale);

            // The scaled figures compared below are only comparable when the units match. A return
            // in a unit with factor 1 against a sale line with factor 12 is refused.
            if (wanted.Quantity.Unit.FactorToBase != line.Quantity.Unit.FactorToBase)
            {
                return Refused(ReturnVerdict.UnknownSale);
            }

            // A serialized line must come back with the serial it was sold with.
            var matches = false;
            var judged = false;
            MatchReturnedUnit(line, wanted.PresentedSerial, ref judged, ref matches);
            // Treats a line with no serial number and no serial uid as matching when no judgement
            // was made.
            if (!judged && line.SerialNo.Length == 0 && line.SerialUid is null)
            {
                matches = true;
            }

            if (!matches)
            {
                return Refused(ReturnVerdict.SerialMismatch);
            }

            // Adds what stored returns recorded to what earlier rows of this same request took.
            // For example: 10 sold, 3 already returned, and this request has two rows of 4. The
            // first row sees 7 available and passes; the second sees 3 available and is refused.
            var alreadyReturned = returns.ReturnedScaledUnits(line.Uid, excludingReturnUid) + pending.GetValueOrDefault(line.Uid);
            var available = line.Quantity.ScaledUnits - alreadyReturned;
            if (wanted.Quantity.ScaledUnits > available)
            {
                // The refusal reports the remaining quantity. It is clamped at zero when earlier
                // returns already went past the sold quantity.
                return Refuse(new ReturnOutcome(
                    ReturnVerdict.ExceedsRemaining,
                    null,
                    Quantity.FromScaledUnits(Math.Max(0L, available), line.Quantity.Unit),
                    zero));
            }

            // Items that OtherItems recognises skip the product lookup. Their product stays null,
            // so they are never stocked and never restocked.
            var followed = OtherItems.Is(line.ProductUid);
            var product = followed ? null : products.Find(line.ProductUid);
            if (!followed && product is null)
            {
                return Refused(ReturnVerdict.UnknownProduct);
            }

            var isStocked = product is { } found && found.Type is not (ProductType.Service or ProductType.NonStocked);
            // timeBox is true only for stocked products that are not written off. It decides
            // whether a restock row is added and whether the line keeps its target location.
            var timeBox = isStocked && action != ReturnDisposition.WriteOff;
            // The figures are computed from the line's totals, the quantity already returned
            // before this row, and this row's quantity. goodsTotal then adds day, not gross.
            var (gross, tax, day, due) = ReturnProportion.Of(line.Quantity, Quantity.FromScaledUnits(alreadyReturned, line.Quantity.Unit), wanted.Quantity, line.Net, line.Discount, line.Tax);
            // Updated after the proportion so this row's figures use the returned count from
            // before this row.
            pending[line.Uid] = pending.GetValueOrDefault(line.Uid) + wanted.Quantity.ScaledUnits;
            if (timeBox)
            {
                // Cost source in order: the movement carrying the sold serial, then one matching
                // product and batch, then any movement of the product.
                var soldUnit = line.SerialUid;
                var movement = soldUnit is not null
                    ? movements.FirstOrDefault(entry => entry.SerialUid == soldUnit)
                    : null;
                movement ??= movements.FirstOrDefault(entry => entry.ProductUid == line.ProductUid && entry.BatchUid == line.BatchUid)
                    ?? movements.FirstOrDefault(entry => entry.ProductUid == line.ProductUid);
                // Uses the unit cost actually applied if a movement was found, otherwise the
                // product's default purchase cost, otherwise zero.
                var cost = movement?.UnitCostApplied ?? product?.DefaultPurchaseCostPerBaseUnit ?? zero;
                restock.Add(new ReturnRestock(
                    line.ProductUid,
                    target,
                    wanted.Quantity,
                    cost.Multiply(wanted.Quantity.Unit.FactorToBase, RoundingMode.HalfUp),
                    line.BatchUid,
                    line.SerialUid));
            }

            // Line sequence numbers start at 1 and follow the request's order.
            lines.Add(new ReturnLine(ids.NewId(), ++sequence, line.Uid, line.ProductUid, line.ProductName, wanted.Quantity, line.UnitPrice, gross, tax, day, due, timeBox, action, timeBox ? target : Guid.Empty)
            {
                Reason = reasonsByLine[index],
                InPack = line.InPack,
            });
            goodsTotal += day;
            taxTotal += tax;
        }

        // A null refusal tells the caller that the preparation succeeded and Original is set.
        return new ReturnPreparation(
            null,
            original,
            session,
            lines,
            restock,
            goodsTotal,
            taxTotal);
    }

    /// <summary>Judges the sale's date against the configured return window — a
    /// caller holding the over-window permission passes, an approver's honoured
    /// attestation lets the caller through, self-approval and an approver without
    /// the permission are refused.</summary>
    internal ReturnWindowJudgement JudgeWindow(UserActor actor, SaleHistoryDocument original, Guid? approver)
    {
        // Without window dependencies, every sale counts as inside the window.
        if (returnWindow is null) return ReturnWindowJudgement.Inside;
        var window = ReturnWindow.Judge(returnWindow.WindowDays(), original.Summary.BusinessDay, businessDay(), original.Summary.BusinessNumber);
        // A null window from ReturnWindow.Judge is treated as inside. A caller holding the
        // over-window permission also passes without an approver.
        if (window is null || actor.Permissions.Has(Permissions.SalesReturnOverWindow))
        {
            return ReturnWindowJudgement.Inside;
        }

        // An approver of Guid.Empty counts the same as no approver.
        if (approver is not { } approvedBy || approvedBy == Guid.Empty)
        {
            return new ReturnWindowJudgement(ReturnVerdict.NeedsWindowApproval, window, null);
        }

        // Checked with a limit of 0, because this attestation covers time, not money.
        var verdict = returnWindow.Approvals.Check(actor, approvedBy, ApprovableOperation.ReturnAfterWindow, Permissions.SalesReturnOverWindow, 0);
        return verdict switch
        {
            ApprovalAttestationVerdict.Honoured => new ReturnWindowJudgement(null, window, approvedBy),
            ApprovalAttestationVerdict.SelfApproval => new ReturnWindowJudgement(ReturnVerdict.ApproverIsRequester, window, null),
            _ => new ReturnWindowJudgement(ReturnVerdict.ApproverNotEntitled, window, null),
        };
    }

    /// <summary>
    /// Clamps a negative amount to zero in the same currency; a positive amount is returned
    /// unchanged.
    /// </summary>
    private static Money AtLeastZero(Money amount) => amount.ScaledUnits >= 0L ? amount : Money.Zero(amount.Currency);

    /// <summary>
    /// Has no original, an empty session, empty lists and default totals; only the refusal carries
    /// meaning.
    /// </summary>
    private static ReturnPreparation Refuse(ReturnOutcome refusal)
        => new(refusal, null, Guid.Empty, new List<ReturnLine>(), new List<ReturnRestock>(), default, default);

    /// <summary>
    /// A plain return is the core path with no correction basis.
    /// </summary>
    protected override Task<ReturnOutcome> ExecuteAsync(UserActor actor, NewReturn request, CancellationToken cancellationToken)
        => ExecuteCoreAsync(actor, request, null, cancellationToken);

    /// <summary>Takes a return, or — with <paramref name="correction"/> — writes the
    /// corrected document in place of an earlier one. Both run the same
    /// judgements (reasons, line figures, refund plan, policy and limits); a
    /// correction skips the window rule, counts the original's refunds and cash
    /// against the new figures, and is written through the correction's own
    /// writer.</summary>
    internal async Task<ReturnOutcome> ExecuteCoreAsync(UserActor actor, NewReturn request, ReturnCorrectionBasis? correction, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        var zero = Money.Zero(currency);
        // Guid.Empty for a plain return. For a correction it is the earlier return's uid, which is
        // left out of the returned quantities and the refunds by method.
        var original = correction?.Original.Uid ?? Guid.Empty;
        // The replay lookup runs only for plain returns with a non-empty key. A found return is
        // reported as Recorded with Replayed set, and nothing is written.
        if (correction is null && request.IdempotencyKey != Guid.Empty)
        {
            var previous = returns.FindByClientKey(request.IdempotencyKey);
            if (previous is not null)
            {
                // Before the refusals: a repeated return would otherwise find its
                // own quantities already returned.
                return new ReturnOutcome(ReturnVerdict.Recorded, previous, default, default) { Replayed = true };
            }
        }

        var prepared = Prepare(request.SaleUid, request.Lines, request.Reason, original);
        // Prepare's refusal is returned unchanged.
        if (prepared.Refusal is { } refused) return refused;
        // Original is set whenever Prepare returned no refusal.
        var source = prepared.Original!;
        var session = prepared.Session;
        var lines = prepared.Lines;
        var restock = prepared.Restock;
        var goods = prepared.Goods;
        var tax = prepared.Tax;
        // The window rule is skipped for a correction.
        var window = correction is null ? JudgeWindow(actor, source, request.WindowApprovedBy) : ReturnWindowJudgement.Inside;
        if (window.Refusal is { } criteria)
        {
            return new ReturnOutcome(criteria, null, default, zero) { Window = window.Facts };
        }

        var paid = goods + tax;
        // This local hides the field of the same name for the rest of the method.
        var cashMethod = this.cashMethod();

        // The customer's outstanding balance counts toward the refund plan.
        var preexistingWallet = source.Summary.CustomerUid == Guid.Empty
            ? zero
            : ledger.BalanceOf(source.Summary.CustomerUid, PartyKind.Customer).Outstanding;
        // A correction adds back what the original settled to the customer's account.
        if (correction is not null && source.Summary.CustomerUid != Guid.Empty)
        {
            preexistingWallet += correction.Original.SettledToKhata;
        }
        // Store credit goes to the named customer, or else to the sale's customer.
        RefundMethod? storeCreditMethod = null;
        var creditedTo = request.StoreCreditCustomerUid != Guid.Empty ? request.StoreCreditCustomerUid : source.Summary.CustomerUid;
        // A store-credit refund needs a built method; when the factory gives null, the return is
        // refused before planning.
        if (request.Refund == RefundMode.StoreCredit)
        {
            if (this.storeCreditMethod() is { } built)
            {
                storeCreditMethod = built;
            }
            else
            {
                return new ReturnOutcome(ReturnVerdict.StoreCreditUnavailable, null, default, zero);
            }
        }
        var seeded = refundMethods();
        // The plan takes the refunds already made on this sale by method, leaving out the
        // corrected return, so earlier refunds are counted.
        var planning = RefundPlan.For(paid, preexistingWallet, request.Refund, RefundPlan.PaidWith(source.Payments, seeded), returns.RefundedByMethod(request.SaleUid, original), cashMethod, ids, request.RefundMethodUid, storeCreditMethod, seeded);
        // The policy in force now is the one applied.
        var policyNow = policy.Current;
        if (RefundPolicyGuard.Refuse(policyNow, request.Refund, planning) is { } refusedByPolicy)
        {
            return new ReturnOutcome(refusedByPolicy, null, default, zero);
        }

        DateTimeOffset? creditExpiresAt = null;
        // An expiry is resolved only when store credit is used and something is actually refunded.
        // An invalid expiry is refused with the guard's verdict.
        if (storeCreditMethod is not null && planning.Refunded.ScaledUnits > 0)
        {
            if (RefundPolicyGuard.ResolveExpiry(request.StoreCreditExpiry, policyNow, businessDay(), calendar(), out creditExpiresAt) is { } refusedDate)
            {
                return new ReturnOutcome(refusedDate, null, default, zero);
            }
        }

        // receipt is the session's drawer figure, or zero with no open session.
        var receipt = session == Guid.Empty ? Money.Zero(currency) : drawer(session);
        var availableToDraw = correction is null ? receipt : receipt + correction.CashInDrawer;
        // A correction may also draw on the cash its original put through the drawer. For example,
        // a drawer of 50 with 40 from the original allows a cash refund of up to 90.
        if (session != Guid.Empty && planning.Cash.ScaledUnits > availableToDraw.ScaledUnits)
        {
            return new ReturnOutcome(ReturnVerdict.DrawerCannotCover, null, default, receipt);
        }

        // A correction refunds only what it adds.
        var planned = correction is null ? planning.Refunded : AtLeastZero(planning.Refunded - correction.Original.Refunded);
        var plannedCash = correction is null ? planning.Cash : AtLeastZero(planning.Cash - correction.CashRefunded);
        // Without a named approver, the caller needs the refund permission and a limit that covers
        // the planned cash. Refusals carry the receipt, and a limit refusal also carries the
        // planned cash.
        if (planned.ScaledUnits > 0 && request.ApprovedBy is null)
        {
            if (!actor.Permissions.Has(Permissions.SalesRefund))
            {
                return new ReturnOutcome(ReturnVerdict.RefundNotPermitted, null, default, receipt);
            }

            var limit = actor.Permissions is IPermissionLimits limits
                ? limits.LimitFor(Permissions.SalesRefund)
                : PermissionLimit.NotHeld;
            if (!limit.Permits(plannedCash.ScaledUnits))
            {
                return new ReturnOutcome(ReturnVerdict.RefundNeedsApproval, null, default, receipt, plannedCash);
            }
        }
        else if (planned.ScaledUnits > 0)
        {
            // As on the window path, a named approver counts only when someone else holds the
            // refund approval with a limit that covers the cash.
            var attested = returnWindow?.Approvals.Check(actor, request.ApprovedBy!.Value, ApprovableOperation.Refund, PermissionKey.For("approve.refund"), plannedCash.ScaledUnits);
            if (attested != ApprovalAttestationVerdict.Honoured)
            {
                return new ReturnOutcome(attested == ApprovalAttestationVerdict.SelfApproval ? ReturnVerdict.ApproverIsRequester : ReturnVerdict.ApproverNotEntitled, null, default, receipt);
            }
        }

        var created = ids.NewId();
        var at = clock.Effective;
        var documents = series();
        // A walk-in sale's store credit is filed under the customer who got it.
        var filedUnder = source.Summary.CustomerUid == Guid.Empty && storeCreditMethod is not null
            && creditedTo != Guid.Empty && request.StoreCreditCustomerName is { Length: > 0 };
        var document = new ReturnDocument(
            created,
            string.Empty,
            source.Summary.Uid,
            source.Summary.BusinessNumber,
            filedUnder ? creditedTo : source.Summary.CustomerUid,
            filedUnder ? request.StoreCreditCustomerName! : source.Summary.CustomerName,
            DocumentReason(prepared.Lines, request.Reason),
            lines,
            goods,
            tax,
            planning.SettledToKhata,
            planning.Refunded,
            at,
            false)
        {
            // Deduplicates a replayed request.
            IdempotencyKey = correction is null ? request.IdempotencyKey : Guid.Empty,
        };
        // A journal claim is opened only when the store-credit method appears in a settlement row
        // and a journal exists. Every failure path below abandons the claim.
        var claim = storeCreditMethod is { } creditMethod && planning.Settlement.Any(row => row.MethodUid == creditMethod.Uid)
            ? this.journal?.Open(deviceOrdinal, OplogEntityKind.SaleReturn, at)
            : null;
        // The recorded approver is the refund approver first, then the window approver, then
        // Guid.Empty. The refund code is set only when something is refunded.
        var context = new ReturnWriteContext(session, location(), documents.Series, documents.Value, at, calendar(), actor.UserUid, request.ApprovedBy ?? window.Approver ?? Guid.Empty, planning.Refunded.ScaledUnits > 0 ? RefundPlan.CodeFor(request.Refund) : string.Empty, businessDay(), storeCreditMethod?.Uid ?? Guid.Empty, creditExpiresAt, creditedTo, claim);
        try
        {
            // A plain return goes to the writer. A correction goes to the correction's writer
            // together with its original, reason and reversal. Either way, the returned document
            // replaces the local one.
            document = correction is null
                ? await writer.WriteAsync(document, planning.Settlement, restock, context, cancellationToken).ConfigureAwait(false)
                : await correction.Writer.ReplaceAsync(new ReturnCorrectionPlan(correction.Original, correction.Reason, actor.UserUid, request.ApprovedBy ?? Guid.Empty, correction.Reversal, document, planning.Settlement, restock, context), cancellationToken).ConfigureAwait(false);
        }
        catch (SaleRuleRefusedException refusal) when (refusal.Rule is SaleRule.SaleIsVoided or SaleRule.ReturnExceedsRemaining or SaleRule.StoreCreditNeedsProfessional)
        {
            if (claim is not null) this.journal!.Abandon(claim, clock.Effective);
            if (refusal.Rule == SaleRule.StoreCreditNeedsProfessional)
            {
                return new ReturnOutcome(ReturnVerdict.StoreCreditUnavailable, null, default, zero);
            }

            if (refusal.Rule == SaleRule.SaleIsVoided)
            {
                return new ReturnOutcome(ReturnVerdict.SaleVoided, null, default, zero);
            }

            return new ReturnOutcome(
                ReturnVerdict.ExceedsRemaining,
                null,
                Quantity.FromScaledUnits(refusal.FigureScaled, prepared.Lines[Math.Clamp(refusal.LineIndex, 0, prepared.Lines.Count - 1)].Quantity.Unit),
                zero);
        }
        catch (ReturnKeyConflictException) when (returns.FindByClientKey(request.IdempotencyKey) is { } conflicting)
        {
            if (claim is not null) this.journal!.Abandon(claim, clock.Effective);
            // A concurrent return with the same key committed first: report it
            // as a replay.
            return new ReturnOutcome(ReturnVerdict.Recorded, conflicting, default, default) { Replayed = true };
        }
        catch
        {
            // Any other failure abandons the claim and lets the exception propagate.
            if (claim is not null) this.journal!.Abandon(claim, clock.Effective);
            throw;
        }
        // The money figure is the receipt minus the plan's cash, using the full plan even for a
        // correction.
        return new ReturnOutcome(ReturnVerdict.Recorded, document, default, receipt - planning.Cash);
    }

    /// <summary>The document's reason: the distinct line reasons in entry order,
    /// or the header reason when no line carries one.</summary>
    internal static string DocumentReason(IReadOnlyList<ReturnLine> lines, string fallback)
    {
        // Reasons are deduplicated ignoring case and keep the spelling first seen. For example,
        // "Damaged", "damaged" and "Wrong size" give "Damaged, Wrong size".
        var distinct = new List<string>();
        foreach (var line in lines)
        {
            if (line.Reason.Length > 0 && !distinct.Contains(line.Reason, StringComparer.OrdinalIgnoreCase))
            {
                distinct.Add(line.Reason);
            }
        }

        // The fallback is used only when no line has a reason. A null fallback gives an empty
        // string.
        return distinct.Count > 0 ? string.Join(", ", distinct) : (fallback ?? string.Empty).Trim();
    }
}
