using TalroVia.Application.Security;
using TalroVia.Application.Sales;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Reading possession is a catalogue-visibility act. The naive ContactPlan preset
/// gives every serial viewer the search form, not every POS seller the power to
/// buy/sell stock; product policy and the sell act remain independent gates.
/// </summary>
[EditionFeature(Feature.BrarivanRetail)]
public sealed class FindDevicesByTailOperation
    ( IDeviceTailSource source, Func<string> country
    , Core.Auditing.IAuditWriter audit, Guid branchUid
    , Guid? registerUid )
    // A pre-OPEN cashier still identifies the device that is about to be sold.
    // Do not borrow CatalogView → POS and do not require an effective register.
    : GuardedOperation<DeviceTailRequest, IReadOnlyList<DeviceTailMatch>>(
        audit, branchUid, registerUid)
{
    private readonly IDeviceTailSource source = source ?? throw new ArgumentNullException(nameof(source));
    private readonly Func<string> country = country ?? throw new ArgumentNullException(nameof(country));

    /// <summary>
    /// Catalogue view alone is required; selling stock stays behind its own permission.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.CatalogView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Serial;
    protected override Task<IReadOnlyList<DeviceTailMatch>> ExecuteAsync
        (UserActor actor, DeviceTailRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Input that cannot be a tail yields an empty list rather than an error, so the source is
        // never queried with an invalid prefix.
        if (!DeviceTails.TryRead(request.Tail, out var normalized))
            return Task.FromResult<IReadOnlyList<DeviceTailMatch>>([]);

        // The source always receives the cleaned tail, never the raw input.
        return Task.FromResult(source.Find(
            request with
            {
                Tail = normalized,
                Max = Math.Clamp(request.Max, 1, 200),
            },
            country()));
    }
}
