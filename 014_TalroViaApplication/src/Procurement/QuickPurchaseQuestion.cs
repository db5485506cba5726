using TalroVia.Application.Customers;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// «בכמה תצא בחשבון הזה» — the answer a buyer must have BEFORE confirming a bill: its total, what is paid, what is
/// left owing, and the supplier's balance as it stands now and as it will stand after. A question that changes nothing.
/// </summary>
[EditionFeature(Feature.Purchasing)]
public sealed class PreviewQuickPurchaseOperation : GuardedOperation<QuickPurchasePreviewQuestion, QuickPurchasePreview>
{
    private readonly IPartyLedgerStore ledger;
    private readonly Currency currency;

    public PreviewQuickPurchaseOperation(IPartyLedgerStore ledger, IAuditWriter audit, Currency currency, Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(audit);

        this.ledger = ledger;
        this.currency = currency;
    }

    // Previewing a bill takes the same permission as recording one.
    protected override PermissionKey RequiredPermission =>
        Permissions.PurchaseBillCreate;

    // A preview creates nothing, so it originates nothing.
    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Bill;

    protected override Task<QuickPurchasePreview> ExecuteAsync(
        UserActor actor, QuickPurchasePreviewQuestion request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // A null line list is read as empty, so the verdict becomes NeedsLines instead of
        // throwing.
        var lines = request.Lines ?? Array.Empty<PurchaseLine>();
        var paid = request.AmountPaid;
        var total = PurchaseTotals.From(lines, Money.Zero(currency), currency).Total;
        // Whatever the payment leaves unpaid is added to what is owed the supplier; total 500,
        // paid 200 gives 300.
        var credit = total - paid;

        // The CURRENT balance, and only when both the supplier is named AND the caller may see it — a supplier's
        // outstanding balance is money, so a caller without supplier.view_balance never SEES the figure.
        LedgerBalance? now = null;
        LedgerBalance? after = null;

        // Guid.Empty stands for no supplier named; in that case both balances stay null and are
        // withheld, never shown as zero.
        if (request.SupplierUid != Guid.Empty && actor.Permissions.Has(Permissions.SupplierViewBalance))
        {
            now = ledger.BalanceOf(request.SupplierUid, PartyKind.Supplier);
            // Folds the direction into one signed figure: a debit counts as positive, a credit as
            // negative, so the new credit can be subtracted from it.
            var owed = now.Value.Direction == BalanceDirection.ShopOwes ? -now.Value.Amount : now.Value.Amount;
            after = LedgerBalance.FromNet(owed - credit);
        }

        // Empty lines are checked first, so a bill with no lines reads NoLines even when the
        // paid amount is also out of range.
        return Task.FromResult(new QuickPurchasePreview(
            lines.Count == 0 ? PurchaseVerdict.NoLines
                : paid.IsNegative || paid > total ? PurchaseVerdict.PaidExceedsTotal
                : PurchaseVerdict.Applied,
            total, paid, credit, now, after));
    }
}

/// <summary>
/// What the bill costs you and what it does to the balance before you press confirm. <c>BalanceNow</c> and
/// <c>BalanceAfter</c> are <c>null</c> where no supplier is named or the caller may not read the balance
/// (<c>supplier.view_balance</c>) — the figure is withheld, never reported as zero.
/// </summary>
[EditionFeature(Feature.Purchasing)]
public readonly record struct QuickPurchasePreview(
    PurchaseVerdict Verdict, Money Total, Money Paid, Money OwedMore, LedgerBalance? BalanceNow, LedgerBalance? BalanceAfter);
