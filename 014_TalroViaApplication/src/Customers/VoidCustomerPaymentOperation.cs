using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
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
    /// Caps how far back a void search may reach.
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
    /// Null means the shared business-day rule (<see cref="CustomerBusinessDay"/>) decides the day;
    /// a supplied function overrides it, which lets the day boundary be fixed when testing.
    /// </summary>
    private readonly Func<DateTimeOffset, DateOnly>? businessDayOf;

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
        // Null is kept on purpose; ExecuteAsync falls back to the shared rule.
        this.businessDayOf = businessDayOf;
        branch = branchUid;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.CustomerVoidPayment;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.PartyLedgerEntry;

    /// <inheritdoc />
    protected override async Task<CustomerPaymentOutcome> ExecuteAsync(
        UserActor actor, (Guid, Guid, string) request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The party's history is read as deep as a void search may reach, so both the receipt and
        // any correction that already points at it are found.
        var entries = this.ledger.Read(KhataQuery.All(request.Item1, VoidSearchDepth), PartyKind.Customer).Entries;
        // The request tuple is (party, receipt, reason). Only a receipt can be voided; an entry
        // with the same uid but another type counts as not found.
        var payment = entries
            .LastOrDefault(entry => entry.Uid == request.Item2 && entry.EntryType == LedgerEntryType.PaymentReceived);
        if (payment is null)
        {
            return Refused(CustomerPaymentVerdict.UnknownPayment, request.Item1);
        }

        // A receipt that a correction already points at has been voided once.
        if (entries.Any(entry => entry.DocumentUid == request.Item2))
        {
            return Refused(CustomerPaymentVerdict.AlreadyVoided, request.Item1);
        }

        var now = clock.Effective;
        var today = CustomerBusinessDay.Of(businessDayOf, now);

        // The correction reverses the receipt by exchanging its sides. The receipt row itself is
        // never touched.
        var entry = new PartyLedgerEntry(
            Uid: ids.NewId(),
            PartyUid: request.Item1,
            Kind: PartyKind.Customer,
            EntryType: LedgerEntryType.ManualAdjustment,
            DocumentUid: request.Item2,
            DocumentNumber: payment.DocumentNumber,
            Description: request.Item3,
            Debit: payment.Credit,
            Credit: payment.Debit,
            OccurredAtUtc: now,
            BranchUid: this.branch,
            UserUid: actor.UserUid);

        // The store writes the reversal with the receipt's own journal turned round, unless a
        // reversal of it landed first.
        if (!this.ledger.AppendReversal(entry, NumberedDocumentType.CustomerPayment, today, ids.NewId))
        {
            return Refused(CustomerPaymentVerdict.AlreadyVoided, request.Item1);
        }

        var balance = this.ledger.BalanceOf(request.Item1, PartyKind.Customer);

        // The old value holds the voided amount, and the new value holds "receipt:reason", so the
        // trail links the correction back to what it undoes.
        await AuditAsync(
                actor,
                AuditAction.PartyLedgerAdjusted,
                AuditEntityType.PartyLedgerEntry,
                entry.Uid,
                AuditValue.FromMoney(payment.Credit),
                AuditValue.FromText($"{request.Item2}:{request.Item3}"),
                cancellationToken)
            .ConfigureAwait(false);

        // The balance returned is the one the store holds after the append, not one recalculated
        // here.
        return new CustomerPaymentOutcome(CustomerPaymentVerdict.Recorded, entry.Uid, balance, payment.Credit);
    }

    /// <summary>A refusal, carrying the party's balance as it stands and nothing received.</summary>
    private CustomerPaymentOutcome Refused(CustomerPaymentVerdict verdict, Guid partyUid) =>
        new(verdict, Guid.Empty, this.ledger.BalanceOf(partyUid, PartyKind.Customer), Money.Zero(currency));
}
