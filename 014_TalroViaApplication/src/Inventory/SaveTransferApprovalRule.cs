using System.Globalization;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>Creates or replaces one transfer-approval rule. Edition-gated and coordinator-only.</summary>
/// <remarks>
/// <para>
/// Deliberately NOT on the generic <c>crud.manage</c> master-data path
/// (<c>SettingsRegistry</c>): a row deciding who must approve a stock move has to leave a before and after
/// in the audit trail (security working rule 5), which the generic path never writes - <c>AuditEntityType</c>
/// is closed and has no stock-transfer-approval entity, and the generic path neither accepts a
/// caller-supplied audit row nor supplies before/after values. It is guarded directly instead, matching the
/// sibling storefront and printer gates, rather than added to the audit enum: changing <c>AuditEntityType</c>
/// rewrites the numbers stored in the audit table, an irreversible schema break for a corner the directive
/// does not ask the shape to reach.
/// </para>
/// <para>
/// Writes NO ledger row and moves no stock - the <see cref="TransferApprovalRules"/> header carries the
/// queue-versus-ledger boundary. The rule is stamped with the approving coordinator, never with a client's
/// own stated identity.
/// </para>
/// </remarks>
[EditionFeature(Feature.StockTransfers)]
public sealed class SaveTransferApprovalRuleOperation : GuardedOperation<SaveTransferApprovalRule, TransferApprovalRuleOutcome>
{
    private readonly ITransferApprovalRuleStore rules;
    private readonly ILocationStore locations;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    /// <summary>Creates the operation.</summary>
    public SaveTransferApprovalRuleOperation(
        ITransferApprovalRuleStore rules,
        ILocationStore locations,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null) : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(locations);
        ArgumentNullException.ThrowIfNull(audit);
        this.rules = rules;
        this.locations = locations;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    /// <inheritdoc/>
    protected override PermissionKey RequiredPermission => PermissionKey.For("location.manage");

    /// <inheritdoc/>
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <inheritdoc/>
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc/>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockTransfer;

    /// <inheritdoc/>
    protected override async Task<TransferApprovalRuleOutcome> ExecuteAsync(UserActor actor, SaveTransferApprovalRule request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Only the three known modes pass; any other value, including one cast from an
        // out-of-range number, is refused before anything is stored or audited.
        if (request.Mode is not (ApprovalMode.AlwaysRequire or ApprovalMode.RequireAboveThreshold or ApprovalMode.AlwaysAllow))
        {
            return new TransferApprovalRuleOutcome(TransferApprovalRuleVerdict.RefusedMode);
        }

        // A threshold with nothing to compare against would silently express no criterion while promising one.
        if (request.Mode == ApprovalMode.RequireAboveThreshold && request.MinimumValue is null)
        {
            return new TransferApprovalRuleOutcome(TransferApprovalRuleVerdict.RefusedNoThreshold);
        }

        // An empty uid means "any location", so two empty ends are allowed; only the same real
        // location on both ends is refused.
        if (request.SourceLocationUid != Guid.Empty && request.SourceLocationUid == request.DestinationLocationUid)
        {
            return new TransferApprovalRuleOutcome(TransferApprovalRuleVerdict.RefusedSameLocation);
        }

        // Both ends are checked even when one is "any", because Exists treats the empty uid as
        // always present.
        if (!Exists(request.SourceLocationUid) || !Exists(request.DestinationLocationUid))
        {
            return new TransferApprovalRuleOutcome(TransferApprovalRuleVerdict.RefusedUnknownLocation);
        }

        // The rules are read before the save so a rule it replaces can be audited as the before-value.
        var before = rules.List();

        // The store stamps the rule with the acting coordinator's uid taken from the guarded
        // actor, not from anything in the request.
        var saved = rules.Save(new TransferApprovalRule(request.Uid, request.SourceLocationUid, request.DestinationLocationUid, request.Mode, request.MinimumValue), actor.UserUid);
        var replaced = before.FirstOrDefault(each => each.Uid == saved.Uid);

        // The audit row is written only after the save returns, so a refused or failed save leaves
        // no audit entry claiming a change.
        await audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.TransferApprovalRuleChanged,
            EntityType = AuditEntityType.StockTransfer,
            EntityUid = saved.Uid,
            ActorUid = actor.UserUid,
            BranchUid = branchUid,
            RegisterUid = registerUid,
            BeforeValue = replaced is null ? AuditValue.Absent : AuditValue.FromText(Describe(replaced)),
            AfterValue = AuditValue.FromText(Describe(saved)),
        }, cancellationToken).ConfigureAwait(false);

        // The uid returned by the store is reported, which may differ from the requested one when
        // the store assigns it.
        return new TransferApprovalRuleOutcome(TransferApprovalRuleVerdict.Applied, saved.Uid);
    }

    /// <summary>
    /// A location qualifies only if it is found, not archived and of a kind that holds stock; the
    /// empty uid stands for "any" and always passes.
    /// </summary>
    private bool Exists(Guid locationUid)
    {
        if (locationUid == Guid.Empty)
        {
            return true;
        }

        var location = locations.Find(locationUid);
        return location is not null && !location.IsArchived && LocationKinds.HoldsStock(LocationKinds.FromStored(location.Kind));
    }

    /// <summary>
    /// Empty renders as "any" so the audit text distinguishes a wildcard end from a real location;
    /// "N" gives 32 hex digits without dashes.
    /// </summary>
    private static string Describe(Guid locationUid) => locationUid == Guid.Empty ? "any" : locationUid.ToString("N");

    /// <summary>One rule's settings as the audit text records them, for the rule before and after a save.</summary>
    private static string Describe(TransferApprovalRule rule) =>
        FormattableString.Invariant($"from={Describe(rule.SourceLocationUid)} to={Describe(rule.DestinationLocationUid)} mode={rule.Mode} min={rule.MinimumValue?.ScaledUnits.ToString(CultureInfo.InvariantCulture) ?? "none"}");
}

/// <summary>Removes one transfer-approval rule. Edition-gated and coordinator-only.</summary>
/// <remarks>
/// <para>
/// Removing a rule CHANGES WHAT FORM A LATER TRANSFER TAKES - a move that needed a second approval no
/// longer does - so it is audited exactly as its creation is (security working rule 5). A rule deciding who
/// may move stock is authorisation data, not a derived row to rebuild on demand.
/// </para>
/// <para>
/// A removal changes FORMS, never a ledger row already carrying a prior form: an approval recorded under a
/// rule that is later removed stays recorded as it was given.
/// </para>
/// </remarks>
[EditionFeature(Feature.StockTransfers)]
public sealed class RemoveTransferApprovalRuleOperation : GuardedOperation<Guid, TransferApprovalRuleOutcome>
{
    private readonly ITransferApprovalRuleStore rules;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    /// <summary>Creates the operation.</summary>
    public RemoveTransferApprovalRuleOperation(
        ITransferApprovalRuleStore rules,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null) : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(audit);
        this.rules = rules;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    /// <inheritdoc/>
    protected override PermissionKey RequiredPermission => PermissionKey.For("location.manage");

    /// <inheritdoc/>
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <inheritdoc/>
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc/>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockTransfer;

    /// <inheritdoc/>
    protected override async Task<TransferApprovalRuleOutcome> ExecuteAsync(UserActor actor, Guid request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Remove reports whether a rule was there, so an unknown or already removed uid is refused
        // and writes no audit row.
        if (!rules.Remove(request))
        {
            return new TransferApprovalRuleOutcome(TransferApprovalRuleVerdict.RefusedUnknown);
        }

        // The removal is audited with the same action and entity type as creation and is told
        // apart only by the "removed" after-value.
        await audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.TransferApprovalRuleChanged,
            EntityType = AuditEntityType.StockTransfer,
            EntityUid = request,
            ActorUid = actor.UserUid,
            BranchUid = branchUid,
            RegisterUid = registerUid,
            AfterValue = AuditValue.FromText("removed"),
        }, cancellationToken).ConfigureAwait(false);

        // The removed rule's uid is echoed back so the caller can match the outcome to its
        // request.
        return new TransferApprovalRuleOutcome(TransferApprovalRuleVerdict.Applied, request);
    }
}
