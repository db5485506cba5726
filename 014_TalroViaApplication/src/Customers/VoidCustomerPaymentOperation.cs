using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

/// <summary>
/// Voids a receipt, and this is what makes the ledger the whole truth: not one row is updated, not
/// one row deleted. A correcting entry is appended instead, pointing at the receipt, and dated to
/// the day the void is made.
/// </summary>
public sealed class VoidCustomerPaymentOperation : GuardedOperation<(Guid, Guid, string), CustomerPaymentOutcome>
{
    /// <summary>
    /// Caps how far back a void search may reach; nothing in this operation reads it yet.
    /// </summary>
    private const int VoidSearchDepth = 5_000;

    private readonly IPartyLedgerStore ledger;
    private readonly IIdGenerator ids;
    private readonly IClock clock;
    private readonly TalroVia.Core.Monetary.Currency currency;
    /// <summary>The branch whose day the correction lands on, taken at the time the void is made and not
    /// backdated from the receipt being voided — a void is something that happened now, and the day it is
    /// posted on has to say when it happened, not when the thing it undoes did.</summary>
    private readonly Guid branch;
    /// <summary>
    /// Null means the shared business-day rule from PartyLedgerMoneyHandlers decides the day; a
    /// supplied function overrides it, which lets the day boundary be fixed when testing.
    /// </summary>
    private readonly Func<DateTimeOffset, DateOnly> businessDayOf;

    internal VoidCustomerPaymentOperation(
        IPartyLedgerStore ledger,
        IIdGenerator ids,
        IClock clock,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        TalroVia.Core.Monetary.Currency currency,
        Func<DateTimeOffset, DateOnly>? businessDayOf = null)
        : base(audit, branchUid, registerUid)
    {
        this.ledger = ledger;
        this.ids = ids;
        this.clock = clock;
        this.currency = currency;
        // Null is kept on purpose; ExecuteAsync checks for it and falls back to the shared rule.
        this.businessDayOf = businessDayOf!;
        branch = branchUid;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.CustomerVoidPayment;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.CustomerPayment;

    /// <inheritdoc />
    protected override async Task<CustomerPaymentOutcome> ExecuteAsync(
        UserActor actor, (Guid, Guid, string) request, CancellationToken cancellationToken)
    {
        // The whole history of the party is read (no starting day), so both the receipt and any
        // correction that already points at it are found, however old either is.
        var entries = this.ledger.EntriesSince(request.Item1, fromDay: null);
        // The request tuple is (party, receipt, reason). Only a Payment entry can be voided; an
        // entry with the same uid but another type counts as not found.
        var payment = entries
            .LastOrDefault(entry => entry.Uid == request.Item2 && entry.EntryType == LedgerEntryType.Payment);
        if (payment is null)
        {
            return Refused(CustomerPaymentVerdict.NotFound);
        }

        // A receipt that a correction already points at has been voided once.
        if (entries.Any(entry => entry.DocumentUid == request.Item2))
        {
            return Refused(CustomerPaymentVerdict.AlreadyReversed);
        }

        var now = clock.UtcNow;
        var today = businessDayOf is null ? PartyLedgerMoneyHandlers.BusinessDayOf(now) : businessDayOf(now);

        // The correction reverses the receipt by moving the same amount out. The receipt row
        // itself is never touched.
        var entry = new PartyLedgerEntry(
            Uid: ids.NewId(),
            PartyUid: request.Item1,
            BranchUid: this.branch,
            ClosingDay: today,
            EntryType: LedgerEntryType.AdjustmentOut,
            Amount: payment.Amount,
            DocumentUid: request.Item2,
            OccurredAt: now,
            Reason: request.Item3);

        LedgerBalance balance;
        try
        {
            // The store refuses entries that land in a closed period; that refusal is mapped to a
            // verdict instead of escaping as an exception.
            balance = this.ledger.AcceptOffline(entry, this.Origination()).Balance;
        }
        catch (LedgerPeriodClosedException)
        {
            return Refused(CustomerPaymentVerdict.DayNotClosed);
        }

        var action = PartyLedgerMoneyHandlers.EntryAction(entry.EntryType);
        // The old value holds the voided amount, and the new value holds "receipt:reason", so the
        // trail links the correction back to what it undoes.
        await this.Audit(
                action,
                entry.Uid,
                AuditValue.FromText(payment.Amount.Amount.ToString()),
                AuditValue.FromText($"{request.Item2}:{request.Item3}"),
                cancellationToken)
            .ConfigureAwait(false);

        // The balance returned is the one the store computed after appending, not one recalculated
        // here.
        return new CustomerPaymentOutcome(CustomerPaymentVerdict.Reversed, entry, BalanceEffect.Of(entry, balance.Amount));
    }
}
