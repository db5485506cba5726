namespace TalroVia.Application.Customers;

using System;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;

/// <summary>The intent to refund a customer's store credit. The amount is what we hand back in cash.</summary>
/// <param name="ApprovedBy">The manager or the owner authorising the refund above the cashier's limit; null
/// when the rung can authorise their own.</param>
[EditionFeature(Feature.PartyLedger)]
public readonly record struct RefundCustomerCredit(
    Guid CustomerUid,
    Money Amount,
    string MethodName,
    int AccountCode,
    Guid? AccountUid,
    string Reference,
    string Note,
    Guid? ClientKey = null,
    Guid? ApprovedBy = null);

/// <summary>The intent to void a customer refund. The reason is required.</summary>
[EditionFeature(Feature.PartyLedger)]
public readonly record struct VoidCustomerRefund(Guid RefundUid, string Reason);

/// <summary>The guarded operations that refund a customer's store credit and void a refund.</summary>
[EditionFeature(Feature.PartyLedger)]
public sealed class CustomerRefundService
{
    public CustomerRefundService(
        ICustomerRefundWriter writer, IPartyLedgerStore ledger, IAuditWriter audit,
        Guid branchUid, Guid? registerUid, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(audit);

        Refund = new RefundCustomerCreditOperation(writer, ledger, audit, branchUid, registerUid, currency);
        Void = new VoidCustomerRefundOperation(writer, ledger, audit, branchUid, registerUid, currency);
    }

    public RefundCustomerCreditOperation Refund { get; }

    public VoidCustomerRefundOperation Void { get; }
}

/// <summary>Refunds a customer's store credit. Above the rung's sales.refund limit the request must carry
/// the approving manager's identity, otherwise it is refused as needing approval. Refused while the store
/// is locked.</summary>
[EditionFeature(Feature.PartyLedger)]
public sealed class RefundCustomerCreditOperation : GuardedOperation<RefundCustomerCredit, CustomerRefundOutcome>
{
    private readonly ICustomerRefundWriter writer;
    private readonly IPartyLedgerStore ledger;
    private readonly Currency currency;

    internal RefundCustomerCreditOperation(
        ICustomerRefundWriter writer, IPartyLedgerStore ledger, IAuditWriter audit,
        Guid branchUid, Guid? registerUid, Currency currency)
        : base(audit, branchUid, registerUid)
    {
        this.writer = writer;
        this.ledger = ledger;
        this.currency = currency;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.SalesRefund;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.PartyLedgerEntry;

    /// <inheritdoc />
    protected override async Task<CustomerRefundOutcome> ExecuteAsync(
        UserActor actor, RefundCustomerCredit request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Without a manager's identity, a positive amount must fit the rung's own refund limit; permissions
        // that carry no limits count as no limit held.
        if (request.Amount.ScaledUnits > 0 && request.ApprovedBy is null)
        {
            var limit = actor.Permissions is IPermissionLimits limits
                ? limits.LimitFor(Permissions.SalesRefund)
                : PermissionLimit.NotHeld;

            if (!limit.Permits(request.Amount.ScaledUnits))
            {
                return Refused(CustomerRefundVerdict.NeedsApproval, request.Amount);
            }
        }

        var outcome = await this.writer.RefundAsync(actor.UserUid, request, cancellationToken).ConfigureAwait(false);

        if (outcome.Verdict != CustomerRefundVerdict.Recorded)
        {
            return outcome;
        }

        // The balance the outcome reports is the customer's tile now, read after the ledger commits.
        return outcome with { Balance = this.ledger.BalanceOf(request.CustomerUid, PartyKind.Customer) };
    }

    private CustomerRefundOutcome Refused(CustomerRefundVerdict verdict, Money amount)
        => new(verdict, Guid.Empty, string.Empty, amount, Money.Zero(this.currency), default, false, Guid.Empty);
}

/// <summary>Voids a customer refund, restoring the customer's balance.</summary>
[EditionFeature(Feature.PartyLedger)]
public sealed class VoidCustomerRefundOperation : GuardedOperation<VoidCustomerRefund, CustomerRefundOutcome>
{
    private readonly ICustomerRefundWriter writer;
    private readonly IPartyLedgerStore ledger;
    private readonly Currency currency;

    internal VoidCustomerRefundOperation(
        ICustomerRefundWriter writer, IPartyLedgerStore ledger, IAuditWriter audit,
        Guid branchUid, Guid? registerUid, Currency currency)
        : base(audit, branchUid, registerUid)
    {
        this.writer = writer;
        this.ledger = ledger;
        this.currency = currency;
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
    protected override async Task<CustomerRefundOutcome> ExecuteAsync(
        UserActor actor, VoidCustomerRefund request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        if (request.Reason.Trim().Length == 0)
        {
            return new CustomerRefundOutcome(
                CustomerRefundVerdict.ReasonRequired, Guid.Empty, string.Empty,
                Money.Zero(this.currency), Money.Zero(this.currency), default, false, Guid.Empty);
        }

        var outcome = await this.writer.VoidAsync(
            actor.UserUid, request with { Reason = request.Reason.Trim() }, cancellationToken).ConfigureAwait(false);

        if (outcome.Verdict != CustomerRefundVerdict.Recorded)
        {
            return outcome;
        }

        // The credit comes back, so the tile moves back with it.
        return outcome with
        {
            Balance = this.ledger.BalanceOf(outcome.CustomerUid, PartyKind.Customer),
        };
    }
}
