namespace TalroVia.Application.Procurement;

using TalroVia.Application.Customers;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Procurement;

/// <summary>
/// Reads what one supplier is owed: the open bills, oldest owed first, and their totals.
/// A refused read audits as <see cref="RefusedEntityType"/>.
/// </summary>
/// <remarks>
/// <para>
/// **`Bound`** — one more bill than the bound is ASKED FOR, so `Truncated` is decided by a bill
/// never shown. The bills are ranked (oldest owed first) before the bound is applied, and the
/// totals are taken over the same listed set, so what is owed and what is listed agree.
/// </para>
/// </remarks>
[EditionFeature(Feature.Procurement)]
public sealed class ViewSupplierPayableOperation : GuardedOperation<SupplierPayableQuery, SupplierPayable>
{
    /// <summary>The bill list's bound. One more is ASKED FOR, so
    /// <c>Truncated</c> is decided by a bill never shown.</summary>
    public const int Bound = 200;

    private static readonly TimeSpan DueWindow = TimeSpan.FromDays(7);

    private readonly IPurchaseBillStore bills;
    private readonly IPartyLedgerStore? ledger;
    private readonly Currency currency;

    /// <summary>Initializes the operation with its store, audit writer and edition's currency.</summary>
    /// <param name="ledger">Optional: the supplier's own ledger balance, read only where `Permissions.SupplierViewBalance` is held; `null` leaves `SupplierOwesYou` and `Credit` absent.</param>
    public ViewSupplierPayableOperation(
        IPurchaseBillStore bills,
        IAuditWriter audit,
        Currency currency,
        Guid branchUid,
        Guid? registerUid,
        IPartyLedgerStore? ledger = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(bills);
        ArgumentNullException.ThrowIfNull(audit);
        this.bills = bills;
        this.ledger = ledger;
        this.currency = currency;
    }

    /// <summary>The catalogued `purchase.view` key.</summary>
    protected override PermissionKey RequiredPermission => Permissions.PurchaseView;

    /// <summary>Nothing — the read stamps no actor, when.</summary>
    protected override OriginationClass Originates => OriginationClass.None;

    /// <summary>Blocked while locked.</summary>
    protected override bool BlockedWhileLocked => true;

    /// <summary>`SupplierPayable` — the refused view of what one supplier is owed.</summary>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Supplier;

    /// <summary>Returns the supplier's open bills, oldest first, and their total.</summary>
    protected override Task<SupplierPayable> ExecuteAsync(
        UserActor actor,
        SupplierPayableQuery request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Asks for one bill past the bound, so a count above the bound tells that more bills exist
        // without listing them.
        var fetched = this.bills.OpenBillsOf(request.SupplierUid, Bound + 1);
        var truncated = fetched.Count > Bound;
        // Ranks before taking the bound, so the listed bills are the oldest owed and the totals
        // below cover exactly the listed set.
        var open = AllocationPlanner.Ordered(fetched).Where(static bill => bill.IsOpen).Take(Bound).ToList();
        var owed = Money.Zero(this.currency);
        var late = Money.Zero(this.currency);
        var dueThisWeek = Money.Zero(this.currency);
        // The window is inclusive: with AsOfUtc at noon on day 1, a bill due at noon on day 8
        // still counts as due this week.
        var deadline = request.AsOfUtc + DueWindow;
        foreach (var bill in open)
        {
            owed += bill.Outstanding;
            // Only a passed due date counts as late, so a bill due later today adds nothing here
            // even though it counts as due this week.
            if (bill.DaysOverdue(request.AsOfUtc) > 0)
            {
                late += bill.Outstanding;
            }

            // No due date counts as due now, so it falls within this week.
            if (bill.DueAtUtc is not { } due || due <= deadline)
            {
                dueThisWeek += bill.Outstanding;
            }
        }

        Money? supplierOwesYou = null;
        Money? credit = null;
        // The ledger is read only when it was supplied and the actor holds the balance permission;
        // otherwise both ledger amounts stay null.
        if (this.ledger is not null && actor.Permissions.Has(Permissions.SupplierViewBalance))
        {
            LedgerBalance reading = this.ledger.BalanceOf(request.SupplierUid, PartyKind.Supplier);
            // A credit balance is money held against the supplier, and a debit balance is an
            // advance the supplier owes back; each side is zero when the balance leans the other
            // way.
            Money surplus = reading.Direction is BalanceDirection.ShopOwes ? reading.Amount : Money.Zero(this.currency);
            Money advance = reading.Direction is BalanceDirection.CustomerOwes ? reading.Amount : Money.Zero(this.currency);
            supplierOwesYou = advance;

            // Only against what the window FULLY shows: a partial subtraction would claim an
            // amount belonging to bills the page does not cover.
            credit = truncated ? null : SupplierCredit.Covering(owed, surplus);
        }

        // The totals cover the listed bills only, so when truncated they understate the supplier's
        // full debt.
        var payable = new SupplierPayable(open, truncated, owed, late, dueThisWeek, supplierOwesYou, credit);
        return Task.FromResult(payable);
    }
}
