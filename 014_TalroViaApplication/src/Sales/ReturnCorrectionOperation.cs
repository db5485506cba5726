using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// One attempt to correct a recorded return: void it and, when the clerk also asked for a return
/// (<see cref="ReturnCorrectionRequest.Replacement"/>), record it in its place — both halves or
/// neither.
/// </summary>
/// <param name="Original">The return being corrected, restored read-only — its exact tenders feed minus-equals the refund's forms.</param>
/// <param name="Reason">Why the clerk is correcting, already checked as not blank.</param>
/// <param name="CashRefunded">The cash the original paid out, apportioned by each tender's behaviour class.</param>
/// <param name="CashInDrawer">The slice of <paramref name="CashRefunded"/> still drawn from the same session — nonzero ONLY when the original was cash-settled, in that session, and that session is still open.</param>
/// <param name="Reversal">What set the original's returned lines back on the shelf — the identical, otherwise-unused shape the replacement is written with.</param>
/// <param name="Writer">The port that durably makes the corrected state AND both new drawer events in one branch-serialized operation.</param>
internal sealed record ReturnCorrectionBasis(
    ReturnDocument Original,
    string Reason,
    Money CashRefunded,
    Money CashInDrawer,
    IReadOnlyList<StockMovementRequest> Reversal,
    IReturnCorrectionWriter Writer);

/// <summary>What the clerk asked for — a request.</summary>
/// <param name="ReturnUid">The recorded return to put right.</param>
/// <param name="Reason">Why — required, auditable.</param>
/// <param name="Replacement">
/// The return to record in the same breath as the void: the original sale's lines, each quantity
/// again that line's quantity not already returned. Null when the clerk asked only to
/// void. A failed replacement refuses the correction.
/// </param>
public readonly record struct ReturnCorrectionRequest(
    Guid ReturnUid,
    string Reason,
    NewReturn? Replacement = null);

/// <summary>
/// Whether the recorded return was put right — void, and a fresh <see cref="ReturnVerdict.Recorded"/>
/// in its place when the clerk asked for one.
/// </summary>
public readonly record struct ReturnCorrectionOutcome(
    ReturnCorrectionVerdict Verdict,
    ReturnOutcome Return,
    ReturnDocument Original);

/// <summary>Voids a recorded return and, when asked, records its replacement.</summary>
public sealed class CorrectReturnOperation : GuardedOperation<
    ReturnCorrectionRequest,
    ReturnCorrectionOutcome>
{
    private readonly TakeReturnOperation take;
    private readonly IReturnStore returns;
    private readonly IReturnCorrectionSource source;
    private readonly IReturnCorrectionWriter writer;
    private readonly IStockLedgerQuery stockLedger;
    private readonly Func<Guid> openSession;
    private readonly Currency currency;

    internal CorrectReturnOperation(
        TakeReturnOperation take,
        IReturnStore returns,
        IReturnCorrectionSource source,
        IReturnCorrectionWriter writer,
        IStockLedgerQuery stockLedger,
        Func<Guid> openSession,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        Currency currency)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(take);
        ArgumentNullException.ThrowIfNull(returns);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(stockLedger);
        ArgumentNullException.ThrowIfNull(openSession);
        this.take = take;
        this.returns = returns;
        this.source = source;
        this.writer = writer;
        this.stockLedger = stockLedger;
        this.openSession = openSession;
        this.currency = currency;
    }

    /// <summary>Correcting a recorded return needs the document-correction permission.</summary>
    protected override PermissionKey RequiredPermission => Permissions.SalesCorrectDocument;

    /// <summary>
    /// Correcting touches nothing over the wire: a void authored elsewhere is still the wrong
    /// receipt, and a desktop that next pushes carries the correction with it.
    /// </summary>
    protected override OriginationClass Originates => OriginationClass.None;

    /// <summary>Refused at the device while locked — correcting money is interaction.</summary>
    protected override bool BlockedWhileLocked => true;

    /// <summary>Refusals are audited as a return's are — one family of money facts.</summary>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.ReturnDocument;

    /// <inheritdoc />
    protected override async Task<ReturnCorrectionOutcome> ExecuteAsync(
        UserActor actor, ReturnCorrectionRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // A null reason counts as blank, and whitespace-only reasons are refused the same way; the
        // trimmed text is what the basis carries.
        var reason = (request.Reason ?? string.Empty).Trim();
        if (reason.Length == 0)
        {
            return Refused(ReturnCorrectionVerdict.ReasonRequired);
        }

        // The replacement, if any, is recorded as a return — so a clerk the generic guard lets
        // correct must also be allowed to take one, and the void must not be the back door.
        if (!actor.Permissions.Has(Permissions.SalesReturn))
        {
            return Refused(ReturnCorrectionVerdict.ReturnNotPermitted);
        }

        var original = returns.Find(request.ReturnUid);
        var facts = source.Read(request.ReturnUid);
        // Both the document and its correction facts must exist; either missing refuses as
        // unknown, with no original attached.
        if (original is null || facts is null)
        {
            return Refused(ReturnCorrectionVerdict.UnknownReturn);
        }

        // A return already replaced is returned no further time — the customer can get in only
        // what the sale still held. Checked so the refusal surfaces as itself, not as a clamp
        // mystery inside the take.
        if (facts.ReplacedByReturnUid != Guid.Empty)
        {
            // Each refusal from here on carries the found original, so the caller can show which
            // return was refused.
            return Refused(ReturnCorrectionVerdict.AlreadyReplaced, original);
        }

        if (facts.VoidedByUid != Guid.Empty)
        {
            return Refused(ReturnCorrectionVerdict.AlreadyVoided, original);
        }

        if (original.IsWithoutInvoice)
        {
            return Refused(ReturnCorrectionVerdict.WithoutInvoice, original);
        }

        // An exchange never issued purchasing power: its net leaves between counters,
        // where the supervisor's approval for a void does not reach.
        if (facts.IsExchange)
        {
            return Refused(ReturnCorrectionVerdict.IsExchange, original);
        }

        if (facts.IssuedStoreCredit)
        {
            return Refused(ReturnCorrectionVerdict.IssuedStoreCredit, original);
        }

        // Read once, so the session test below and the drawer share use the same open session.
        var session = openSession();
        // An empty session id means the original was recorded outside any session and passes;
        // otherwise it must match the session open now.
        if (facts.SessionUid != Guid.Empty && facts.SessionUid != session)
        {
            return Refused(ReturnCorrectionVerdict.SessionClosed, original);
        }

        if (request.Replacement is { } replacement)
        {
            // The replacement is narrowed to the same sale's lines: substituting a different
            // sale's goods is sale reopening, which stays deferred without a revived trigger.
            if (replacement.SaleUid != original.SaleUid)
            {
                return Refused(ReturnCorrectionVerdict.NotTheSameSale, original);
            }

            // The cash out, apportioned by the ORIGINAL's own tenders, and what of it
            // the same session's drawer still holds to earn.
            var settlement = returns.SettlementOf(original.Uid);
            // Only tenders of the cash class count; for example, a refund of 30 cash plus 20 card
            // gives 30 here.
            var cashRefunded = Money.Zero(currency);
            foreach (var tender in settlement)
            {
                if (tender.MethodClass is PaymentBehaviourClass.Cash)
                {
                    cashRefunded += tender.Amount;
                }
            }

            // The whole cash amount counts against this drawer only when the original's session is
            // the open one; a sessionless original gives zero.
            var cashInDrawer = facts.SessionUid != Guid.Empty && facts.SessionUid == session
                ? cashRefunded
                : Money.Zero(currency);
            var basis = new ReturnCorrectionBasis(
                original,
                reason,
                cashRefunded,
                cashInDrawer,
                ReturnStockReversal.Of(stockLedger, original.Uid),
                writer);

            ReturnOutcome recorded;
            try
            {
                // The void and the replacement go through the take together with the basis, so
                // either both are written or neither is.
                recorded = await take.ExecuteCoreAsync(
                        actor, replacement, basis, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (ReturnCorrectionConflictException)
            {
                // A conflict raised while writing refuses the correction instead of escaping as an
                // exception.
                return Refused(ReturnCorrectionVerdict.Conflict, original);
            }

            // A take that returns without recording still reports its own outcome, so the caller
            // sees why the replacement failed.
            return recorded.Verdict is ReturnVerdict.Recorded
                ? new(ReturnCorrectionVerdict.Corrected, recorded, original)
                : new(ReturnCorrectionVerdict.ReturnRefused, recorded, original);
        }

        // With no replacement, every check has passed and the correction is only reported ready;
        // nothing is written here.
        return new(ReturnCorrectionVerdict.Ready, default, original);
    }

    private static ReturnCorrectionOutcome Refused(
        ReturnCorrectionVerdict verdict,
        ReturnDocument? original = null) =>
        new(verdict, default, original!);
}
