using System.Globalization;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

/// <summary>
/// The customers' money: each customer's balance, the ledger behind it, the opening balance a
/// conversion brings in, the payment a customer makes against it, the refund given back, and the
/// receivables total.
///
/// The operations share one ledger store and the customer store, so they are built together here.
/// </summary>
[EditionFeature(Feature.KhataOnCredit)]
public sealed class KhataService
{
    public KhataService(IPartyLedgerStore ledger, ICustomerStore customers,
        TalroVia.Core.Capabilities.IIdGenerator ids, TalroVia.Core.Capabilities.IClock clock,
        IAuditWriter audit,
        Guid branchUid, Guid? registerUid, Currency currency,
        Func<int, Guid?>? moneyAccountOf = null,
        Func<DateTimeOffset, DateOnly>? businessDayOf = null)
    {
        // The GUIDs and currency are value types and need no check. moneyAccountOf and
        // businessDayOf may stay null and are passed on as they are.
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(customers);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(audit);

        // The view gets no customer store and no clock, because it only reads ledger rows.
        View = new ViewKhataOperation(ledger, audit, branchUid, registerUid, currency);
        SetOpeningBalance = new SetOpeningBalanceOperation(ledger, customers, ids, audit,
            branchUid, registerUid, currency, businessDayOf);
        Adjust = new AdjustKhataOperation(ledger, customers, ids, clock, audit,
            branchUid, registerUid, currency, businessDayOf);
        Payments = new CustomerPaymentService(ledger, customers, ids, clock, audit,
            branchUid, registerUid, currency, moneyAccountOf, businessDayOf);
        // This hands out the store itself, so reads through it skip the permission, lock and audit
        // handling the operations apply.
        Balances = ledger;
        Receivables = new ViewReceivablesOperation(ledger, audit, branchUid, registerUid);
    }

    /// <summary>Reads a customer's balance and ledger.</summary>
    public ViewKhataOperation View { get; }

    /// <summary>Sets a customer's opening balance.</summary>
    public SetOpeningBalanceOperation SetOpeningBalance { get; }

    /// <summary>Posts an adjustment to a customer's ledger.</summary>
    public AdjustKhataOperation Adjust { get; }

    /// <summary>Takes a payment from a customer.</summary>
    public CustomerPaymentService Payments { get; }

    /// <summary>
    /// Gives a refund to a customer. Null until <see cref="UseRefunds"/> wires it.
    /// </summary>
    public CustomerRefundService? Refunds { get; private set; }

    /// <summary>
    /// Refunds stays null until this runs, so callers must check it. A second call replaces the
    /// earlier service.
    /// </summary>
    public void UseRefunds(CustomerRefundService refunds)
    {
        ArgumentNullException.ThrowIfNull(refunds);
        Refunds = refunds;
    }

    /// <summary>For readers: the ledger store itself, for callers that need the raw rows.</summary>
    public IPartyLedgerStore Balances { get; }

    /// <summary>Reads the total the shop is owed.</summary>
    public ViewReceivablesOperation Receivables { get; }

    /// <summary>
    /// Gives a customer's view the other ledger lines a sale can carry besides the pair.
    /// </summary>
    public void UseOtherLines(ICustomerOtherLines otherLines)
    {
        ArgumentNullException.ThrowIfNull(otherLines);
        // Only the balance view uses the other lines. Postings and payments never see them.
        View.UseOtherLines(otherLines);
    }
}

/// <summary>An adjustment to a customer's ledger: the customer, the amount, which way it moves
/// what is owed, the note, and why it is made.</summary>
[EditionFeature(Feature.KhataOnCredit)]
public readonly record struct LedgerAdjustment(Guid CustomerUid, Money Amount,
    bool IncreasesWhatIsOwed, string Note,
    KhataAdjustmentPurpose Purpose = KhataAdjustmentPurpose.Correction);

/// <summary>
/// What one posting decided, for the caller that needs to show the result rather than just trust
/// it: the verdict, the ledger row it produced, and the balance after the posting.
/// </summary>
[EditionFeature(Feature.KhataOnCredit)]
public readonly record struct KhataOutcome(
    KhataVerdict Verdict,
    Guid EntryUid,
    LedgerBalance Balance);

/// <summary>
/// A customer's opening balance: the amount, which side owes it, the moment it stands as of, and
/// an optional note.
/// </summary>
[EditionFeature(Feature.KhataOnCredit)]
public readonly record struct OpeningBalanceEntry(Guid CustomerUid, Money Amount,
    bool CustomerOwes, DateTimeOffset AsOfUtc, string? Note);

/// <summary>Reads a customer's money and every receipt that built it.</summary>
[EditionFeature(Feature.KhataOnCredit)]
public sealed class ViewKhataOperation : GuardedOperation<KhataQuery, Khata>
{
    private readonly IPartyLedgerStore ledger;
    private readonly Currency currency;
    /// <summary>
    /// This is set after construction, so it is null for any read made before UseOtherLines.
    /// </summary>
    private ICustomerOtherLines? otherLines;

    internal ViewKhataOperation(IPartyLedgerStore ledger, IAuditWriter audit, Guid branchUid,
        Guid? registerUid, Currency currency)
        : base(audit, branchUid, registerUid)
    {
        this.ledger = ledger;
        this.currency = currency;
    }

    /// <summary>
    /// Sets the other-lines reader after construction.
    /// </summary>
    internal void UseOtherLines(ICustomerOtherLines reader) => otherLines = reader;

    protected override PermissionKey RequiredPermission => Permissions.CustomerViewBalance;
    // A read originates nothing, but still refuses once the till is locked.
    protected override OriginationClass Originates => OriginationClass.None;
    /// <summary>
    /// A read is refused while the till is locked, even though it records no money.
    /// </summary>
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Customer;

    protected override async Task<Khata> ExecuteAsync(UserActor? actor, KhataQuery request,
        CancellationToken cancellationToken)
    {
        // A null actor throws here, even though the parameter allows one, so an anonymous call
        // never reaches the ledger or the audit entry.
        ArgumentNullException.ThrowIfNull(actor);
        // Entries are read only for the requested window and limit, so a cut here sets truncated
        // before the other lines can add to it.
        var (entries, truncated) = ledger.Read(request, PartyKind.Customer);
        // The net of everything before the window's start is the starting point, so the first
        // row's running balance matches the account rather than starting at zero; a window from
        // the account's first entry has nothing before it.
        var before = request.From is null
            ? Money.Zero(currency)
            : ledger.NetBefore(request.PartyUid, request.From, PartyKind.Customer);

        // The other lines, when a reader is wired; a cut in either list marks the result truncated.
        IReadOnlyList<KhataMemo> others = Array.Empty<KhataMemo>();
        if (otherLines is not null)
        {
            var (memos, othersCut) =
                otherLines.Read(request.PartyUid, request.From, request.To, request.Limit);
            others = memos;
            // Either list being cut marks the whole result truncated. A full ledger with cut other
            // lines still reports it, so the view never looks complete when part is missing.
            truncated |= othersCut;
        }

        // The builder takes the balance brought forward, the window's rows and the other lines,
        // and produces the rows and the closing direction that the audit text reports.
        var khata = KhataBuilder.Build(before, entries, truncated, currency, others);

        // A balance and every receipt that built it: an account worth hiding from one cashier.
        await AuditAsync(actor, AuditAction.CustomerLedgerViewed, AuditEntityType.Customer,
            request.PartyUid, AuditValue.Absent,
            AuditValue.FromText(string.Create(CultureInfo.InvariantCulture,
                $"{khata.Rows.Count} entries, {khata.Closing.Direction}{(khata.Others.Count > 0 ? $", {khata.Others.Count} other lines" : string.Empty)}")),
            cancellationToken).ConfigureAwait(false);
        return khata;
    }
}

/// <summary>The total the shop is owed, and nothing else.</summary>
[EditionFeature(Feature.KhataOnCredit)]
public sealed class ViewReceivablesOperation : GuardedOperation<PartyKind, Money>
{
    private readonly IPartyLedgerStore ledger;

    internal ViewReceivablesOperation(IPartyLedgerStore ledger, IAuditWriter audit, Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        this.ledger = ledger;
    }

    protected override PermissionKey RequiredPermission => Permissions.CustomerViewBalance;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Customer;

    protected override Task<Money> ExecuteAsync(UserActor? actor, PartyKind kind, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // The kind comes straight from the caller, so this returns whatever total the store keeps
        // for that kind. A successful read here writes no audit entry of its own.
        return Task.FromResult(ledger.OutstandingTotal(kind));
    }
}
