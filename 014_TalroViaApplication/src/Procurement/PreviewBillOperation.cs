using TalroVia.Application.Customers;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Procurement;

/// <summary>
/// What would this bill say, and would it be allowed to save? No bill is written, no number is taken and
/// nothing is audited (a rejected preview persists nothing). The screen asks
/// this as the cashier picks the receipts, so the figure on it is the figure the write then posts.
/// &lt;para&gt;
/// The rule behind it is the whole of &lt;see cref="BillAgainstReceiptsPricing"/>, and the point of
/// having this operation at all is that &lt;see cref="EnterBillOperation"/> obtains its prices from
/// &lt;b&gt;this&lt;/b&gt; preview rather than deriving them again. A supplier
/// letter and a stored bill are not allowed to disagree about a resolved figure.
/// &lt;/para&gt;
/// &lt;para&gt;
/// Gated on &lt;see cref="Feature.Purchasing"/>: a decision the write is then refused for cannot be
/// handed back to an edition that lacks the feature.
/// &lt;/para&gt;
/// </summary>
[EditionFeature(Core.Editions.Feature.Purchasing)]
public sealed class PreviewBillOperation : GuardedOperation<BillPreviewQuestion, BillPreview>
{
    private readonly IBillableReceiptReads receipts;
    private readonly ISupplierStore suppliers;
    private readonly IPartyLedgerStore ledger;
    private readonly Currency currency;

    public PreviewBillOperation(
        IBillableReceiptReads receipts,
        ISupplierStore suppliers,
        IPartyLedgerStore ledger,
        IAuditWriter audit,
        Currency currency,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(receipts);
        ArgumentNullException.ThrowIfNull(suppliers);
        ArgumentNullException.ThrowIfNull(ledger);

        this.receipts = receipts;
        this.suppliers = suppliers;
        this.ledger = ledger;
        this.currency = currency;
    }

    protected override PermissionKey RequiredPermission => Permissions.PurchaseBillCreate;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Bill;

    protected override Task<BillPreview> ExecuteAsync(UserActor actor, BillPreviewQuestion request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Mirrors EnterBillOperation's question to the byte: the difference between the two is that this
        // one records nothing. If they ever give different answers the cashier will be told a figure the
        // posted bill then disagrees with.
        Money zero = Money.Zero(currency);
        // A missing receipt list is read as an empty one. The refusal check below then decides
        // about an empty selection instead of this line throwing.
        IReadOnlyList<Guid> uids = request.ReceiptUids ?? Array.Empty<Guid>();

        // An unknown supplier, or one with no terms, gives 0 days. The due date then equals the
        // bill date.
        int termsDays = suppliers.Find(request.SupplierUid)?.PaymentTermsDays ?? 0;
        // With no bill date there is no due date. For example, a bill dated 1 March on 30-day
        // terms falls due on 31 March.
        DateOnly? dueDate = request.BillDate is { } local ? local.AddDays(termsDays) : null;
        IReadOnlyList<BillableReceipt?> looked = receipts.Read(uids);

        // Refusals are checked before any pricing. A refused preview carries no lines, all-zero
        // figures and no balances, but keeps the due date, the terms and the number of the
        // blocking bill.
        EnterBillOutcome? refuses = BillableReceipts.Refusal(request.SupplierUid, uids, looked, currency);
        if (refuses is { } outcome)
        {
            return Task.FromResult(new BillPreview(
                outcome.Verdict, Array.Empty<PricedBillLine>(), zero, zero, zero, zero,
                null, null, dueDate, termsDays, string.Empty,
                outcome.BlockingBillNumber));
        }

        BillPricing? priced = BillAgainstReceiptsPricing.Price(
            BillableReceipts.LinesOf(uids, looked),
            request.Prices ?? Array.Empty<BillLinePrice>(),
            currency,
            out BillPricingFault fault);

        // A pricing fault turns into a verdict with all-zero figures, so the screen never shows a
        // partly priced bill.
        if (priced is null)
        {
            return Task.FromResult(new BillPreview(
                BillableReceipts.VerdictOf(fault), Array.Empty<PricedBillLine>(), zero, zero, zero, zero,
                null, null, dueDate, termsDays, string.Empty,
                string.Empty));
        }

        // When no amount paid is given, nothing counts as paid and the whole total is still to
        // pay. For example, a total of 500 with 200 paid leaves 300.
        Money paid = request.AmountPaid ?? zero;
        Money shouldBe = priced.BillTotal - paid;

        // Gated on the right to look at a supplier's balance rather than on a report's: this is the balance
        // they are about to owe, so it is exactly the number the permission was introduced to keep people
        // without money out of.
        LedgerBalance? before = null;
        LedgerBalance? after = null;
        if (actor.Permissions.Has(Permissions.SupplierViewBalance))
        {
            before = ledger.BalanceOf(request.SupplierUid, PartyKind.Supplier);
            // A credit balance is made negative before the bill is taken off. For example, a
            // credit of 150 becomes -150, and with 300 still to pay the result is FromNet(-450).
            Money signed = before.Value.Direction == BalanceDirection.ShopOwes ? -before.Value.Amount : before.Value.Amount;
            // A positive supplier balance is what this business owes: the convention the Customers report
            // already uses (positive = they owe the business), so the same arithmetic applies here.
            after = LedgerBalance.FromNet(signed - shouldBe);
        }

        // The paid range is checked only after everything is priced, so a rejected payment still
        // shows its figures. A payment of zero, or one equal to the total, is accepted.
        EnterBillVerdict verdict = paid.IsNegative || paid > priced.BillTotal
            ? EnterBillVerdict.PaidExceedsTotal
            : EnterBillVerdict.Applied;

        return Task.FromResult(new BillPreview(
            verdict, priced.Lines, priced.ReceiptsValue, priced.BillTotal, priced.Difference, shouldBe,
            before, after, dueDate, termsDays, string.Empty,
            string.Empty));
    }
}
