using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>Which of the recorded seedings to ask about. Carries nothing yet.</summary>
[EditionFeature(Feature.StaffSalariesAndBalances)]
public readonly record struct OpeningStateRequest;

/// <summary>Which accounts have answered the opening prompt. Questions only a reader may ask.</summary>
[EditionFeature(Feature.StaffSalariesAndBalances)]
public sealed record OpeningState(IReadOnlySet<Guid> Entered)
{
    /// <summary>True when this account has answered, with or without the ledger disagreeing.</summary>
    public bool Has(Guid staffUid) => Entered.Contains(staffUid);
}

/// <summary>Reports which accounts have answered the opening prompt, so a second tick doesn't pay again.</summary>
[EditionFeature(Feature.StaffSalariesAndBalances)]
public sealed class ViewPayOpeningStateOperation : PayReadOperation<OpeningStateRequest, OpeningState>
{
    private readonly IPayLedgerReader ledger;

    public ViewPayOpeningStateOperation(
        IPayLedgerReader ledger,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(ledger);
        this.ledger = ledger;
    }

    protected override PermissionKey RequiredPermission => Permissions.PayView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Payslip;

    /// <summary>
    /// The whole set of accounts that have entered opening balances is returned. The request
    /// carries nothing to narrow it.
    /// </summary>
    protected override Task<PayView<OpeningState>> ReadAsync(
        UserActor actor, OpeningStateRequest request, CancellationToken cancellationToken)
        => Task.FromResult(new PayView<OpeningState>(PayReadVerdict.Read, new OpeningState(ledger.OpeningEntered())));
}
