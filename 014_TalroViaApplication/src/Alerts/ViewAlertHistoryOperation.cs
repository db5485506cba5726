using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Alerts;

/// <summary>
/// Reads one page of the alert log (what was seen, what was fixed) for the Alert Centre.
/// </summary>
[EditionFeature(Feature.StockAlerts)]
public sealed class ViewAlertHistoryOperation : GuardedOperation<AlertHistoryQuery, AlertHistoryPage>
{
    private readonly IAlertStateStore state;

    public ViewAlertHistoryOperation(
        IAlertStateStore state,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(state);

        this.state = state;
    }

    /// <summary>The log belongs to the same surface as the evaluation, so the same key opens it.</summary>
    protected override PermissionKey RequiredPermission => Permissions.DashboardView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override Task<AlertHistoryPage> ExecuteAsync(
        UserActor actor,
        AlertHistoryQuery request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(state.ReadHistory(request));
    }
}
