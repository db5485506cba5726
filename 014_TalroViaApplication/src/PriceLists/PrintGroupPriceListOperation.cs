/*
 * Prints one customer group's price list behind the guard of its base operation, which is given
 * the pricing-manage permission, the locked-state block and a customer entity type for refusals.
 * ExecuteAsync refuses a group-less request with WrongList and otherwise hands the request to the
 * runner, whose callback records each print as a customer audit entry with the text as its new
 * value.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.PriceLists;

/// <summary>
/// Prints the price list of one customer group. A request without a group is refused.
/// </summary>
[EditionFeature(Feature.PriceListsAndPortals)]
public sealed class PrintGroupPriceListOperation : GuardedOperation<PriceListRequest, PriceListOutcome>
{
    /// <summary>
    /// PriceListPrinting builds one runner and shares it with the retail operation.
    /// </summary>
    private readonly PriceListRunner runner;

    internal PrintGroupPriceListOperation(PriceListRunner runner, IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(runner);

        this.runner = runner;
    }

    protected override PermissionKey RequiredPermission => Permissions.PricingManage;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Customer;

    protected override Task<PriceListOutcome> ExecuteAsync(UserActor actor, PriceListRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // RunAsync in PriceListPrinting never sends an empty GroupUid here, but the public Group
        // property can be invoked directly with one.
        return request.GroupUid == Guid.Empty
            ? Task.FromResult(PriceListOutcome.Refused(PriceListVerdict.WrongList))
            : runner.RunAsync(
                request,
                (entity, text) => AuditAsync(
                    actor,
                    AuditAction.PriceListPrinted,
                    AuditEntityType.Customer,
                    entity,
                    AuditValue.Absent,
                    AuditValue.FromText(text),
                    cancellationToken),
                cancellationToken);
    }
}
