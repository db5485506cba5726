using TalroVia.Application.Customers;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Procurement;

/// <summary>What a supplier ledger shows: the balance before the window,
/// the ordered lines with their running balances, the account's current
/// balance as <c>Closing</c>, and whether the read was truncated.</summary>
public readonly record struct SupplierLedgerView(
    LedgerBalance Opening, IReadOnlyList<KhataLine> Lines,
    LedgerBalance Closing, bool Truncated, Currency Currency)
{
    /// <summary>The lines, never null.</summary>
    public IReadOnlyList<KhataLine> Entries => Lines ?? Array.Empty<KhataLine>();
}

/// <summary>Reads one supplier's ordered account as a Khata book: the
/// signed balance before the window, each posted movement with its running
/// balance, and the current balance. An exhausted read cap is reported
/// through <see cref="SupplierLedgerView.Truncated"/>.</summary>
/// <remarks>Gates: the caller must be allowed to view supplier balances; a
/// locked terminal reads nothing.</remarks>
public sealed class ViewSupplierLedgerOperation : GuardedOperation<KhataQuery, SupplierLedgerView>
{
    private readonly IPartyLedgerStore ledger;
    private readonly Currency currency;

    /// <inheritdoc cref="GuardedOperation{TRequest,TResult}(IAuditWriter, Guid, Guid?, BranchRoleSource?)"/>
    public ViewSupplierLedgerOperation(
        IPartyLedgerStore ledger, IAuditWriter audit, Currency currency, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(audit);
        this.ledger = ledger;
        this.currency = currency;
    }

    /// <summary>
    /// Reading a ledger is gated on viewing supplier balances, not on any purchase right.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.SupplierViewBalance;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Supplier;

    protected override Task<SupplierLedgerView> ExecuteAsync(
        UserActor actor, KhataQuery request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The running balances rest on movements coming back in posting order; a truncated read
        // still starts from the true opening, so its balances stay correct up to the cap.
        var (movements, truncated) = ledger.Read(request, PartyKind.Supplier);
        // The opening is the signed net of everything before the window, e.g. an opening of 500
        // followed by movements of -200 and +50 gives running balances of 300 and 350; a window from
        // the account's first entry has nothing before it.
        var opening = request.From is null
            ? Money.Zero(currency)
            : ledger.NetBefore(request.PartyUid, request.From, PartyKind.Supplier);
        var book = new List<KhataLine>(movements.Count);
        var net = opening;
        foreach (var entry in movements)
        {
            net += entry.Movement;
            book.Add(new KhataLine(entry, LedgerBalance.FromNet(net)));
        }

        // Closing is read from the account itself rather than taken from the last running balance,
        // so it can differ when the window ends early or the read was truncated.
        return Task.FromResult(new SupplierLedgerView(
            LedgerBalance.FromNet(opening), book, ledger.BalanceOf(request.PartyUid, PartyKind.Supplier), truncated, currency));
    }
}
