using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Finance;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Customers;

/// <summary>Picks the business day of a dated moment: the supplied rule, else its UTC calendar date.</summary>
internal static class CustomerBusinessDay
{
    internal static DateOnly Of(Func<DateTimeOffset, DateOnly>? businessDayOf, DateTimeOffset at)
    {
        if (businessDayOf is not null)
        {
            return businessDayOf(at);
        }

        return DateOnly.FromDateTime(at.UtcDateTime);
    }
}

/// <summary>The outcome of a receipt attempt — the verdict, and the ledger state it left.</summary>
public readonly record struct CustomerPaymentOutcome(
    CustomerPaymentVerdict Verdict,
    Guid EntryUid,
    LedgerBalance Balance,
    Money Received);

/// <summary>What one money event says: who, the amount as MAGNITUDE, how, and the cashier's note.</summary>
public readonly record struct CustomerPayment(
    Guid CustomerUid,
    Money Amount,
    string MethodName,
    string Reference,
    DateTimeOffset? ReceivedAtUtc,
    string Note,
    int AccountCode = 0,
    Guid? AccountUid = null);

/// <summary>
/// The customer CLAIMS-PAYMENT lane: a receipt toward the oldest chronological credit
/// (not globally older than any invoice, which would wrongly starve
/// newer debt) — a money event FROM the customer's perspective,
/// amount positive and DIRECTION carried. Receiving one never
/// touches a drawer: that journal is credited at SETTLEMENT, on its own switch.
/// </summary>
public sealed class CustomerPaymentService
{
    public CustomerPaymentService(
        IPartyLedgerStore ledger,
        ICustomerStore customers,
        IIdGenerator ids,
        IClock clock,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        Currency currency,
        Func<int, Guid?>? moneyAccountOf = null,
        Func<DateTimeOffset, DateOnly>? businessDayOf = null)
    {
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(customers);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(audit);

        Receive = new ReceiveCustomerPaymentOperation(
            ledger, customers, ids, clock, audit, branchUid, registerUid, currency, moneyAccountOf, businessDayOf);
        Void = new VoidCustomerPaymentOperation(
            ledger, ids, clock, audit, branchUid, registerUid, currency, businessDayOf);
    }

    /// <summary>The cashier's shape — <c>customer.receive_payment</c>, spanned by the customer's own branch.</summary>
    public ReceiveCustomerPaymentOperation Receive { get; }

    /// <summary>The supervisor's shape — <c>customer.void_payment</c>, span-free.</summary>
    public VoidCustomerPaymentOperation Void { get; }
}

public sealed class ReceiveCustomerPaymentOperation
    : GuardedOperation<CustomerPayment, CustomerPaymentOutcome>
{
    private readonly IPartyLedgerStore ledger;
    private readonly ICustomerStore customers;
    private readonly IIdGenerator ids;
    private readonly IClock clock;
    private readonly Currency currency;
    private readonly Guid branch;
    private readonly Func<int, Guid?>? moneyAccountOf;
    private readonly Func<DateTimeOffset, DateOnly>? businessDayOf;

    internal ReceiveCustomerPaymentOperation(
        IPartyLedgerStore ledger,
        ICustomerStore customers,
        IIdGenerator ids,
        IClock clock,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        Currency currency,
        Func<int, Guid?>? moneyAccountOf = null,
        Func<DateTimeOffset, DateOnly>? businessDayOf = null)
        : base(audit, branchUid, registerUid)
    {
        this.ledger = ledger;
        this.customers = customers;
        this.ids = ids;
        this.clock = clock;
        this.currency = currency;
        this.moneyAccountOf = moneyAccountOf;
        this.businessDayOf = businessDayOf;
        branch = branchUid;
    }

    protected override PermissionKey RequiredPermission => Permissions.CustomerReceivePayment;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Customer;

    protected override async Task<CustomerPaymentOutcome> ExecuteAsync(
        UserActor actor,
        CustomerPayment request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The customer is checked first, so an unknown customer is reported with a default balance
        // and no ledger read.
        if (customers.Find(request.CustomerUid) is null)
        {
            return new CustomerPaymentOutcome(
                CustomerPaymentVerdict.UnknownCustomer, Guid.Empty, default, request.Amount);
        }

        // Zero and negative amounts are both refused: the amount is a magnitude and the credit
        // direction is fixed below.
        if (request.Amount.ScaledUnits <= 0)
        {
            return new CustomerPaymentOutcome(
                CustomerPaymentVerdict.AmountRequired, Guid.Empty,
                ledger.BalanceOf(request.CustomerUid), request.Amount);
        }

        // Receipts order by the RECEIVED moment, so dating one more than a minute into the past
        // re-ages it; only `customer.edit_credit` may do that, and the audit text marks it BACKDATED.
        var receivedAt = request.ReceivedAtUtc ?? clock.Effective;
        // The one-minute allowance means a receipt dated 30 seconds ago is not backdated, while
        // one dated 2 minutes ago is.
        var normalReceiptWindow = clock.Effective.AddMinutes(-1);
        // Receipt recency is judged on the dated UTC MOMENT (the operation boundary),
        // never on a wall-clock day compared with local UtcNow.Date.
        var backdated = receivedAt < normalReceiptWindow;
        // Backdating without the permission returns before an id is drawn or anything is appended,
        // so a refused receipt leaves no ledger entry and no receipt audit.
        if (backdated && !actor.Permissions.Has(Permissions.CustomerEditCredit))
        {
            return new CustomerPaymentOutcome(
                CustomerPaymentVerdict.BackdatingNotPermitted, Guid.Empty,
                ledger.BalanceOf(request.CustomerUid), request.Amount);
        }

        var entryUid = ids.NewId();
        // A receipt is always an advance credit on the customer's side: debit zero, credit the
        // full amount, no source sale.
        var entry = new PartyLedgerEntry(
            Uid: entryUid,
            PartyUid: request.CustomerUid,
            Kind: PartyKind.Customer,
            EntryType: LedgerEntryType.PaymentReceived,
            DocumentUid: null,
            DocumentNumber: request.Reference.Trim(),
            Description: Describe(request),
            Debit: Money.Zero(currency),
            Credit: request.Amount,
            OccurredAtUtc: receivedAt,
            BranchUid: branch,
            UserUid: actor.UserUid);

        // A wallet is only resolved for a money-account code; an explicit account id wins over the
        // lookup, and with neither the reference carries a null wallet.
        var wallet = MoneyAccountCodes.IsMoneyAccountCode(request.AccountCode)
            ? request.AccountUid ?? moneyAccountOf?.Invoke(request.AccountCode)
            : null;

        // This repeats CustomerBusinessDay.Of inline: with no rule supplied, a receipt at 23:30
        // UTC falls on that UTC date whatever the local clock says.
        var receiptBusinessDay = businessDayOf is null
            ? DateOnly.FromDateTime(receivedAt.UtcDateTime)
            : businessDayOf(receivedAt);

        // Two fresh ids go with the postings; they are drawn here, after all refusals, so failed
        // attempts consume none.
        ledger.Append(
            entry,
            SalesPostings.CustomerPayment(request.Amount, new LedgerAccountRef(request.AccountCode, wallet)),
            new[] { ids.NewId(), ids.NewId() },
            NumberedDocumentType.CustomerPayment,
            // The dated moment's UTC CALENDAR date.
            businessDay: receiptBusinessDay);

        // The balance is read after the append so the audit text and the outcome show the state
        // the receipt left.
        var balance = ledger.BalanceOf(request.CustomerUid);

        await AuditAsync(
            actor,
            AuditAction.PartyLedgerAdjusted,
            AuditEntityType.Customer,
            entryUid,
            AuditValue.Absent,
            AuditValue.FromText(
                string.Create(CultureInfo.InvariantCulture,
                    $"received {request.Amount.ScaledUnits} {request.MethodName}{(backdated ? " BACKDATED" : string.Empty)} -> {balance.Direction} {balance.Amount.ScaledUnits}")),
            cancellationToken).ConfigureAwait(false);

        return new CustomerPaymentOutcome(CustomerPaymentVerdict.Recorded, entryUid, balance, request.Amount);
    }

    /// <summary>
    /// Joins method and note with a middle dot when both are present, otherwise returns whichever
    /// is non-empty, or empty when both are blank.
    /// </summary>
    private static string Describe(CustomerPayment request)
    {
        var method = request.MethodName.Trim();
        var note = request.Note.Trim();

        if (note.Length > 0 && method.Length > 0)
        {
            return method + " · " + note;
        }

        return note.Length > 0 ? note : method;
    }
}
