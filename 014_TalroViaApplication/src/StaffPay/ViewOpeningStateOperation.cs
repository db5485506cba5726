using TalroVia.Application.Security;
using TalroVia.Core;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// <b>The opening statement: the "how we stand now" an owner
/// looks at to understand how the feature affects them. Read-only, no MCS origination,
/// blocked while the drawer is Locked.</b>
///
/// <para><b>Shape, and why:</b> <see cref="OpeningStateRequest"/> is the command (does not
/// flow to persistence); <see cref="OpeningState"/> is the answer. Built on
/// <see cref="PayReadOperation{TRequest,TView}"/>, which already owns the
/// trust ladder — so this class is only the question and the shape of the answer.</para>
/// </summary>
[EditionFeature(Feature.Billing)]
public sealed class ViewOpeningStateOperation : PayReadOperation<OpeningStateRequest, OpeningState>
{
    private readonly IPayLedgerReader ledger;

    public ViewOpeningStateOperation(
        IPayLedgerReader ledger,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        // Checked here so a missing ledger fails at construction rather than on the first
        // permitted read.
        ArgumentNullException.ThrowIfNull(ledger);
        this.ledger = ledger;
    }

    protected override PermissionKey RequiredPermission => Permissions.PayView;
    /// <summary>
    /// None because viewing the opening state starts no money movement.
    /// </summary>
    protected override OriginationClass Originates      => OriginationClass.None;
    /// <summary>
    /// True keeps the opening statement unavailable while the drawer is Locked, even though the
    /// read changes nothing.
    /// </summary>
    protected override bool BlockedWhileLocked           => true;

    // Refused before a ledger is even read.
    protected override AuditEntityType RefusedEntityType => AuditEntityType.StaffOpeningBalance;

    /// <summary>
    /// The view is built when this runs, so a refused or locked read never calls OpeningEntered on
    /// the ledger; the verdict is always Read here.
    /// </summary>
    protected override Task<PayView<OpeningState>> ReadAsync(
        UserActor actor, OpeningStateRequest request, CancellationToken cancellationToken)
        => Task.FromResult(new PayView<OpeningState>(
            PayReadVerdict.Read,
            new OpeningState(ledger.OpeningEntered())));
}
