using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// Repairs this computer's firewall so discovery can answer it.
///
/// Gated by <see cref="Permissions.SettingsManage"/> and by <see cref="OriginationClass.None"/>:
/// there is no business document behind it. A locked session is refused.
///
/// The repair names one kind of changed thing: a machine whose scope was widened and now answers
/// (<see cref="FirewallRepairVerdict.Repaired"/>). A machine that is already reachable, under
/// policy control, in an unknown state, installed per user or at an unsafe path is recorded and
/// left as it is. Every outcome is audited.
/// </summary>
[EditionFeature(Feature.POS)]
public sealed class RepairFirewallOperation
    : GuardedOperation<FirewallRepairRequest, FirewallRepairOutcome>
{
    private readonly IFirewallReachabilityQuery query;
    private readonly IElevatedFirewallCommandRunner runner;

    // The protected folders an executable must sit under for the repair to widen its rule.
    private readonly System.Func<System.Collections.Generic.IReadOnlyList<string>> protectedRoots;

    public RepairFirewallOperation(
        IFirewallReachabilityQuery query,
        IElevatedFirewallCommandRunner runner,
        IAuditWriter audit,
        System.Guid branchUid,
        System.Guid? registerUid,
        System.Func<System.Collections.Generic.IReadOnlyList<string>>? protectedRoots = null,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        System.ArgumentNullException.ThrowIfNull(query);
        System.ArgumentNullException.ThrowIfNull(runner);

        this.query = query;
        this.runner = runner;
        // Without a supplied source the default protected folders apply; the list is fetched again
        // on each run rather than held.
        this.protectedRoots = protectedRoots ?? FirewallRepairScope.ProtectedRoots;
    }

    protected override PermissionKey RequiredPermission => Permissions.SettingsManage;
    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType =>
        AuditEntityType.Device;

    protected override async Task<FirewallRepairOutcome> ExecuteAsync(
        UserActor actor,
        FirewallRepairRequest request,
        CancellationToken cancellationToken)
    {
        // The report read before any change; every refusal and the failed run are recorded against
        // it, so the audit shows the state the decision was made on.
        FirewallReachabilityReport before = query.Read();
        // Only a machine that is neither reachable, policy-controlled nor unknown falls through to
        // null and goes on to the install-scope and path checks.
        FirewallRepairVerdict? early = before.Verdict switch
        {
            FirewallReachabilityVerdict.Reachable => FirewallRepairVerdict.AlreadyCorrect,
            FirewallReachabilityVerdict.PolicyControlled => FirewallRepairVerdict.RefusedByPolicy,
            FirewallReachabilityVerdict.Unknown => FirewallRepairVerdict.Unknown,
            _ => null,
        };

        // After the reachability refusals: an executable outside the machine-wide folders is a
        // per-user installation and is not widened.
        early ??= !FirewallRepairScope.IsMachineWide(before.ExecutablePath, protectedRoots())
            ? FirewallRepairVerdict.PerUserInstallation
            : null;

        // The path refusals. AFTER the reachability refusals and the install-scope one — those
        // are their own answers — and BEFORE anything reaches the elevated command.
        early ??= !FirewallRepairPlan.IsSafeExecutablePath(before.ExecutablePath)
            ? FirewallRepairVerdict.Failed
            : null;

        // Any early verdict is audited with the same report as before and after, since nothing was
        // run and the machine did not change.
        if (early is { } settled)
            return await RecordAsync(actor, settled, before, before, cancellationToken)
                .ConfigureAwait(false);

        // Reached only once the path has passed IsSafeExecutablePath, so the elevated command is
        // never built from a refused path.
        IReadOnlyList<string> elevation = FirewallRepairPlan.Build(before.ExecutablePath);
        ElevatedRunVerdict verdict = await runner.RunAsync(elevation, cancellationToken)
            .ConfigureAwait(false);

        // A declined run is audited under its own action with an empty reason, and the outcome
        // carries the report read before, because nothing was changed.
        if (verdict == ElevatedRunVerdict.Declined)
        {
            // The declined attempt is recorded too — someone asked for this to be done, and
            // someone declined. That is part of what happened on the machine.
            await AuditAsync(
                    actor,
                    AuditAction.FirewallRepairDeclined,
                    AuditEntityType.Device,
                    entityUid: null,
                    before: AuditValue.FromText(before.Verdict.ToString()),
                    after: AuditValue.FromText(before.Verdict.ToString()),
                    cancellationToken,
                    reason: string.Empty)
                .ConfigureAwait(false);

            return new FirewallRepairOutcome(FirewallRepairVerdict.Declined, before);
        }

        if (verdict == ElevatedRunVerdict.Failed)
        {
            // The elevated command failed; the record names the state read before it ran.
            return await RecordAsync(
                    actor, FirewallRepairVerdict.Failed, before, before, cancellationToken)
                .ConfigureAwait(false);
        }

        // Whatever the command did or did not do, this is what the machine says now. Read once.
        FirewallReachabilityReport after = query.Read();
        // Only a machine that answers on the second read counts as widened; a command that
        // reported success but left it unreachable is recorded as Failed.
        FirewallRepairVerdict settledVerdict =
            after.Verdict == FirewallReachabilityVerdict.Reachable
                ? FirewallRepairVerdict.Repaired
                : FirewallRepairVerdict.Failed;

        // The audit pairs the first read with the second, so the record shows the move, for
        // example from blocked to Reachable.
        return await RecordAsync(actor, settledVerdict, before, after, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Every path but Declined ends here, so each is audited as FirewallRepairRun with the verdict
    /// name as the reason; the returned report is the latest one read.
    /// </summary>
    private async Task<FirewallRepairOutcome> RecordAsync(
        UserActor actor, FirewallRepairVerdict verdict,
        FirewallReachabilityReport before, FirewallReachabilityReport after,
        CancellationToken cancellationToken)
    {
        await AuditAsync(
                actor,
                AuditAction.FirewallRepairRun,
                AuditEntityType.Device,
                entityUid: null,
                before: AuditValue.FromText(before.Verdict.ToString()),
                after: AuditValue.FromText(after.Verdict.ToString()),
                cancellationToken,
                reason: verdict.ToString())
            .ConfigureAwait(false);

        return new FirewallRepairOutcome(verdict, after);
    }
}
