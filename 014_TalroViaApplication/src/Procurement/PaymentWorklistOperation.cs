using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Procurement;

/// <summary>The shape of one payment run — read-only. Whose due
/// date is at or before `AsOfUtc` (overdue included), `Limit` rows.</summary>
public readonly record struct PaymentWorklistQuery(DateTimeOffset AsOfUtc, int Limit)
{
    /// <summary>One run's bills: due by `asOfUtc`, overdue included.</summary>
    public static PaymentWorklistQuery DueBy(DateTimeOffset asOfUtc, int limit) => new(asOfUtc, limit);
}

/// <summary>The run itself: its <see cref="Bills"/>, and what it comes to in money.</summary>
public readonly record struct PaymentWorklist(IReadOnlyList<DueBill> Bills, Money Total)
{
    /// <summary>The bills. Never <c>null</c> — a quiet day pays nothing.</summary>
    public IReadOnlyList<DueBill> Rows => Bills ?? [];
}

/// <summary>Which bills need paying, and how much they come to.
/// Read-only — nothing is paid here and nothing is posted; the
/// total adds up the outstanding balance of each bill listed.</summary>
public sealed class ViewPaymentWorklistOperation : GuardedOperation<PaymentWorklistQuery, PaymentWorklist>
{
    private readonly IPurchaseBillStore bills;
    private readonly Currency currency;

    public ViewPaymentWorklistOperation(
        IPurchaseBillStore bills,
        IAuditWriter audit,
        Currency currency,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(bills);
        ArgumentNullException.ThrowIfNull(audit);

        this.bills = bills;
        this.currency = currency;
    }

    protected override TalroVia.Application.Security.PermissionKey RequiredPermission =>
        TalroVia.Application.Security.Permissions.PurchaseView;

    protected override TalroVia.Application.Security.OriginationClass Originates =>
        TalroVia.Application.Security.OriginationClass.None;

    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Bill;

    protected override Task<PaymentWorklist> ExecuteAsync(
        TalroVia.Application.Security.UserActor actor,
        PaymentWorklistQuery request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The store applies the due-by cutoff and the row limit, so the total covers only the rows
        // returned, not every bill due.
        var rows = bills.DueBy(request.AsOfUtc, request.Limit);

        // Starting from zero in the branch currency means an empty run totals zero rather than
        // failing.
        var total = Money.Zero(currency);
        foreach (var bill in rows)
        {
            // Each bill's outstanding balance is added, not its full amount; for example, a bill
            // of 100 with 40 already paid adds 60.
            total += bill.Balance.Outstanding;
        }

        return Task.FromResult(new PaymentWorklist(rows, total));
    }
}
